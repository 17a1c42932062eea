namespace CrmToOnline.UserControls
{
    sealed partial class ViewAlertForm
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
            this.AlertTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // AlertTextBox
            // 
            this.AlertTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AlertTextBox.Location = new System.Drawing.Point(0, 0);
            this.AlertTextBox.Multiline = true;
            this.AlertTextBox.Name = "AlertTextBox";
            this.AlertTextBox.ReadOnly = true;
            this.AlertTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.AlertTextBox.Size = new System.Drawing.Size(684, 411);
            this.AlertTextBox.TabIndex = 0;
            this.AlertTextBox.WordWrap = false;
            // 
            // ViewAlertForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 411);
            this.Controls.Add(this.AlertTextBox);
            this.Name = "ViewAlertForm";
            this.ShowIcon = false;
            this.Text = "Alert";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox AlertTextBox;
    }
}
