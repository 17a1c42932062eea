/*
 * Runs the import wizard: it builds one panel per stage, shows one of them at a time, and runs the
 * import on a background task. The start panel's ControlCompleted event calls BeginImport.
 * BeginImport resets state on later runs, passes this form to a ProcessScheduler, and then shows
 * the finish panel with the result. All UI changes from the background task go through
 * BeginInvoke. The closing handler reads the _hasRunBefore and _running flags to decide whether to
 * abort, save mappings and close logs.
 */
namespace CrmToOnline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using static CrmToOnline.Config;
    using InformationEntities;
    using OrganizationService;
    using static CrmToOnline.Statistics;
    using UserControls;

    public sealed partial class MainForm : Form
    {

        /// <summary>
        /// Holds one panel per stage. CreatePanels replaces this initial dictionary, and the stage
        /// display is built from its keys, so it must be filled first.
        /// </summary>
        public Dictionary<CtoStage, UserControl> Panels { get; private set; } = new Dictionary<CtoStage, UserControl>();

        private readonly StageDisplay _stageDisplay;
        
        public MainForm()
        {
            InitializeComponent();

            // Appends the assembly version to the designer title, which ends with "Version: ".
            this.Text += Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Must run before the StageDisplay is built and before SetViewPanelControl, because
            // both read Panels.
            CreatePanels();

            // The display stays disabled until an import starts. Until then, a click on its host
            // panel only brings back the Start panel.
            _stageDisplay = new StageDisplay(Panels.Keys)
            {
                Dock = DockStyle.Fill,
                Enabled = false
            };
            _stageDisplay.ElementSelected += SelectedViewPanelChange;
            StageDisplayPanel.Controls.Add(_stageDisplay);

            var startControl = (StartControl)Panels[CtoStage.Start];
            startControl.ControlCompleted += BeginImport;
            SetViewPanelControl(CtoStage.Start);

            // Shows the errors that were logged under the Config name during loading.
            if (Config.Configuration.ErrorOnLoad)
            {
                string message = $"Failed to load the configuration file. All option are reset to default vaulues.";
                message += "\n\n"+ErrorLog.GetErrors(nameof(Config));
                MessageBox.Show(message, "Configuration load failed");
            }
        }

        public void CreatePanels()
        {
            Panels = new Dictionary<CtoStage, UserControl>()
            {
                {CtoStage.Start, new StartControl {Visible = false}},
                {CtoStage.PreCheck, new ProcessControl {Visible = false}},
                {CtoStage.Administration, new ProcessControl {Visible = false}},
                {CtoStage.Create, new ProcessControl {Visible = false}},
                {CtoStage.Associate, new ProcessControl {Visible = false}},
                {CtoStage.Update, new ProcessControl {Visible = false}},
                {CtoStage.Bpf, new ProcessControl {Visible = false}},
                {CtoStage.Close, new ProcessControl {Visible = false}},
                {CtoStage.Finish, new ProcessControl {Visible = false}},
                {CtoStage.Completed, new FinishControl {Visible = false}}
            };

            // All panels are added hidden. Switching stages only toggles Visible, so exactly one
            // panel is shown at a time.
            ViewPanel.Controls.AddRange(Panels.Values.OfType<Control>().ToArray());
            ViewPanel.CreateControl();
        }

        /// <summary>
        /// Handles a user's pick in the stage display. It returns early if that panel is already
        /// shown. Unlike SetViewPanelControl, it leaves StatusLabel and the display selection
        /// unchanged.
        /// </summary>
        public void SelectedViewPanelChange(object sender, CtoStage ctoStage)
        {
            if (Panels[ctoStage].Visible)
            {
                return;
            }
            foreach (var viewPanel in Panels.Values)
            {
                viewPanel.Visible = false;
            }

            Panels[ctoStage].Visible = true;
        }

        /// <summary>
        /// Used for programmatic stage changes. It moves the display selection, shows only the
        /// given panel and updates the status text. A stage missing from Panels throws
        /// KeyNotFoundException.
        /// </summary>
        public void SetViewPanelControl(CtoStage ctoStage)
        {
            _stageDisplay.Select(ctoStage);
            foreach (var viewPanel in Panels.Values)
            {
                viewPanel.Visible = false;
            }

            Panels[ctoStage].Visible = true;
            StatusLabel.Text = $"Process Stage: {ctoStage}";
        }

        private bool _hasRunBefore = false;
        private bool _running = false;
        /// <summary>
        /// The outer task is not awaited, so this method returns at once and the import runs off
        /// the UI thread.
        /// </summary>
        public void BeginImport(object sender, ServiceLogin source, ServiceLogin target)
        {
            Task.Run(async () =>
            {
                try
                {
                BeginInvoke(() => _stageDisplay.Enabled = true);
                // On every run after the first, it clears all process panels and the finish
                // errors, starts a new log folder, clears the error log and resets the mapping
                // before the new run begins.
                if (_hasRunBefore)
                {
                    BeginInvoke(() =>
                    {
                        Panels.Values.ToList().ForEach(p =>
                        {
                            (p as ProcessControl)?.ClearProcessControl();
                        });
                        ((FinishControl)Panels[CtoStage.Completed]).ClearErrors();
                    });
                    LogFolder.GenerateNewFolder();
                    ErrorLog.ClearErrors();
                    await RecordMappingCollection.Mapping.Reset();
                }
                // The flags are set on the UI thread, which is the same thread MainFormFormClosing
                // reads them on.
                BeginInvoke(() =>
                {
                    _hasRunBefore = true;
                    _running = true;
                    ProgrammLaeuftPictureBox.Visible = true;
                });


                ProcessScheduler processScheduler = new ProcessScheduler(this);
                var result = await processScheduler.Start(source, target);
                // A finished run closes its logs here, so the closing handler does not close them
                // a second time.
                await LogFolder.CloseLogs();
                BeginInvoke(() =>
                {
                    ((FinishControl)Panels[CtoStage.Completed]).SetResult(result);
                    SetViewPanelControl(CtoStage.Completed);
                    ((StartControl)Panels[CtoStage.Start]).Enabled = true;
                    ProgrammLaeuftPictureBox.Visible = false;
                    _running = false;
                });
                }
                catch (Exception ex)
                {
                    // On any exception the UI is restored and the message is shown, but the finish
                    // panel is not displayed.
                    BeginInvoke(() =>
                    {
                        ((StartControl)Panels[CtoStage.Start]).Enabled = true;
                        ProgrammLaeuftPictureBox.Visible = false;
                        MessageBox.Show(ex.Message, "Import failed");
                    });
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Tracker controls are created disabled, and CreateControl creates them now instead of on
        /// first display.
        /// </summary>
        public TrackerControl CreateTrackerControl(string processName, int? total, DateTime ? lastUpdateOn = null, int? requested = null)
        {
            var c = new TrackerControl(processName, total, lastUpdateOn, requested) { Enabled = false };
            c.CreateControl();

            return c;
        }

        public EntityTrackerControl CreateEntityTrackerControl(string name, ProgressTracker sourceTracker, ProgressTracker targetTracker, params ProgressTracker[] mainTrackers)
        {
            var c = new EntityTrackerControl(name, sourceTracker, targetTracker, mainTrackers) { Enabled = false };
            c.CreateControl();
            return c;
        }

        private void ShowErrorsOnlyCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            Configuration.DisplayOnlyErrors = ShowErrorsOnlyCheckBox.Checked;
            UpdateDisplayStateInProcessControlInAllPanels();
        }

        private void HideSuccessfulTasksCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            Configuration.HideSuccessfulTasks = HideSuccessfulTasksCheckBox.Checked;
            UpdateDisplayStateInProcessControlInAllPanels();
        }

        /// <summary>
        /// Only ProcessControl panels are updated. Each is hidden while it updates, and then its
        /// previous visibility is restored.
        /// </summary>
        private void UpdateDisplayStateInProcessControlInAllPanels()
        {
            Panels.Values.ToList().ForEach(p =>
            {
                if (!(p is ProcessControl processControl))
                {
                    return;
                }
                var v = processControl.Visible;
                processControl.Visible = false;
                processControl.UpdateDisplayStateInProcessControl();
                processControl.Visible = v;
            });
        }

        private void MainFormFormClosing(object sender, FormClosingEventArgs e)
        {
            // The default button is No, so pressing Enter keeps the form open.
            var result = MessageBox.Show("Do you want to close CrmToOnline?",  "Close",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // During a run, it calls Stats.Abort and saves the mapping. It blocks the UI thread
            // until the save completes.
            if (_running)
            {
                Stats.Abort();
                Task.Run(RecordMappingCollection.Mapping.SaveMapping).Wait();
            }
            // Logs are closed here only if no run was started or a run is still active. A
            // completed run has already closed them in BeginImport.
            if (!_hasRunBefore||_running)
            {
                Task.Run(LogFolder.CloseLogs).Wait();
            }
        }

        private void StageDisplayPanel_Click(object sender, EventArgs e)
        {
            // Once the display is enabled, it handles its own selections, so this click is
            // ignored.
            if (_stageDisplay.Enabled)
            {
                return;
            }
            SelectedViewPanelChange(this,CtoStage.Start);
        }
    }
}
