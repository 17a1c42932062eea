namespace CrmToOnline
{
    sealed partial class ProcessControl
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
            this.ProgressPanel = new System.Windows.Forms.TableLayoutPanel();
            this.SuspendLayout();
            // 
            // ProgressPanel
            // 
            this.ProgressPanel.AutoScroll = true;
            this.ProgressPanel.AutoSize = true;
            this.ProgressPanel.ColumnCount = 1;
            this.ProgressPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ProgressPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ProgressPanel.Location = new System.Drawing.Point(0, 0);
            this.ProgressPanel.Name = "ProgressPanel";
            this.ProgressPanel.Padding = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.ProgressPanel.RowCount = 1;
            this.ProgressPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.ProgressPanel.Size = new System.Drawing.Size(760, 151);
            this.ProgressPanel.TabIndex = 1;
            // 
            // ProcessControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.ProgressPanel);
            this.Name = "ProcessControl";
            this.Size = new System.Drawing.Size(760, 151);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TableLayoutPanel ProgressPanel;
    }
}
