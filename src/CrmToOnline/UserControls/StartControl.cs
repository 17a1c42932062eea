/*
 * Builds the start screen, which combines a login panel, a configuration panel, and buttons to
 * start the run, reload, edit or save the configuration, and manage the licence. Button state
 * follows LoginControl.StatusChanged: Start needs both the source and the target login to succeed,
 * while the licence button needs only the target. After a successful target login, the licence key
 * is validated against the target connection and the licence button caption is refreshed on the UI
 * thread. Start checks both logins again on a background task, disables the control and raises
 * ControlCompleted with both ServiceLogin objects.
 */
#region Imports

using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.OrganizationService;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace CrmToOnline.UserControls
{
    public sealed class StartControl : UserControl
    {
        private LoginControl LoginControl;
        private ConfigurationControl ConfigurationControl;
        private Button StartButton;
        private Button ReloadConfigButton;
        private Button EditConfigButton;
        private Button SaveConfigButton;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private Button LicenceButton;

        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        ///     Occurs when both logins succeeded and the process can start.
        /// </summary>
        public event ProcessStart ControlCompleted;

        /// <summary>
        ///     Initializes a new instance of the <see cref="StartControl" /> class.
        /// </summary>
        public StartControl()
        {
            Dock = DockStyle.Fill;
            InitializeComponent();
            // Must come after InitializeComponent, because that call creates the LicenceButton
            // whose text is set here.
            SetLicenceButtonText();
        }

        /// <summary>
        /// Runs on a thread-pool task so the awaited logins do not block the UI. The conditions
        /// short-circuit from left to right, so the target login is tried only after the source
        /// login has succeeded.
        /// </summary>
        private void StartButtonClick(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                if (LoginControl.SourceLogin == null
                    || !(await LoginControl.SourceLogin.TryLogin())
                    || LoginControl.TargetLogin == null
                    || !(await LoginControl.TargetLogin.TryLogin())
                ) return;

                // Goes through BeginInvoke because this code runs off the UI thread. Disabling the
                // whole control blocks further clicks on any of its buttons.
                ClassExtensions.BeginInvoke(this, new Action(() => { Enabled = false; }));

                // Raised from the background task, so subscribers are called off the UI thread.
                OnControlCompleted(LoginControl.SourceLogin, LoginControl.TargetLogin);
            });
        }

        /// <summary>
        ///     Raises the <see cref="ControlCompleted" /> event.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        private void OnControlCompleted(ServiceLogin source, ServiceLogin target)
        {
            // With no subscribers the null-conditional call does nothing.
            ControlCompleted?.Invoke(this, source, target);
        }

        /// <summary>
        /// Opens the configuration file in the shell's associated program. The path is relative, so
        /// it resolves against the current working directory. The started process is neither
        /// awaited nor tracked.
        /// </summary>
        private void EditConfigButtonClick(object sender, EventArgs e)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(@".\Configuration\configuration.xml")
                {
                    UseShellExecute = true
                },
                EnableRaisingEvents = true
            };

            process.Start();
        }

        /// <summary>
        /// Each lambda is posted to its own button's UI thread and calls TryLogin again instead of
        /// reusing an earlier result.
        /// </summary>
        private void LoginControlStatusChanged(object sender, EventArgs e)
        {
            // StartButton (determined by source/target login)
            StartButton.BeginInvoke((InvokeDelegate)(async () => StartButton.Enabled = LoginControl.SourceLogin != null && await LoginControl.SourceLogin.TryLogin() && LoginControl.TargetLogin != null && await LoginControl.TargetLogin.TryLogin()));

            // LicenceButton	(determined by target login)
            LicenceButton.BeginInvoke((InvokeDelegate)(async () => LicenceButton.Enabled = LoginControl.TargetLogin != null && await LoginControl.TargetLogin.TryLogin()));

            // LicenceButton Text
            LoginControl.TargetLogin?.TryLogin().ContinueWith(task =>
            {
                // The continuation runs only after TryLogin completes, so reading Result does not
                // block. A failed target login leaves the caption unchanged.
                if (!task.Result) return;

                // The caption is refreshed on the UI thread whatever the validation outcome,
                // because the second continuation ignores the task it receives.
                LicenceManager.Licence.ValidateLicenceKey(LoginControl.TargetLogin?.GetConnection<TargetCrmConnection>())
                    .ContinueWith(_ => ClassExtensions.BeginInvoke(this, new Action(SetLicenceButtonText)));
            });
        }

        private void ReloadConfigButtonClick(object sender, EventArgs e)
        {
            // Settings are loaded first so that the two panels repopulated below show either the
            // reloaded values or the defaults left after a failed load.
            Configuration.Load();

            if (Configuration.ErrorOnLoad)
            {
                var message = "Failed to load the configuration file. All option are reset to default vaulues.";
                message += "\n\n" + ErrorLog.GetErrors("Config");
                MessageBox.Show(message, "Configuration load failed");
            }

            ConfigurationControl.PopulateFieldsFromConfig();
            LoginControl.PopulateFieldsFromConfig();

            // The caption is reset before the licence is revalidated. If the target login then
            // fails, the caption stays as plain "Licence".
            LicenceButton.Text = "Licence";
            LoginControl.TargetLogin?.TryLogin().ContinueWith(task =>
            {
                if (!task.Result) return;

                LicenceManager.Licence.ValidateLicenceKey(LoginControl.TargetLogin?.GetConnection<TargetCrmConnection>())
                    .ContinueWith(_ => ClassExtensions.BeginInvoke(this, new Action(SetLicenceButtonText)));
            });
        }

        private void SaveConfigButtonClick(object sender, EventArgs e)
        {
            // Saving is refused after a failed load, which keeps the reset defaults from being
            // written over the file.
            if (Configuration.ErrorOnLoad)
                MessageBox.Show("Configuration file failed to load. Saving is not possible.", "Configuration load failed");
            else Configuration.Save();
        }

        private void LicenceButton_Click(object sender, EventArgs e)
        {
            // Without a target login there is no connection to pass to the licence form.
            if (LoginControl.TargetLogin == null)
                return;

            // ShowDialog blocks until the form closes, so the caption refresh that follows sees
            // any licence change made in the form.
            new LicenceForm(LoginControl.TargetLogin.GetConnection<TargetCrmConnection>()).ShowDialog();
            SetLicenceButtonText();
        }

        /// <summary>
        /// Maps the current licence type to a button caption. Standard and Enterprise share the
        /// check-mark caption, and any other value falls back to plain "Licence".
        /// </summary>
        private void SetLicenceButtonText()
        {
            switch (LicenceManager.Licence.Type)
            {
                case LizenzTyp.None:
                    LicenceButton.Text = "Licence (!)";
                    break;

                case LizenzTyp.Demo:
                    LicenceButton.Text = "Licence (Demo)";
                    break;

                case LizenzTyp.Standard:
                case LizenzTyp.Enterprise:
                    LicenceButton.Text = "Licence (√)";
                    break;

                default:
                    LicenceButton.Text = "Licence";
                    break;
            }
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        ///     true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The components container exists only when the designer added components to it, hence
            // the null check.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.StartButton = new System.Windows.Forms.Button();
            this.ReloadConfigButton = new System.Windows.Forms.Button();
            this.EditConfigButton = new System.Windows.Forms.Button();
            this.SaveConfigButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.LoginControl = new LoginControl();
            this.ConfigurationControl = new ConfigurationControl();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.LicenceButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // StartButton
            // 
            this.StartButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StartButton.Enabled = false;
            this.StartButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.StartButton.Location = new System.Drawing.Point(3, 10);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(138, 44);
            this.StartButton.TabIndex = 33;
            this.StartButton.Text = "Start";
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButtonClick);
            // 
            // ReloadConfigButton
            // 
            this.ReloadConfigButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ReloadConfigButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ReloadConfigButton.Location = new System.Drawing.Point(3, 13);
            this.ReloadConfigButton.Name = "ReloadConfigButton";
            this.ReloadConfigButton.Size = new System.Drawing.Size(138, 44);
            this.ReloadConfigButton.TabIndex = 51;
            this.ReloadConfigButton.Text = "Reload Config";
            this.ReloadConfigButton.UseVisualStyleBackColor = true;
            this.ReloadConfigButton.Click += new System.EventHandler(this.ReloadConfigButtonClick);
            // 
            // EditConfigButton
            // 
            this.EditConfigButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.EditConfigButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.EditConfigButton.Location = new System.Drawing.Point(3, 63);
            this.EditConfigButton.Name = "EditConfigButton";
            this.EditConfigButton.Size = new System.Drawing.Size(138, 44);
            this.EditConfigButton.TabIndex = 52;
            this.EditConfigButton.Text = "Edit Config";
            this.EditConfigButton.UseVisualStyleBackColor = true;
            this.EditConfigButton.Click += new System.EventHandler(this.EditConfigButtonClick);
            // 
            // SaveConfigButton
            // 
            this.SaveConfigButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SaveConfigButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SaveConfigButton.Location = new System.Drawing.Point(3, 113);
            this.SaveConfigButton.Name = "SaveConfigButton";
            this.SaveConfigButton.Size = new System.Drawing.Size(138, 44);
            this.SaveConfigButton.TabIndex = 53;
            this.SaveConfigButton.Text = "Save Config";
            this.SaveConfigButton.UseVisualStyleBackColor = true;
            this.SaveConfigButton.Click += new System.EventHandler(this.SaveConfigButtonClick);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this.tableLayoutPanel1.Controls.Add(this.LoginControl, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.ConfigurationControl, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 200F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 230F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(800, 432);
            this.tableLayoutPanel1.TabIndex = 36;
            // 
            // LoginControl
            // 
            this.LoginControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.LoginControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LoginControl.Location = new System.Drawing.Point(3, 3);
            this.LoginControl.MinimumSize = new System.Drawing.Size(500, 200);
            this.LoginControl.Name = "LoginControl";
            this.LoginControl.Size = new System.Drawing.Size(644, 200);
            this.LoginControl.TabIndex = 2;
            this.LoginControl.StatusChanged += new System.EventHandler(this.LoginControlStatusChanged);
            // 
            // ConfigurationControl
            // 
            this.ConfigurationControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConfigurationControl.Location = new System.Drawing.Point(3, 203);
            this.ConfigurationControl.Name = "ConfigurationControl";
            this.ConfigurationControl.Size = new System.Drawing.Size(644, 224);
            this.ConfigurationControl.TabIndex = 3;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.StartButton, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(653, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 3;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 7F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(144, 194);
            this.tableLayoutPanel2.TabIndex = 4;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.LicenceButton, 0, 4);
            this.tableLayoutPanel3.Controls.Add(this.ReloadConfigButton, 0, 1);
            this.tableLayoutPanel3.Controls.Add(this.EditConfigButton, 0, 2);
            this.tableLayoutPanel3.Controls.Add(this.SaveConfigButton, 0, 3);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(653, 203);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 6;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(144, 224);
            this.tableLayoutPanel3.TabIndex = 5;
            // 
            // LicenceButton
            // 
            this.LicenceButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LicenceButton.Enabled = false;
            this.LicenceButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.LicenceButton.Location = new System.Drawing.Point(3, 163);
            this.LicenceButton.Name = "LicenceButton";
            this.LicenceButton.Size = new System.Drawing.Size(138, 44);
            this.LicenceButton.TabIndex = 55;
            this.LicenceButton.Text = "Licence";
            this.LicenceButton.UseVisualStyleBackColor = true;
            this.LicenceButton.Click += new System.EventHandler(this.LicenceButton_Click);
            // 
            // StartControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.MinimumSize = new System.Drawing.Size(800, 432);
            this.Name = "StartControl";
            this.Size = new System.Drawing.Size(800, 432);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region Nested type: ProcessStart

        /// <summary>
        ///     Makes the pre-process information available
        /// </summary>
        public delegate void ProcessStart(object sender, ServiceLogin source, ServiceLogin target);

        #endregion
    }
}
