/*
 * Works the main window as a user would. Controls are found by name, and clicks and field exits
 * are raised through Control's protected OnClick and OnLeave by reflection. Every control access
 * is marshalled to the form's thread through Harness.OnUi, and each wait polls its condition there
 * for up to a minute. Tests that change the configuration file restore it and reload it in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Newtonsoft.Json.Linq;
using Xunit;
using static CrmToOnline.Config;

namespace CrmToOnline.Tests
{
    /// <summary>The screens as a user works them.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Flattens the control tree depth first, each child before its descendants, so that
        /// controls nested in panels and user controls are reached.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        /// <summary>
        /// Searches the whole tree under parent. Single fails the test right at the lookup if the
        /// name is missing or occurs twice.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Wraps the action as a function returning 0 so that it can go through the generic
        /// Harness.OnUi.
        /// </summary>
        private static void OnUi(Action action) => Harness.OnUi(() => { action(); return 0; });

        // a mouse click
        private static void Click(Control control) =>
            OnUi(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty }));

        /// <summary>
        /// Polls on the UI thread until the condition holds or a minute passes, naming what was
        /// awaited if it fails.
        /// </summary>
        private static void Wait(Func<bool> condition, string what) =>
            Assert.True(SpinWait.SpinUntil(() => Harness.OnUi(condition), TimeSpan.FromMinutes(1)), what);

        /// <summary>
        /// Shows the Start panel as a stage selection does, with the form itself as sender.
        /// </summary>
        private static void ShowStart() => OnUi(() => Harness.Form.SelectedViewPanelChange(Harness.Form, CtoStage.Start));

        [Fact]
        public async Task AFinishedRunShowsTheClickedStageAndATrackersAlert()
        {
            var (source, _) = await Harness.LoginBoth("screens");
            // a target with new_project.new_description an integer: Compare Metadata raises an alert
            var folder = Environment.GetEnvironmentVariable("CRM_STANDIN_ORGS");
            // Copies the organization folder's target sample with its entities replaced by one
            // new_project definition. The copy is saved under the localhost_{name}_{side}.json
            // naming that FreshOrganizations uses, so the login to screens/changed finds it.
            var file = JObject.Parse(File.ReadAllText(Path.Combine(folder, "localhost_target.json")));
            file["entities"] = JObject.Parse("{ 'new_project': { 'attributes': { 'new_description': 'Integer' } } }");
            File.WriteAllText(Path.Combine(folder, "localhost_screens_changed.json"), file.ToString());
            var target = await Harness.Login("http://localhost/screens/changed");
            var panels = Harness.Form.Panels;
            ShowStart();
            // logs left open by earlier tests (several in one log folder, as it is named by the second) closed beforehand
            await Task.WhenAny(LogFolder.CloseLogs());

            Harness.Form.BeginImport(this, source, target);
            Wait(() => panels[CtoStage.Completed].Visible, "the run did not reach the Completed panel");

            // The single StageDisplay on the form is the stage bar. Its labels are keyed by their
            // text, the stage name.
            var stages = Harness.OnUi(() => All(Harness.Form).OfType<StageDisplay>().Single());
            var elements = Harness.OnUi(() => stages.Controls.OfType<Label>().ToDictionary(label => label.Text));
            // The labels must name every panel's stage, in the order of the Panels keys.
            Assert.Equal(panels.Keys.Select(stage => stage.ToString()), elements.Keys);
            // A different colour on Completed than on PreCheck is how the bar marks the reached
            // stage.
            Assert.True(Harness.OnUi(() => stages.Enabled && elements["Completed"].BackColor != elements["PreCheck"].BackColor), "the stage bar does not mark the Completed stage");

            Click(elements["PreCheck"]);
            Assert.True(Harness.OnUi(() => panels[CtoStage.PreCheck].Visible && !panels[CtoStage.Completed].Visible));

            // the run's own tracker, added after those of the stages that other tests ran on the form
            var tracker = Harness.OnUi(() => All(panels[CtoStage.PreCheck]).OfType<EntityTrackerControl>()
                .Last(item => Find<Label>(item, "EntityNameLabel").Text == "Compare Metadata"));
            var alert = Harness.OnUi(() => Find<PictureBox>(tracker, "AlertPictureBox"));
            Assert.True(Harness.OnUi(() => alert.Visible));
            Click(alert);
            // Single fails if the alert click opened no ViewAlertForm or more than one.
            var form = Harness.OnUi(() => Application.OpenForms.OfType<ViewAlertForm>().Single());
            // Title, text and read-only flag are read first, so the dialog is closed before any
            // assert can fail and leave it open.
            var shown = Harness.OnUi(() => (form.Text, Find<TextBox>(form, "AlertTextBox").Text, Find<TextBox>(form, "AlertTextBox").ReadOnly));
            OnUi(form.Close);
            Assert.Equal(("Compare Metadata - Alert", true), (shown.Item1, shown.Item3));
            Assert.Contains("new_description", shown.Item2);

            Click(elements["Start"]);
            Assert.True(Harness.OnUi(() => panels[CtoStage.Start].Visible));
        }

        /// <summary>
        /// Clears both logins from the configuration, then checks that Start turns on once URL,
        /// auth type, client id and secret are entered for both sides.
        /// </summary>
        [Fact]
        public void LoginsTypedIntoEmptyFieldsEnableStart()
        {
            var (sourceUrl, targetUrl) = Harness.FreshOrganizations("typed");
            (Configuration.SourceCredentials, Configuration.TargetCredentials) = (null, null);
            var start = Harness.Form.Panels[CtoStage.Start];
            var login = Find<LoginControl>(start, "LoginControl");
            var startButton = Find<Button>(start, "StartButton");
            ShowStart();
            // a configuration without logins, as on a first start: Start is off; then each field typed and left in turn
            OnUi(() =>
            {
                // The fields are filled from a configuration with both credentials null. Start is
                // disabled by hand so that its later Enabled state comes from the typed fields
                // alone.
                login.PopulateFieldsFromConfig();
                startButton.Enabled = false;
                foreach (var (side, url) in new[] { ("Source", sourceUrl), ("Target", targetUrl) })
                {
                    Type(Find<TextBox>(login, $"Url{side}TextBox"), url);
                    Find<ComboBox>(login, $"AuthType{side}ComboBox").SelectedItem = "Online-ClientSecret";
                    Type(Find<TextBox>(login, $"UserName{side}TextBox"), "cto");
                    Type(Find<TextBox>(login, $"Password{side}TextBox"), "secret");
                }
            });
            // Start is polled rather than read once, since it need not be enabled at the moment
            // the last field is left.
            Wait(() => startButton.Enabled, "Start stays disabled");
        }

        /// <summary>
        /// Sets the text, then raises the protected OnLeave by reflection, imitating typing
        /// followed by moving focus away.
        /// </summary>
        private static void Type(TextBox box, string text)
        {
            box.Text = text;
            typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
        }

        [Fact]
        public async Task TheLicenceButtonOpensTheLicenceDialogThatRefusesAPastedKey()
        {
            var (_, targetUrl) = Harness.FreshOrganizations("licence");
            Configuration.TargetCredentials = new ServiceLogin(targetUrl) { SingleAccount = new CrmClientSecretCredentials { ClientId = "cto", ClientSecret = "secret" } };
            var start = Harness.Form.Panels[CtoStage.Start];
            var button = Find<Button>(start, "LicenceButton");
            ShowStart();
            // as the Start panel loads a login: fields from the configuration, then the login tried
            await Harness.OnUi(() => { Find<LoginControl>(start, "LoginControl").PopulateFieldsFromConfig(); return Configuration.TargetCredentials.TryLogin(); });
            Wait(() => button.Enabled, "the Licence button stays disabled");

            const string pasted = "PGxpY2VuY2UvPg==";
            var file = File.ReadAllText(ConfigFilePath);
            // The click is posted with BeginInvoke so the test thread does not wait for the click
            // handler to return. A dialog shown modally would keep Invoke from returning until it
            // closed.
            Harness.Form.BeginInvoke(new Action(button.PerformClick));
            try
            {
                LicenceForm dialog = null;
                // Waits until the dialog is open and its request box is filled, so the request
                // exists before the key is pasted.
                Wait(() => (dialog = Application.OpenForms.OfType<LicenceForm>().SingleOrDefault()) != null && Find<TextBox>(dialog, "RequestTextBox").Text != "", "no Licence dialog with a request");
                OnUi(() => { Find<TextBox>(dialog, "KeyTextBox").Text = pasted; Find<Button>(dialog, "SaveButton").PerformClick(); });
                // Save must write the pasted text into the file's LicenceKey element even though
                // the key is then reported invalid.
                Wait(() => File.ReadAllText(ConfigFilePath).Contains($"<LicenceKey>{pasted}</LicenceKey>"), "the pasted key was not saved");
                var texts = Harness.OnUi(() => new[] { "TypeLabel", "StatusLabel", "RequestTextBox" }.Select(name => dialog.Controls.Find(name, true).Single().Text).ToList());
                // Type and status show that the saved key grants no licence. The request names the
                // target organization.
                Assert.Equal(new[] { "None", "Licence Key invalid" }, texts.Take(2));
                Assert.Contains("<orgname>Target</orgname>", texts[2]);
            }
            finally
            {
                OnUi(() => Application.OpenForms.OfType<LicenceForm>().ToList().ForEach(item => item.Close()));
                // the former key
                File.WriteAllText(ConfigFilePath, file);
                Configuration.Load();
            }
            Wait(() => button.Text == "Licence (!)", "the Licence button does not say (!)");
        }

        [Fact]
        public void TheConfigurationPanelShowsTheTracingCategoriesOfTheFile()
        {
            var start = Harness.Form.Panels[CtoStage.Start];
            var file = File.ReadAllText(ConfigFilePath);
            // the items left unselected by Reload Config
            List<string> Reload() => Harness.OnUi(() =>
            {
                // The Start panel is shown first, and the whole reload and read run on the UI
                // thread.
                Harness.Form.SelectedViewPanelChange(this, CtoStage.Start);
                Find<Button>(start, "ReloadConfigButton").PerformClick();
                var list = Find<ListBox>(start, "TracingCategoriesListBox");
                // The items missing from SelectedItems are the categories that the loaded mask
                // leaves out.
                return list.Items.Cast<string>().Where(item => !list.SelectedItems.Contains(item)).ToList();
            });
            try
            {
                // all but Timing: a negative value, as the default All
                File.WriteAllText(ConfigFilePath, Regex.Replace(file, "<TracingCategories>.*</TracingCategories>", $"<TracingCategories>{(int)(TracingCategory.All & ~TracingCategory.Timing)}</TracingCategories>"));
                Assert.Equal(new[] { "Timing" }, Reload());
                // Masking with Error | Timing keeps only Error, showing that the configuration
                // itself read the value and dropped Timing.
                Assert.Equal(TracingCategory.Error, Configuration.TracingCategories & (TracingCategory.Error | TracingCategory.Timing));
            }
            finally
            {
                // Writing the former file back and reloading returns the list and the
                // configuration to its categories.
                File.WriteAllText(ConfigFilePath, file);
                Reload();
            }
        }
    }
}
