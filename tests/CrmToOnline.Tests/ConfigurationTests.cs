/*
 * Checks, on the harness form's Start panel, that saving the configuration writes values that
 * reloading reads back, and that a setting taken out of the configuration file is reset by the
 * next load. The first test drives the controls on the UI thread through Harness.OnUi, while the
 * second edits the file at ConfigFilePath inside RuleSupport.WithConfiguration and then calls
 * Configuration.Load directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;
using static CrmToOnline.Config;

namespace CrmToOnline.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Searches every nested control of the Start panel by name; Single throws unless exactly
        /// one control carries that name.
        /// </summary>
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
                // Moved away from the saved 400 so that the assertions afterwards can only pass if
                // the reload, not the save, restored the value.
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

        [Fact]
        public Task AFallBackUserTakenOutOfTheFileIsGoneAfterReload()
        {
            var fallBackUser = Guid.NewGuid();
            return RuleSupport.WithConfiguration($"<FallBackUserId>{fallBackUser}</FallBackUserId>", () =>
            {
                Assert.Equal(fallBackUser, Configuration.FallBackUser);
                var file = XDocument.Parse(File.ReadAllText(ConfigFilePath));
                file.Descendants("FallBackUserId").Remove();
                File.WriteAllText(ConfigFilePath, file.ToString());
                Configuration.Load();
                Assert.Equal(Guid.Empty, Configuration.FallBackUser);
                return Task.CompletedTask;
            });
        }
    }
}
