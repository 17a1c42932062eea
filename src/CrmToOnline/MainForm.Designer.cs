namespace CrmToOnline
{
    using System.ComponentModel;
    using System.Windows.Forms;

    sealed partial class MainForm
    {
        /// <summary>
        /// Panel mit allen Controls
        /// </summary>
        private Panel ViewPanel;

        /// <summary>
        /// Panel mit der Darstellung der Stages
        /// </summary>
        private Panel StageDisplayPanel;
        private PictureBox LogoPictureBox;
        private Panel panel1;
        private CheckBox HideSuccessfulTasksCheckBox;
        private PictureBox ProgrammLaeuftPictureBox;
        private Label StatusLabel;
        private CheckBox ShowErrorsOnlyCheckBox;

        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows-Formularbereich-Generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MainForm));
            ViewPanel = new Panel();
            StageDisplayPanel = new Panel();
            LogoPictureBox = new PictureBox();
            panel1 = new Panel();
            ShowErrorsOnlyCheckBox = new CheckBox();
            StatusLabel = new Label();
            ProgrammLaeuftPictureBox = new PictureBox();
            HideSuccessfulTasksCheckBox = new CheckBox();
            ((ISupportInitialize)LogoPictureBox).BeginInit();
            panel1.SuspendLayout();
            ((ISupportInitialize)ProgrammLaeuftPictureBox).BeginInit();
            SuspendLayout();
            // 
            // ViewPanel
            // 
            ViewPanel.Anchor = AnchorStyles.Top |  AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            ViewPanel.AutoScroll = true;
            ViewPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ViewPanel.Location = new System.Drawing.Point(0, 95);
            ViewPanel.Name = "ViewPanel";
            ViewPanel.Size = new System.Drawing.Size(882, 448);
            ViewPanel.TabIndex = 2;
            // 
            // StageDisplayPanel
            // 
            StageDisplayPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            StageDisplayPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StageDisplayPanel.Location = new System.Drawing.Point(0, 60);
            StageDisplayPanel.Name = "StageDisplayPanel";
            StageDisplayPanel.Size = new System.Drawing.Size(882, 35);
            StageDisplayPanel.TabIndex = 1;
            StageDisplayPanel.Click += StageDisplayPanel_Click;
            // 
            // LogoPictureBox
            // 
            LogoPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            LogoPictureBox.BackColor = System.Drawing.Color.FromArgb(228,238,250);
            LogoPictureBox.Image = Properties.Resources.CrmToOnlineExecutable;
            LogoPictureBox.InitialImage = null;
            LogoPictureBox.Location = new System.Drawing.Point(0, 0);
            LogoPictureBox.Margin = new Padding(0);
            LogoPictureBox.Name = "LogoPictureBox";
            LogoPictureBox.Size = new System.Drawing.Size(882, 60);
            LogoPictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
            LogoPictureBox.TabIndex = 2;
            LogoPictureBox.TabStop = false;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Bottom |  AnchorStyles.Left | AnchorStyles.Right;
            panel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel1.Controls.Add(ShowErrorsOnlyCheckBox);
            panel1.Controls.Add(StatusLabel);
            panel1.Controls.Add(ProgrammLaeuftPictureBox);
            panel1.Controls.Add(HideSuccessfulTasksCheckBox);
            panel1.Location = new System.Drawing.Point(0, 543);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(882, 22);
            panel1.TabIndex = 3;
            // 
            // ShowErrorsOnlyCheckBox
            // 
            ShowErrorsOnlyCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ShowErrorsOnlyCheckBox.AutoSize = true;
            ShowErrorsOnlyCheckBox.Location = new System.Drawing.Point(589, 3);
            ShowErrorsOnlyCheckBox.Name = "ShowErrorsOnlyCheckBox";
            ShowErrorsOnlyCheckBox.Size = new System.Drawing.Size(107, 17);
            ShowErrorsOnlyCheckBox.TabIndex = 2;
            ShowErrorsOnlyCheckBox.Text = "Show Errors Only";
            ShowErrorsOnlyCheckBox.UseVisualStyleBackColor = true;
            ShowErrorsOnlyCheckBox.CheckedChanged += ShowErrorsOnlyCheckBoxCheckedChanged;
            // 
            // StatusLabel
            // 
            StatusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            StatusLabel.AutoSize = true;
            StatusLabel.Location = new System.Drawing.Point(23, 5);
            StatusLabel.Name = "StatusLabel";
            StatusLabel.Size = new System.Drawing.Size(82, 13);
            StatusLabel.TabIndex = 1;
            StatusLabel.Text = "Process Stage: ";
            // 
            // ProgrammLaeuftPictureBox
            // 
            ProgrammLaeuftPictureBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ProgrammLaeuftPictureBox.Image = Properties.Resources.Wait;
            ProgrammLaeuftPictureBox.Location = new System.Drawing.Point(4, 3);
            ProgrammLaeuftPictureBox.Name = "ProgrammLaeuftPictureBox";
            ProgrammLaeuftPictureBox.Size = new System.Drawing.Size(16, 16);
            ProgrammLaeuftPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            ProgrammLaeuftPictureBox.TabIndex = 1;
            ProgrammLaeuftPictureBox.TabStop = false;
            ProgrammLaeuftPictureBox.Visible = false;
            // 
            // HideSuccessfulTasksCheckBox
            // 
            HideSuccessfulTasksCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            HideSuccessfulTasksCheckBox.AutoSize = true;
            HideSuccessfulTasksCheckBox.Location = new System.Drawing.Point(744, 3);
            HideSuccessfulTasksCheckBox.Name = "HideSuccessfulTasksCheckBox";
            HideSuccessfulTasksCheckBox.Size = new System.Drawing.Size(135, 17);
            HideSuccessfulTasksCheckBox.TabIndex = 3;
            HideSuccessfulTasksCheckBox.Text = "Hide Successful Tasks";
            HideSuccessfulTasksCheckBox.UseVisualStyleBackColor = true;
            HideSuccessfulTasksCheckBox.CheckedChanged += HideSuccessfulTasksCheckBoxCheckedChanged;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(884, 566);
            Controls.Add(panel1);
            Controls.Add(LogoPictureBox);
            Controls.Add(StageDisplayPanel);
            Controls.Add(ViewPanel);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MinimumSize = new System.Drawing.Size(900, 605);
            Name = "MainForm";
            Text = "CrmToOnline - Torvarix AG - www.migration-tool.example - Version: ";
            FormClosing += MainFormFormClosing;
            ((ISupportInitialize)LogoPictureBox).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((ISupportInitialize)ProgrammLaeuftPictureBox).EndInit();
            ResumeLayout(false);
        }

        #endregion

    }
}
