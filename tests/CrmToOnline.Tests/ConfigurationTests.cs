using System.Linq;
using System.Windows.Forms;
using Xunit;
using static CrmToOnline.Config;

namespace CrmToOnline.Tests
{
    public class ConfigurationTests
    {
        private static T Find<T>(string name) where T : Control =>
            (T)Harness.Form.Panels[CtoStage.Start].Controls.Find(name, true).Single();

        [Fact]
        public void SaveConfigIsReadBackByReloadConfig()
        {
            var batchSize = Find<NumericUpDown>("BatchSizeNumericUpDown");
            var categories = Find<ListBox>("TracingCategoriesListBox");
            Harness.OnUi(() =>
            {
                Harness.Form.SelectedViewPanelChange(this, CtoStage.Start);
                batchSize.Value = 400;
                Find<Button>("SaveConfigButton").PerformClick();
                batchSize.Value = 100;
                Find<Button>("ReloadConfigButton").PerformClick();
                return 0;
            });

            Assert.Equal(400, batchSize.Value);
            Assert.Equal(400, Configuration.BatchSize);
            // the default categories (All) are shown selected, and reloading keeps them traced
            Assert.Equal(categories.Items.Count, categories.SelectedIndices.Count);
            Assert.NotEqual(0, (int)Configuration.TracingCategories);
        }
    }
}
