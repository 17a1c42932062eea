using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CrmToOnline.UserControls
{
    /// <summary>
    ///     Shows the stages of the migration side by side and marks the current one.
    /// </summary>
    public sealed class StageDisplay : TableLayoutPanel
    {
        private readonly Dictionary<CtoStage, Label> _elements = new Dictionary<CtoStage, Label>();

        /// <summary>
        ///     Occurs when the user clicks a stage.
        /// </summary>
        public event EventHandler<CtoStage> ElementSelected;

        /// <summary>
        ///     Initializes a new instance of the <see cref="StageDisplay" /> class with one element per stage.
        /// </summary>
        /// <param name="stages">The stages in the order they are shown.</param>
        public StageDisplay(IEnumerable<CtoStage> stages)
        {
            BackColor = Color.FromArgb(228, 238, 250);
            RowCount = 1;
            RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            foreach (var stage in stages)
            {
                var element = new Label
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(1),
                    Text = stage.ToString(),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                element.Click += (sender, e) => ElementSelected?.Invoke(this, stage);
                _elements.Add(stage, element);
                ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                Controls.Add(element, ColumnCount++, 0);
            }
        }

        /// <summary>
        ///     Marks the given stage as the current one.
        /// </summary>
        /// <param name="stage">The current stage.</param>
        public void Select(CtoStage stage)
        {
            foreach (var element in _elements)
            {
                element.Value.BackColor = element.Key == stage ? Color.SteelBlue : BackColor;
                element.Value.ForeColor = element.Key == stage ? Color.White : ForeColor;
            }
        }
    }
}
