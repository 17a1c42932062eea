/*
 * Shows the outcome of a migration in a panel. SetResult sets the headline from the success flag,
 * lists the process faults in one box and fills a second box from the error log. ClearErrors
 * empties both boxes.
 */
using System;
using System.Drawing;
using System.Linq;
using static CrmToOnline.Config;
using CrmToOnline.IO;

namespace CrmToOnline.UserControls
{
	using System.Windows.Forms;

	/// <summary>
	/// Shows resulting information for migration.
	/// </summary>
	public sealed class FinishControl : UserControl
	{

		#region Constructors

		public FinishControl()
		{
			Dock = DockStyle.Fill;
			InitializeComponent();
		}
		#endregion

		#region Methods
		public void SetResult(ProcessEndInformation result)
		{
			// Until this runs, the headline shows the "Processing..." text set in
			// InitializeComponent.
			CompletedLabel.Text = result.Success ? "Migration Completed" : "Migration Aborted";
			// Each fault goes on its own line. An empty sequence leaves the box blank.
			ExceptionsTextBox.Text = string.Join(Environment.NewLine, result.ProcessFaults);
			FaultsTextBox.Text = ErrorLog.GetErrors(null);
		}

		public void ClearErrors()
		{
			// The headline label is not reset here, so it keeps the last result text.
			ExceptionsTextBox.Text = null;
			FaultsTextBox.Text = null;
		}
		#endregion

		#region Designer Component

		private System.ComponentModel.IContainer components = null;
		private ProcessControl AdditionalProcessControl;
		private Label CompletedLabel;
		private TextBox ExceptionsTextBox;
		private Label ExceptionsLabel;
		private Label FaultsLabel;
		private TextBox FaultsTextBox;

		protected override void Dispose(bool disposing)
		{
			// Disposes the designer container only when disposing is true; otherwise only base
			// cleanup runs.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			CompletedLabel = new Label();
			ExceptionsTextBox = new TextBox();
			ExceptionsLabel = new Label();
			FaultsLabel = new Label();
			FaultsTextBox = new TextBox();
			AdditionalProcessControl = new ProcessControl();
			SuspendLayout();
			// 
			// CompletedLabel
			// 
			CompletedLabel.AutoSize = true;
			CompletedLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 45F, FontStyle.Bold, GraphicsUnit.Pixel, 0);
			CompletedLabel.Location = new System.Drawing.Point(26, 61);
			CompletedLabel.Name = "CompletedLabel";
			CompletedLabel.Size = new System.Drawing.Size(299, 52);
			CompletedLabel.TabIndex = 4;
			CompletedLabel.Text = "Processing...";
			// 
			// ExceptionsTextBox
			// 
			ExceptionsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ExceptionsTextBox.Location = new System.Drawing.Point(35, 139);
			ExceptionsTextBox.Multiline = true;
			ExceptionsTextBox.Name = "ExceptionsTextBox";
			ExceptionsTextBox.ReadOnly = true;
			ExceptionsTextBox.Size = new System.Drawing.Size(733, 100);
			ExceptionsTextBox.TabIndex = 6;
			// 
			// ExceptionsLabel
			// 
			ExceptionsLabel.AutoSize = true;
			ExceptionsLabel.Location = new System.Drawing.Point(32, 123);
			ExceptionsLabel.Name = "ExceptionsLabel";
			ExceptionsLabel.Size = new System.Drawing.Size(59, 13);
			ExceptionsLabel.TabIndex = 7;
			ExceptionsLabel.Text = "Exceptions";
			// 
			// FaultsLabel
			// 
			FaultsLabel.AutoSize = true;
			FaultsLabel.Location = new System.Drawing.Point(33, 242);
			FaultsLabel.Name = "FaultsLabel";
			FaultsLabel.Size = new System.Drawing.Size(35, 13);
			FaultsLabel.TabIndex = 8;
			FaultsLabel.Text = "Faults";
			// 
			// FaultsTextBox
			// 
			FaultsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			FaultsTextBox.Location = new System.Drawing.Point(35, 258);
			FaultsTextBox.Multiline = true;
			FaultsTextBox.Name = "FaultsTextBox";
			FaultsTextBox.ReadOnly = true;
			FaultsTextBox.ScrollBars = ScrollBars.Vertical;
			FaultsTextBox.Size = new System.Drawing.Size(733, 225);
			FaultsTextBox.TabIndex = 9;
			// 
			// AdditionalProcessControl
			// 
			AdditionalProcessControl.AutoScroll = true;
			AdditionalProcessControl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			AdditionalProcessControl.Dock = DockStyle.Bottom;
			AdditionalProcessControl.Location = new System.Drawing.Point(0, 279);
			AdditionalProcessControl.Name = "AdditionalProcessControl";
			AdditionalProcessControl.Size = new System.Drawing.Size(805, 235);
			AdditionalProcessControl.TabIndex = 3;
			// 
			// FinishControl
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Controls.Add(FaultsTextBox);
			Controls.Add(FaultsLabel);
			Controls.Add(ExceptionsLabel);
			Controls.Add(ExceptionsTextBox);
			Controls.Add(CompletedLabel);
			Controls.Add(AdditionalProcessControl);
			Name = "FinishControl";
			Size = new System.Drawing.Size(805, 514);
			ResumeLayout(false);
			PerformLayout();

		}
		#endregion
	}
}
