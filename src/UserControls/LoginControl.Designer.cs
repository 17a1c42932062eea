namespace CrmToOnline.UserControls
{
    partial class LoginControl
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.UrlSourceLabel = new System.Windows.Forms.Label();
            this.PasswordSourceLabel = new System.Windows.Forms.Label();
            this.UserNameSourceLabel = new System.Windows.Forms.Label();
            this.UrlSourceTextBox = new System.Windows.Forms.TextBox();
            this.UserNameSourceTextBox = new System.Windows.Forms.TextBox();
            this.PasswordSourceTextBox = new System.Windows.Forms.TextBox();
            this.PasswordTargetTextBox = new System.Windows.Forms.TextBox();
            this.UserNameTargetTextBox = new System.Windows.Forms.TextBox();
            this.UrlTargetTextBox = new System.Windows.Forms.TextBox();
            this.UserNameTargetLabel = new System.Windows.Forms.Label();
            this.PasswordTargetLabel = new System.Windows.Forms.Label();
            this.UrlTargetextBox = new System.Windows.Forms.Label();
            this.groupBoxQuelle = new System.Windows.Forms.GroupBox();
            this.AuthTypeSourceLabel = new System.Windows.Forms.Label();
            this.AuthTypeSourceComboBox = new System.Windows.Forms.ComboBox();
            this.SourcePictureBox = new System.Windows.Forms.PictureBox();
            this.groupBoxZiel = new System.Windows.Forms.GroupBox();
            this.AuthTypetargetLabel = new System.Windows.Forms.Label();
            this.AuthTypeTargetComboBox = new System.Windows.Forms.ComboBox();
            this.TargetPictureBox = new System.Windows.Forms.PictureBox();
            this.SavePasswordCheckBox = new System.Windows.Forms.CheckBox();
            this.CheckSourceLabel = new System.Windows.Forms.Label();
            this.CheckTargetLabel = new System.Windows.Forms.Label();
            this.SourceConnectionToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.TargetConnectionToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.serviceLoginBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.groupBoxQuelle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SourcePictureBox)).BeginInit();
            this.groupBoxZiel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TargetPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.serviceLoginBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // UrlSourceLabel
            // 
            this.UrlSourceLabel.AutoSize = true;
            this.UrlSourceLabel.Location = new System.Drawing.Point(6, 26);
            this.UrlSourceLabel.Name = "UrlSourceLabel";
            this.UrlSourceLabel.Size = new System.Drawing.Size(20, 13);
            this.UrlSourceLabel.TabIndex = 100;
            this.UrlSourceLabel.Text = "Url";
            // 
            // PasswordSourceLabel
            // 
            this.PasswordSourceLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PasswordSourceLabel.AutoSize = true;
            this.PasswordSourceLabel.Location = new System.Drawing.Point(418, 48);
            this.PasswordSourceLabel.Name = "PasswordSourceLabel";
            this.PasswordSourceLabel.Size = new System.Drawing.Size(53, 13);
            this.PasswordSourceLabel.TabIndex = 103;
            this.PasswordSourceLabel.Text = "Password";
            // 
            // UserNameSourceLabel
            // 
            this.UserNameSourceLabel.AutoSize = true;
            this.UserNameSourceLabel.Location = new System.Drawing.Point(196, 48);
            this.UserNameSourceLabel.Name = "UserNameSourceLabel";
            this.UserNameSourceLabel.Size = new System.Drawing.Size(29, 13);
            this.UserNameSourceLabel.TabIndex = 102;
            this.UserNameSourceLabel.Text = "User";
            // 
            // UrlSourceTextBox
            // 
            this.UrlSourceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.UrlSourceTextBox.Location = new System.Drawing.Point(64, 19);
            this.UrlSourceTextBox.Name = "UrlSourceTextBox";
            this.UrlSourceTextBox.Size = new System.Drawing.Size(575, 20);
            this.UrlSourceTextBox.TabIndex = 1;
            this.UrlSourceTextBox.Leave += new System.EventHandler(this.UrlSourceTextBox_Leave);
            // 
            // UserNameSourceTextBox
            // 
            this.UserNameSourceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.UserNameSourceTextBox.Location = new System.Drawing.Point(244, 45);
            this.UserNameSourceTextBox.Name = "UserNameSourceTextBox";
            this.UserNameSourceTextBox.Size = new System.Drawing.Size(168, 20);
            this.UserNameSourceTextBox.TabIndex = 3;
            this.UserNameSourceTextBox.Leave += new System.EventHandler(this.UserNameSourceTextBox_Leave);
            // 
            // PasswordSourceTextBox
            // 
            this.PasswordSourceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PasswordSourceTextBox.Location = new System.Drawing.Point(488, 45);
            this.PasswordSourceTextBox.Name = "PasswordSourceTextBox";
            this.PasswordSourceTextBox.PasswordChar = '●';
            this.PasswordSourceTextBox.Size = new System.Drawing.Size(151, 20);
            this.PasswordSourceTextBox.TabIndex = 4;
            this.PasswordSourceTextBox.Leave += new System.EventHandler(this.PasswordSourceTextBox_Leave);
            // 
            // PasswordTargetTextBox
            // 
            this.PasswordTargetTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PasswordTargetTextBox.Location = new System.Drawing.Point(488, 45);
            this.PasswordTargetTextBox.Name = "PasswordTargetTextBox";
            this.PasswordTargetTextBox.PasswordChar = '●';
            this.PasswordTargetTextBox.Size = new System.Drawing.Size(151, 20);
            this.PasswordTargetTextBox.TabIndex = 14;
            this.PasswordTargetTextBox.Leave += new System.EventHandler(this.PasswordTargetTextBox_Leave);
            // 
            // UserNameTargetTextBox
            // 
            this.UserNameTargetTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.UserNameTargetTextBox.Location = new System.Drawing.Point(244, 45);
            this.UserNameTargetTextBox.Name = "UserNameTargetTextBox";
            this.UserNameTargetTextBox.Size = new System.Drawing.Size(168, 20);
            this.UserNameTargetTextBox.TabIndex = 13;
            this.UserNameTargetTextBox.Leave += new System.EventHandler(this.UserNameTargetTextBox_Leave);
            // 
            // UrlTargetTextBox
            // 
            this.UrlTargetTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.UrlTargetTextBox.Location = new System.Drawing.Point(64, 19);
            this.UrlTargetTextBox.Name = "UrlTargetTextBox";
            this.UrlTargetTextBox.Size = new System.Drawing.Size(575, 20);
            this.UrlTargetTextBox.TabIndex = 11;
            this.UrlTargetTextBox.Leave += new System.EventHandler(this.UrlTargetTextBox_Leave);
            // 
            // UserNameTargetLabel
            // 
            this.UserNameTargetLabel.AutoSize = true;
            this.UserNameTargetLabel.Location = new System.Drawing.Point(196, 48);
            this.UserNameTargetLabel.Name = "UserNameTargetLabel";
            this.UserNameTargetLabel.Size = new System.Drawing.Size(29, 13);
            this.UserNameTargetLabel.TabIndex = 108;
            this.UserNameTargetLabel.Text = "User";
            // 
            // PasswordTargetLabel
            // 
            this.PasswordTargetLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PasswordTargetLabel.AutoSize = true;
            this.PasswordTargetLabel.Location = new System.Drawing.Point(418, 48);
            this.PasswordTargetLabel.Name = "PasswordTargetLabel";
            this.PasswordTargetLabel.Size = new System.Drawing.Size(53, 13);
            this.PasswordTargetLabel.TabIndex = 109;
            this.PasswordTargetLabel.Text = "Password";
            // 
            // UrlTargetextBox
            // 
            this.UrlTargetextBox.AutoSize = true;
            this.UrlTargetextBox.Location = new System.Drawing.Point(6, 22);
            this.UrlTargetextBox.Name = "UrlTargetextBox";
            this.UrlTargetextBox.Size = new System.Drawing.Size(20, 13);
            this.UrlTargetextBox.TabIndex = 106;
            this.UrlTargetextBox.Text = "Url";
            // 
            // groupBoxQuelle
            // 
            this.groupBoxQuelle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxQuelle.Controls.Add(this.AuthTypeSourceLabel);
            this.groupBoxQuelle.Controls.Add(this.AuthTypeSourceComboBox);
            this.groupBoxQuelle.Controls.Add(this.UrlSourceTextBox);
            this.groupBoxQuelle.Controls.Add(this.SourcePictureBox);
            this.groupBoxQuelle.Controls.Add(this.UrlSourceLabel);
            this.groupBoxQuelle.Controls.Add(this.UserNameSourceTextBox);
            this.groupBoxQuelle.Controls.Add(this.UserNameSourceLabel);
            this.groupBoxQuelle.Controls.Add(this.PasswordSourceTextBox);
            this.groupBoxQuelle.Controls.Add(this.PasswordSourceLabel);
            this.groupBoxQuelle.Location = new System.Drawing.Point(3, 3);
            this.groupBoxQuelle.Name = "groupBoxQuelle";
            this.groupBoxQuelle.Size = new System.Drawing.Size(688, 80);
            this.groupBoxQuelle.TabIndex = 104;
            this.groupBoxQuelle.TabStop = false;
            this.groupBoxQuelle.Text = "Source CRM";
            // 
            // AuthTypeSourceLabel
            // 
            this.AuthTypeSourceLabel.AutoSize = true;
            this.AuthTypeSourceLabel.Location = new System.Drawing.Point(6, 48);
            this.AuthTypeSourceLabel.Name = "AuthTypeSourceLabel";
            this.AuthTypeSourceLabel.Size = new System.Drawing.Size(53, 13);
            this.AuthTypeSourceLabel.TabIndex = 101;
            this.AuthTypeSourceLabel.Text = "AuthType";
            // 
            // AuthTypeSourceComboBox
            // 
            this.AuthTypeSourceComboBox.FormattingEnabled = true;
            this.AuthTypeSourceComboBox.Items.AddRange(new object[] {
            "OnPremise",
            "Online-OAuth",
            "Online-Certificate",
            "Online-ClientSecret"});
            this.AuthTypeSourceComboBox.Location = new System.Drawing.Point(64, 45);
            this.AuthTypeSourceComboBox.Name = "AuthTypeSourceComboBox";
            this.AuthTypeSourceComboBox.Size = new System.Drawing.Size(121, 21);
            this.AuthTypeSourceComboBox.TabIndex = 2;
            this.AuthTypeSourceComboBox.SelectedValueChanged += new System.EventHandler(this.AuthTypeSourceComboBox_SelectedValueChanged);
            // 
            // SourcePictureBox
            // 
            this.SourcePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SourcePictureBox.Location = new System.Drawing.Point(651, 19);
            this.SourcePictureBox.Margin = new System.Windows.Forms.Padding(2);
            this.SourcePictureBox.Name = "SourcePictureBox";
            this.SourcePictureBox.Size = new System.Drawing.Size(32, 33);
            this.SourcePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.SourcePictureBox.TabIndex = 30;
            this.SourcePictureBox.TabStop = false;
            this.SourcePictureBox.Visible = false;
            // 
            // groupBoxZiel
            // 
            this.groupBoxZiel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxZiel.Controls.Add(this.AuthTypetargetLabel);
            this.groupBoxZiel.Controls.Add(this.AuthTypeTargetComboBox);
            this.groupBoxZiel.Controls.Add(this.TargetPictureBox);
            this.groupBoxZiel.Controls.Add(this.SavePasswordCheckBox);
            this.groupBoxZiel.Controls.Add(this.UrlTargetTextBox);
            this.groupBoxZiel.Controls.Add(this.UrlTargetextBox);
            this.groupBoxZiel.Controls.Add(this.PasswordTargetLabel);
            this.groupBoxZiel.Controls.Add(this.UserNameTargetLabel);
            this.groupBoxZiel.Controls.Add(this.UserNameTargetTextBox);
            this.groupBoxZiel.Controls.Add(this.PasswordTargetTextBox);
            this.groupBoxZiel.Location = new System.Drawing.Point(3, 89);
            this.groupBoxZiel.Name = "groupBoxZiel";
            this.groupBoxZiel.Size = new System.Drawing.Size(688, 100);
            this.groupBoxZiel.TabIndex = 105;
            this.groupBoxZiel.TabStop = false;
            this.groupBoxZiel.Text = "Target CRM";
            // 
            // AuthTypetargetLabel
            // 
            this.AuthTypetargetLabel.AutoSize = true;
            this.AuthTypetargetLabel.Location = new System.Drawing.Point(6, 48);
            this.AuthTypetargetLabel.Name = "AuthTypetargetLabel";
            this.AuthTypetargetLabel.Size = new System.Drawing.Size(53, 13);
            this.AuthTypetargetLabel.TabIndex = 107;
            this.AuthTypetargetLabel.Text = "AuthType";
            // 
            // AuthTypeTargetComboBox
            // 
            this.AuthTypeTargetComboBox.FormattingEnabled = true;
            this.AuthTypeTargetComboBox.Items.AddRange(new object[] {
            "OnPremise",
            "Online-OAuth",
            "Online-Certificate",
            "Online-ClientSecret"});
            this.AuthTypeTargetComboBox.Location = new System.Drawing.Point(64, 45);
            this.AuthTypeTargetComboBox.Name = "AuthTypeTargetComboBox";
            this.AuthTypeTargetComboBox.Size = new System.Drawing.Size(121, 21);
            this.AuthTypeTargetComboBox.TabIndex = 12;
            this.AuthTypeTargetComboBox.SelectedValueChanged += new System.EventHandler(this.AuthTypeTargetComboBox_SelectedValueChanged);
            // 
            // TargetPictureBox
            // 
            this.TargetPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.TargetPictureBox.Location = new System.Drawing.Point(651, 18);
            this.TargetPictureBox.Margin = new System.Windows.Forms.Padding(2);
            this.TargetPictureBox.Name = "TargetPictureBox";
            this.TargetPictureBox.Size = new System.Drawing.Size(32, 33);
            this.TargetPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.TargetPictureBox.TabIndex = 31;
            this.TargetPictureBox.TabStop = false;
            this.TargetPictureBox.Visible = false;
            // 
            // SavePasswordCheckBox
            // 
            this.SavePasswordCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SavePasswordCheckBox.AutoSize = true;
            this.SavePasswordCheckBox.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.SavePasswordCheckBox.Location = new System.Drawing.Point(539, 73);
            this.SavePasswordCheckBox.Name = "SavePasswordCheckBox";
            this.SavePasswordCheckBox.Size = new System.Drawing.Size(100, 17);
            this.SavePasswordCheckBox.TabIndex = 20;
            this.SavePasswordCheckBox.Text = "Save Password";
            this.SavePasswordCheckBox.UseVisualStyleBackColor = true;
            this.SavePasswordCheckBox.CheckedChanged += new System.EventHandler(this.SavePasswordCheckBoxCheckedChanged);
            // 
            // CheckSourceLabel
            // 
            this.CheckSourceLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CheckSourceLabel.AutoSize = true;
            this.CheckSourceLabel.Location = new System.Drawing.Point(480, 102);
            this.CheckSourceLabel.Name = "CheckSourceLabel";
            this.CheckSourceLabel.Size = new System.Drawing.Size(0, 13);
            this.CheckSourceLabel.TabIndex = 15;
            // 
            // CheckTargetLabel
            // 
            this.CheckTargetLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CheckTargetLabel.AutoSize = true;
            this.CheckTargetLabel.Location = new System.Drawing.Point(480, 201);
            this.CheckTargetLabel.Name = "CheckTargetLabel";
            this.CheckTargetLabel.Size = new System.Drawing.Size(0, 13);
            this.CheckTargetLabel.TabIndex = 16;
            // 
            // serviceLoginBindingSource
            // 
            this.serviceLoginBindingSource.DataSource = typeof(CrmToOnline.OrganizationService.ServiceLogin);
            // 
            // LoginControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.CheckSourceLabel);
            this.Controls.Add(this.CheckTargetLabel);
            this.Controls.Add(this.groupBoxZiel);
            this.Controls.Add(this.groupBoxQuelle);
            this.MinimumSize = new System.Drawing.Size(500, 200);
            this.Name = "LoginControl";
            this.Size = new System.Drawing.Size(700, 200);
            this.Load += new System.EventHandler(this.LoginControlOnLoad);
            this.groupBoxQuelle.ResumeLayout(false);
            this.groupBoxQuelle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SourcePictureBox)).EndInit();
            this.groupBoxZiel.ResumeLayout(false);
            this.groupBoxZiel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TargetPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.serviceLoginBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label UrlSourceLabel;
        private System.Windows.Forms.Label PasswordSourceLabel;
        private System.Windows.Forms.Label UserNameSourceLabel;
        private System.Windows.Forms.TextBox UrlSourceTextBox;
        private System.Windows.Forms.TextBox UserNameSourceTextBox;
        private System.Windows.Forms.TextBox PasswordSourceTextBox;
        private System.Windows.Forms.TextBox PasswordTargetTextBox;
        private System.Windows.Forms.TextBox UserNameTargetTextBox;
        private System.Windows.Forms.TextBox UrlTargetTextBox;
        private System.Windows.Forms.Label UserNameTargetLabel;
        private System.Windows.Forms.Label PasswordTargetLabel;
        private System.Windows.Forms.Label UrlTargetextBox;
        private System.Windows.Forms.GroupBox groupBoxQuelle;
        private System.Windows.Forms.GroupBox groupBoxZiel;
        private System.Windows.Forms.CheckBox SavePasswordCheckBox;
        private System.Windows.Forms.PictureBox SourcePictureBox;
        private System.Windows.Forms.PictureBox TargetPictureBox;
        private System.Windows.Forms.Label CheckSourceLabel;
        private System.Windows.Forms.Label CheckTargetLabel;
        private System.Windows.Forms.ToolTip SourceConnectionToolTip;
        private System.Windows.Forms.ToolTip TargetConnectionToolTip;
        private System.Windows.Forms.ComboBox AuthTypeSourceComboBox;
        private System.Windows.Forms.BindingSource serviceLoginBindingSource;
        private System.Windows.Forms.Label AuthTypeSourceLabel;
        private System.Windows.Forms.Label AuthTypetargetLabel;
        private System.Windows.Forms.ComboBox AuthTypeTargetComboBox;
    }
}
