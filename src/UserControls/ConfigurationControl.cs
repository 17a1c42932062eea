/*
 * Keeps the settings panel and the static Configuration in sync in both directions. On
 * construction each setting is loaded into its control, and from then on each control's change
 * handler writes the new value straight back, so there is no separate save step. Enum settings map
 * by position: the stopping point by combo box index, and tracing categories by bit number in a
 * flag mask matched to list box index. Loading sets control values, so the change handlers also
 * fire during the load and write those values back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static CrmToOnline.Config;

namespace CrmToOnline.UserControls
{
    public partial class ConfigurationControl : UserControl
    {
        public ConfigurationControl()
        {
            InitializeComponent();
           // The load is skipped in design mode.
           if(!DesignMode) PopulateFieldsFromConfig();
        }

        /// <summary>
        /// Each numeric setting is passed through RoundToNearestBorder with the control's own
        /// Minimum and Maximum, because a NumericUpDown throws if Value is set outside that range.
        /// </summary>
        public void PopulateFieldsFromConfig()
        {
            MetadataStopBox.SelectedItem = GetBoxEntryFromEnum(Configuration.StoppingPoint);
            InactiveUserMappingCheckBox.Checked = Configuration.InactiveUserMapping;
            BatchSizeNumericUpDown.Value = Configuration.BatchSize.RoundToNearestBorder((int)BatchSizeNumericUpDown.Minimum, (int)BatchSizeNumericUpDown.Maximum);
            ExceptionBreakNumericUpDown.Value = Configuration.ExceptionBreak.RoundToNearestBorder((int)ExceptionBreakNumericUpDown.Minimum, (int)ExceptionBreakNumericUpDown.Maximum);
            BreakTimeNumericUpDown.Value = Configuration.BreakTime.RoundToNearestBorder((int)BreakTimeNumericUpDown.Minimum, (int)BreakTimeNumericUpDown.Maximum);
            ParallelExecuteMultiplesNumericUpDown.Value = Configuration.ParallelExecuteMultiples.RoundToNearestBorder((int)ParallelExecuteMultiplesNumericUpDown.Minimum, (int)ParallelExecuteMultiplesNumericUpDown.Maximum);
            IgnoreCreateErrorsCheckBox.Checked = Configuration.IgnoreCreateErrors;
            // The mask is read here, before ClearSelected runs, so selection-change handlers that
            // overwrite Configuration.TracingCategories during reselection cannot lose it.
            SetTracingCategorie(GetSelectedIndexList(Configuration.TracingCategories));
            DeleteRecordsCheckBox.Checked = Configuration.DeleteRecords;
            TracingLevelNumericUpDown.Value = Configuration.TracingLevel.RoundToNearestBorder((int)TracingLevelNumericUpDown.Minimum, (int)TracingLevelNumericUpDown.Maximum);
        }

        private object GetBoxEntryFromEnum(StoppingPoint entry)
        {
            // The enum's integer value is used as the item index, so the enum order must match the
            // item order: 0 is "Never" and 3 is "Always".
            return MetadataStopBox.Items[(int) entry];
        }

        private void SetTracingCategorie(IEnumerable<int> selectedIndexList)
        {
            TracingCategoriesListBox.ClearSelected();
            foreach (int index in selectedIndexList)
            {
                TracingCategoriesListBox.SetSelected(index, true);
            }
        }

        /// <summary>
        /// Bit i of the mask selects list item i, and only the first Items.Count bits are read. For
        /// example, mask 5 (binary 101) yields indices 0 and 2.
        /// </summary>
        private IEnumerable<int> GetSelectedIndexList(TracingCategory categorie)
        {
            int enumValue = (int)categorie;
            for (int i = 0; i < TracingCategoriesListBox.Items.Count; i++)
            {
                if (enumValue % 2 != 0)
                {
                    yield return i;
                    
                }
                enumValue >>= 1;
            }
        }

        /// <summary>
        /// This is the inverse of GetBoxEntryFromEnum: the item's position becomes the enum value.
        /// </summary>
        private StoppingPoint GetEnumFromBoxEntry(object boxEntry)
        {
            int index = MetadataStopBox.Items.IndexOf(boxEntry);
            return (StoppingPoint)index;
        }

        private void MetadataStopBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            Configuration.StoppingPoint = GetEnumFromBoxEntry(MetadataStopBox.SelectedItem);
        }

        /// <summary>
        /// This rebuilds the mask by adding 2^index for each selected item. For example, indices 0
        /// and 2 give 1 + 4 = 5, which reverses GetSelectedIndexList.
        /// </summary>
        private TracingCategory GetTracingCategorie(ListBox.SelectedIndexCollection selected)
        {
            int value = 0;
            foreach (var index in selected)
            {
                value += (int)Math.Pow(2, (int)index);
            }
            return (TracingCategory)value;
        }

        private void InactiveUserMappingCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            Configuration.InactiveUserMapping = InactiveUserMappingCheckBox.Checked;
        }

        private void TracingCategoriesListBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            Configuration.TracingCategories = GetTracingCategorie(TracingCategoriesListBox.SelectedIndices);
        }

        private void BatchSizeNumericUpDownValueChanged(object sender, EventArgs e)
        {
            // The cast gives the whole number shown, because the control's DecimalPlaces is left
            // at its default of 0.
            Configuration.BatchSize = (int)BatchSizeNumericUpDown.Value;
        }

        private void ExceptionBreakNumericUpDownValueChanged(object sender, EventArgs e)
        {
            Configuration.ExceptionBreak = (int)ExceptionBreakNumericUpDown.Value;
        }

        private void BreakTimeNumericUpDownValueChanged(object sender, EventArgs e)
        {
            Configuration.BreakTime = (int)BreakTimeNumericUpDown.Value;
        }

        private void ParallelExecuteMultiplesNumericUpDownValueChanged(object sender, EventArgs e)
        {
            Configuration.ParallelExecuteMultiples = (int)ParallelExecuteMultiplesNumericUpDown.Value;
        }

        private void IgnoreCreateErrorsCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            Configuration.IgnoreCreateErrors = IgnoreCreateErrorsCheckBox.Checked;
        }

        private void DeleteRecordsCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            Configuration.DeleteRecords = DeleteRecordsCheckBox.Checked;
        }

        private void TracingLevelNumericUpDownValue(object sender, EventArgs e)
        {
            Configuration.TracingLevel = (int)TracingLevelNumericUpDown.Value;
        }
    }
}
