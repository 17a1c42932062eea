namespace CrmToOnline
{
    sealed partial class FinishControl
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
            this.CompletedLabel = new System.Windows.Forms.Label();
            this.ExceptionsTextBox = new System.Windows.Forms.TextBox();
            this.ExceptionsLabel = new System.Windows.Forms.Label();
            this.FaultsLabel = new System.Windows.Forms.Label();
            this.FaultsTextBox = new System.Windows.Forms.TextBox();
            this.AdditionalProcessControl = new CrmToOnline.ProcessControl();
            this.SuspendLayout();
            // 
            // CompletedLabel
            // 
            this.CompletedLabel.AutoSize = true;
            this.CompletedLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 45F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.CompletedLabel.Location = new System.Drawing.Point(26, 61);
            this.CompletedLabel.Name = "CompletedLabel";
            this.CompletedLabel.Size = new System.Drawing.Size(299, 52);
            this.CompletedLabel.TabIndex = 4;
            this.CompletedLabel.Text = "Processing...";
            // 
            // ExceptionsTextBox
            // 
            this.ExceptionsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExceptionsTextBox.Location = new System.Drawing.Point(35, 139);
            this.ExceptionsTextBox.Multiline = true;
            this.ExceptionsTextBox.Name = "ExceptionsTextBox";
            this.ExceptionsTextBox.ReadOnly = true;
            this.ExceptionsTextBox.Size = new System.Drawing.Size(733, 100);
            this.ExceptionsTextBox.TabIndex = 6;
            // 
            // ExceptionsLabel
            // 
            this.ExceptionsLabel.AutoSize = true;
            this.ExceptionsLabel.Location = new System.Drawing.Point(32, 123);
            this.ExceptionsLabel.Name = "ExceptionsLabel";
            this.ExceptionsLabel.Size = new System.Drawing.Size(59, 13);
            this.ExceptionsLabel.TabIndex = 7;
            this.ExceptionsLabel.Text = "Exceptions";
            // 
            // FaultsLabel
            // 
            this.FaultsLabel.AutoSize = true;
            this.FaultsLabel.Location = new System.Drawing.Point(33, 242);
            this.FaultsLabel.Name = "FaultsLabel";
            this.FaultsLabel.Size = new System.Drawing.Size(35, 13);
            this.FaultsLabel.TabIndex = 8;
            this.FaultsLabel.Text = "Faults";
            // 
            // FaultsTextBox
            // 
            this.FaultsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FaultsTextBox.Location = new System.Drawing.Point(35, 258);
            this.FaultsTextBox.Multiline = true;
            this.FaultsTextBox.Name = "FaultsTextBox";
            this.FaultsTextBox.ReadOnly = true;
            this.FaultsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.FaultsTextBox.Size = new System.Drawing.Size(733, 225);
            this.FaultsTextBox.TabIndex = 9;
            // 
            // AdditionalProcessControl
            // 
            this.AdditionalProcessControl.AutoScroll = true;
            this.AdditionalProcessControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.AdditionalProcessControl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.AdditionalProcessControl.Location = new System.Drawing.Point(0, 279);
            this.AdditionalProcessControl.Name = "AdditionalProcessControl";
            this.AdditionalProcessControl.Size = new System.Drawing.Size(805, 235);
            this.AdditionalProcessControl.TabIndex = 3;
            // 
            // FinishControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.FaultsTextBox);
            this.Controls.Add(this.FaultsLabel);
            this.Controls.Add(this.ExceptionsLabel);
            this.Controls.Add(this.ExceptionsTextBox);
            this.Controls.Add(this.CompletedLabel);
            this.Controls.Add(this.AdditionalProcessControl);
            this.Name = "FinishControl";
            this.Size = new System.Drawing.Size(805, 514);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private ProcessControl AdditionalProcessControl;
        private System.Windows.Forms.Label CompletedLabel;
        private System.Windows.Forms.TextBox ExceptionsTextBox;
        private System.Windows.Forms.Label ExceptionsLabel;
        private System.Windows.Forms.Label FaultsLabel;
        private System.Windows.Forms.TextBox FaultsTextBox;
    }
}
