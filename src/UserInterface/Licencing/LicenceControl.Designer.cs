namespace CrmToOnline.UserControls
{
    sealed partial class LicenceControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.TypeCaptionLabel = new System.Windows.Forms.Label();
            this.TypeLabel = new System.Windows.Forms.Label();
            this.OrganizationCaptionLabel = new System.Windows.Forms.Label();
            this.OrganizationLabel = new System.Windows.Forms.Label();
            this.UsersCaptionLabel = new System.Windows.Forms.Label();
            this.UsersLabel = new System.Windows.Forms.Label();
            this.ExpirationDateCaptionLabel = new System.Windows.Forms.Label();
            this.ExpirationDateLabel = new System.Windows.Forms.Label();
            this.StatusCaptionLabel = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.KeyCaptionLabel = new System.Windows.Forms.Label();
            this.KeyTextBox = new System.Windows.Forms.TextBox();
            this.SaveButton = new System.Windows.Forms.Button();
            this.RequestCaptionLabel = new System.Windows.Forms.Label();
            this.RequestTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // TypeCaptionLabel
            // 
            this.TypeCaptionLabel.AutoSize = true;
            this.TypeCaptionLabel.Location = new System.Drawing.Point(12, 15);
            this.TypeCaptionLabel.Name = "TypeCaptionLabel";
            this.TypeCaptionLabel.TabIndex = 0;
            this.TypeCaptionLabel.Text = "Licence Type:";
            // 
            // TypeLabel
            // 
            this.TypeLabel.AutoSize = true;
            this.TypeLabel.Location = new System.Drawing.Point(130, 15);
            this.TypeLabel.Name = "TypeLabel";
            this.TypeLabel.TabIndex = 1;
            // 
            // OrganizationCaptionLabel
            // 
            this.OrganizationCaptionLabel.AutoSize = true;
            this.OrganizationCaptionLabel.Location = new System.Drawing.Point(12, 38);
            this.OrganizationCaptionLabel.Name = "OrganizationCaptionLabel";
            this.OrganizationCaptionLabel.TabIndex = 2;
            this.OrganizationCaptionLabel.Text = "Organization:";
            // 
            // OrganizationLabel
            // 
            this.OrganizationLabel.AutoSize = true;
            this.OrganizationLabel.Location = new System.Drawing.Point(130, 38);
            this.OrganizationLabel.Name = "OrganizationLabel";
            this.OrganizationLabel.TabIndex = 3;
            // 
            // UsersCaptionLabel
            // 
            this.UsersCaptionLabel.AutoSize = true;
            this.UsersCaptionLabel.Location = new System.Drawing.Point(12, 61);
            this.UsersCaptionLabel.Name = "UsersCaptionLabel";
            this.UsersCaptionLabel.TabIndex = 4;
            this.UsersCaptionLabel.Text = "Users:";
            // 
            // UsersLabel
            // 
            this.UsersLabel.AutoSize = true;
            this.UsersLabel.Location = new System.Drawing.Point(130, 61);
            this.UsersLabel.Name = "UsersLabel";
            this.UsersLabel.TabIndex = 5;
            // 
            // ExpirationDateCaptionLabel
            // 
            this.ExpirationDateCaptionLabel.AutoSize = true;
            this.ExpirationDateCaptionLabel.Location = new System.Drawing.Point(12, 84);
            this.ExpirationDateCaptionLabel.Name = "ExpirationDateCaptionLabel";
            this.ExpirationDateCaptionLabel.TabIndex = 6;
            this.ExpirationDateCaptionLabel.Text = "Expiration Date:";
            // 
            // ExpirationDateLabel
            // 
            this.ExpirationDateLabel.AutoSize = true;
            this.ExpirationDateLabel.Location = new System.Drawing.Point(130, 84);
            this.ExpirationDateLabel.Name = "ExpirationDateLabel";
            this.ExpirationDateLabel.TabIndex = 7;
            // 
            // StatusCaptionLabel
            // 
            this.StatusCaptionLabel.AutoSize = true;
            this.StatusCaptionLabel.Location = new System.Drawing.Point(12, 107);
            this.StatusCaptionLabel.Name = "StatusCaptionLabel";
            this.StatusCaptionLabel.TabIndex = 8;
            this.StatusCaptionLabel.Text = "Status:";
            // 
            // StatusLabel
            // 
            this.StatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.StatusLabel.Location = new System.Drawing.Point(130, 107);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(658, 40);
            this.StatusLabel.TabIndex = 9;
            // 
            // KeyCaptionLabel
            // 
            this.KeyCaptionLabel.AutoSize = true;
            this.KeyCaptionLabel.Location = new System.Drawing.Point(12, 150);
            this.KeyCaptionLabel.Name = "KeyCaptionLabel";
            this.KeyCaptionLabel.TabIndex = 10;
            this.KeyCaptionLabel.Text = "Licence Key:";
            // 
            // KeyTextBox
            // 
            this.KeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.KeyTextBox.Location = new System.Drawing.Point(130, 150);
            this.KeyTextBox.Multiline = true;
            this.KeyTextBox.Name = "KeyTextBox";
            this.KeyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.KeyTextBox.Size = new System.Drawing.Size(658, 100);
            this.KeyTextBox.TabIndex = 11;
            // 
            // SaveButton
            // 
            this.SaveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SaveButton.Location = new System.Drawing.Point(130, 256);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(150, 28);
            this.SaveButton.TabIndex = 12;
            this.SaveButton.Text = "Validate and Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButtonClick);
            // 
            // RequestCaptionLabel
            // 
            this.RequestCaptionLabel.AutoSize = true;
            this.RequestCaptionLabel.Location = new System.Drawing.Point(12, 292);
            this.RequestCaptionLabel.Name = "RequestCaptionLabel";
            this.RequestCaptionLabel.TabIndex = 13;
            this.RequestCaptionLabel.Text = "Licence Request:";
            // 
            // RequestTextBox
            // 
            this.RequestTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.RequestTextBox.Location = new System.Drawing.Point(130, 292);
            this.RequestTextBox.Multiline = true;
            this.RequestTextBox.Name = "RequestTextBox";
            this.RequestTextBox.ReadOnly = true;
            this.RequestTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.RequestTextBox.Size = new System.Drawing.Size(658, 146);
            this.RequestTextBox.TabIndex = 14;
            // 
            // LicenceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.TypeCaptionLabel);
            this.Controls.Add(this.TypeLabel);
            this.Controls.Add(this.OrganizationCaptionLabel);
            this.Controls.Add(this.OrganizationLabel);
            this.Controls.Add(this.UsersCaptionLabel);
            this.Controls.Add(this.UsersLabel);
            this.Controls.Add(this.ExpirationDateCaptionLabel);
            this.Controls.Add(this.ExpirationDateLabel);
            this.Controls.Add(this.StatusCaptionLabel);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.KeyCaptionLabel);
            this.Controls.Add(this.KeyTextBox);
            this.Controls.Add(this.SaveButton);
            this.Controls.Add(this.RequestCaptionLabel);
            this.Controls.Add(this.RequestTextBox);
            this.Name = "LicenceControl";
            this.Size = new System.Drawing.Size(800, 450);
            this.Load += new System.EventHandler(this.LicenceControlLoad);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label TypeCaptionLabel;
        private System.Windows.Forms.Label TypeLabel;
        private System.Windows.Forms.Label OrganizationCaptionLabel;
        private System.Windows.Forms.Label OrganizationLabel;
        private System.Windows.Forms.Label UsersCaptionLabel;
        private System.Windows.Forms.Label UsersLabel;
        private System.Windows.Forms.Label ExpirationDateCaptionLabel;
        private System.Windows.Forms.Label ExpirationDateLabel;
        private System.Windows.Forms.Label StatusCaptionLabel;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.Label KeyCaptionLabel;
        private System.Windows.Forms.TextBox KeyTextBox;
        private System.Windows.Forms.Button SaveButton;
        private System.Windows.Forms.Label RequestCaptionLabel;
        private System.Windows.Forms.TextBox RequestTextBox;
    }
}
