/*
 * Shows one entity's migration progress as a collapsible row: a header with the name, status,
 * alert and toggle icons sits above a two-column table of ProgressTracker controls. The
 * constructor places the trackers and fixes the expanded height. Status and AddAlert update the
 * icons and then call UpdateDisplayState, which applies the DisplayOnlyErrors and
 * HideSuccessfulTasks options by showing, hiding or expanding the row. SetDisplayState flips the
 * row between expanded and collapsed, driven either by the toggle icon or by UpdateDisplayState.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static CrmToOnline.Config;
using CrmToOnline.Properties;

namespace CrmToOnline.UserControls
{
	public class EntityTrackerControl : UserControl
	{
		#region Constructors

		/// <summary>
		/// Source and target share the first row side by side, and if only one is given it spans
		/// both columns. Each non-null main tracker then takes a full-width row of its own.
		/// </summary>
		public EntityTrackerControl(string name, ProgressTracker sourceTracker, ProgressTracker targetTracker,
			params ProgressTracker[] mainTrackers)
		{
			InitializeComponent();
			EntityNameLabel.Text = name;
			if (sourceTracker != null)
			{
				var control = sourceTracker.Control;
				control.Dock = DockStyle.Top;
				TrackerTableLayoutPanel.Controls.Add(control);
			}
			if (targetTracker != null)
			{
				var control = targetTracker.Control;
				control.Dock = DockStyle.Top;
				if (sourceTracker != null)
				{
					TrackerTableLayoutPanel.Controls.Add(control, 1, 0);
				}
				else
				{
					TrackerTableLayoutPanel.Controls.Add(control);
					TrackerTableLayoutPanel.SetColumnSpan(control, 2);
				}
			}
			else if (sourceTracker != null)
			{
				TrackerTableLayoutPanel.SetColumnSpan(sourceTracker.Control, 2);
			}
            
			foreach (var mainTracker in mainTrackers)
			{
				if (mainTracker == null)
				{
					continue;
				}
				var control = mainTracker.Control;
				control.Dock = DockStyle.Top;
				TrackerTableLayoutPanel.Controls.Add(control);
				TrackerTableLayoutPanel.SetColumnSpan(control, 2);
			}

			// Height is 30 plus 18 per mainTrackers entry, plus 18 for the source/target row; for
			// example, a source and two main trackers give 30 + 36 + 18 = 84.
			_expandedHeight = 30 + mainTrackers.Length * 18;
			if (sourceTracker != null || targetTracker != null)
				_expandedHeight += 18;
            
			Size = new Size(Size.Width, _expandedHeight);
			// Places the table just under the 25-pixel header, which is also the height of the
			// collapsed row.
			TrackerTableLayoutPanel.Location = new Point(2, 25);
		}

		#endregion

		#region Fields

		/// <summary>
		/// Serializes runs of UpdateDisplayState.
		/// </summary>
		private readonly object _displayLock = new object();
		private readonly int _expandedHeight;
		private int _alertCount;
		private StringBuilder _alertLog;
		private DisplayState _displayState = DisplayState.Expanded;
		private ProcessStatus _processStatus = ProcessStatus.Waiting;
		/// <summary>
		/// Only the first 50 alert messages are kept in _alertLog; later ones are only counted.
		/// </summary>
		private const int ErrorLogTruncateCount = 50;

		#endregion

		#region Properties
		/// <summary>
		/// Setting a status updates the icon, enabled state and tooltip, with Waiting disabling the
		/// row, then reapplies the display filters, which may hide the row again.
		/// </summary>
		public ProcessStatus Status
		{
			get => _processStatus;
			set
			{
				_processStatus = value;
				switch (_processStatus)
				{
					case ProcessStatus.Waiting:
						StatusPictureBox.Image = null;
						Enabled = false;
						Visible = true;
						StatusToolTip.RemoveAll();
						break;

					case ProcessStatus.Running:
						StatusPictureBox.Image = Resources.WaitStatic;
						Enabled = true;
						Visible = true;
						StatusToolTip.RemoveAll();
						break;

					case ProcessStatus.Finished:
						StatusPictureBox.Image = Resources.Ok;
						Enabled = true;
						Visible = true;
						StatusToolTip.RemoveAll();
						break;

					case ProcessStatus.Error:
						StatusPictureBox.Image = Resources.Error;
						Enabled = true;
						Visible = true;
						StatusToolTip.SetToolTip(StatusPictureBox, "Check logs for more information.");
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(value), value,
							"Unknown ProcessStatus on Set Status of EntityTrackerControl.");
				}

				UpdateDisplayState();
			}
		}
		public bool Alert => _alertCount > 0;
		#endregion

		#region Methods
		/// <summary>
		/// The first alert shows the alert icon and creates the log. With the limit of 50, calls 1
		/// to 50 append their message, call 51 appends the truncation notice, and later calls only
		/// raise the count shown in the tooltip.
		/// </summary>
		public void AddAlert(string message)
		{
			if (_alertLog == null)
			{
				AlertPictureBox.Visible = true;
				_alertLog = new StringBuilder();
				UpdateDisplayState();
			}

			if (_alertCount < ErrorLogTruncateCount)
			{
                _alertLog.AppendLine(message);
			}
			else if(_alertCount == ErrorLogTruncateCount)
			{
                _alertLog.AppendLine($"Display Truncated: More than {ErrorLogTruncateCount} Errors. Complete Log can be found in Errors.csv");
			}

            _alertCount++;
			ErrorToolTip.SetToolTip(AlertPictureBox, _alertCount.ToString());
		}

		/// <summary>
		/// Opens a window with the collected alert text, and does nothing before the first alert.
		/// </summary>
		private void AlertPicktureBoxClick(object sender, EventArgs e)
		{
			if (_alertLog == null)
			{
				return;
			}
			new ViewAlertForm(EntityNameLabel.Text + " - Alert", _alertLog.ToString()).Show();
		}

		private void EntityProgressTrackerLoad(object sender, EventArgs e)
		{
			AlertPictureBox.Visible = false;
			AlertPictureBox.Image = Resources.Alert;
			TogglePictureBox.Image = Resources.ExpandClose;
			StatusPictureBox.Image = null;
		}

		/// <summary>
		/// SetDisplayState takes the current state and switches to the other one, so passing
		/// _displayState toggles the row.
		/// </summary>
		private void TogglePictureBoxClick(object sender, EventArgs e)
		{
			SetDisplayState(_displayState);
		}

		/// <summary>
		/// Branches are tried in order, so a row with an alert stays visible before any hiding rule
		/// applies. If HideSuccessfulTasks is on and the status is not Finished, no branch matches
		/// and Visible stays as it was.
		/// </summary>
		public void UpdateDisplayState()
		{
			lock (_displayLock)
			{
				//Default/Normal - Show
                if (!(Configuration.DisplayOnlyErrors || Configuration.HideSuccessfulTasks))
                {
                    Visible = true;
                }

				// Errors On - With Error - Show and Expand
				else if (Configuration.DisplayOnlyErrors && Alert)
				{
					Visible = true;
					// Passing Collapsed expands the row so its alerts can be seen.
					if (_displayState == DisplayState.Collapsed) SetDisplayState(_displayState);
				}

				//Errors On - No Error |OR| Hide Successes - No Error - Hide
				else if ((Configuration.DisplayOnlyErrors && !Alert) || (Configuration.HideSuccessfulTasks && Status == ProcessStatus.Finished && !Alert ))
				{
					Visible = false;
				}

				// Hide Successful Entities - Success with Alert - Show Expanded
				else if (Configuration.HideSuccessfulTasks && Status == ProcessStatus.Finished && Alert)
				{
					Visible = true;
					if (_displayState == DisplayState.Collapsed) SetDisplayState(_displayState);
				}
			}
		}

		protected override void DestroyHandle()
		{
            lock (this)
            {
				base.DestroyHandle();
            }
		}

		/// <summary>
		/// The argument is the current state: Expanded collapses the row to the 25-pixel header and
		/// hides the tracker table, while Collapsed shows the table again at the height computed in
		/// the constructor.
		/// </summary>
		private void SetDisplayState(DisplayState displayState)
		{
			switch (displayState)
			{
				case DisplayState.Expanded:
					TrackerTableLayoutPanel.Visible = false;
					_displayState = DisplayState.Collapsed;
					TogglePictureBox.Image = Resources.ExpandOpen;
					Size = new Size(Size.Width, 25);
					break;

				case DisplayState.Collapsed:
					TrackerTableLayoutPanel.Visible = true;
					_displayState = DisplayState.Expanded;
					TogglePictureBox.Image = Resources.ExpandClose;
					Size = new Size(Size.Width, _expandedHeight);
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		#endregion

		private enum DisplayState
		{
			Expanded,
			Collapsed
		};

        #region Designer Components

        private System.ComponentModel.IContainer components = null;
		private GroupBox BorderGroupBox;
		private PictureBox AlertPictureBox;
		private Label EntityNameLabel;
		private TableLayoutPanel TrackerTableLayoutPanel;
		private PictureBox StatusPictureBox;
		private PictureBox TogglePictureBox;
		private Panel TrackerPanel;
		private ToolTip ErrorToolTip;
		private ToolTip StatusToolTip;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// The tracker table has two equal-percent columns and 18-pixel rows, which matches the 18
		/// per row used for _expandedHeight; the three header icons are anchored top-right.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			BorderGroupBox = new GroupBox();
			EntityNameLabel = new Label();
			AlertPictureBox = new PictureBox();
			TrackerTableLayoutPanel = new TableLayoutPanel();
			StatusPictureBox = new PictureBox();
			TogglePictureBox = new PictureBox();
			TrackerPanel = new Panel();
			ErrorToolTip = new ToolTip(components);
			StatusToolTip = new ToolTip(components);
			BorderGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)AlertPictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)StatusPictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)TogglePictureBox).BeginInit();
			SuspendLayout();
			// 
			// BorderGroupBox
			// 
			BorderGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			BorderGroupBox.Controls.Add(EntityNameLabel);
			BorderGroupBox.Controls.Add(AlertPictureBox);
			BorderGroupBox.Controls.Add(TrackerTableLayoutPanel);
			BorderGroupBox.Controls.Add(StatusPictureBox);
			BorderGroupBox.Controls.Add(TogglePictureBox);
			BorderGroupBox.Controls.Add(TrackerPanel);
			BorderGroupBox.Location = new Point(0, -3);
			BorderGroupBox.Margin = new Padding(3, 0, 3, 0);
			BorderGroupBox.Name = "BorderGroupBox";
			BorderGroupBox.Size = new Size(1100, 46);
			BorderGroupBox.TabIndex = 0;
			BorderGroupBox.TabStop = false;
			// 
			// EntityNameLabel
			// 
			EntityNameLabel.AutoSize = true;
			EntityNameLabel.Font = new Font("Microsoft Sans Serif", 13F, FontStyle.Bold, GraphicsUnit.Pixel, 0);
			EntityNameLabel.Location = new Point(2, 8);
			EntityNameLabel.Name = "EntityNameLabel";
			EntityNameLabel.Size = new Size(87, 16);
			EntityNameLabel.TabIndex = 1;
			EntityNameLabel.Text = "EntityName";
			// 
			// AlertPictureBox
			// 
			AlertPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			AlertPictureBox.Location = new Point(1045, 9);
			AlertPictureBox.Name = "AlertPictureBox";
			AlertPictureBox.Size = new Size(16, 16);
			AlertPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			AlertPictureBox.TabIndex = 14;
			AlertPictureBox.TabStop = false;
			AlertPictureBox.Click += AlertPicktureBoxClick;
			// 
			// TrackerTableLayoutPanel
			// 
			TrackerTableLayoutPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			TrackerTableLayoutPanel.AutoSize = true;
			TrackerTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			TrackerTableLayoutPanel.ColumnCount = 2;
			TrackerTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			TrackerTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
			TrackerTableLayoutPanel.Location = new Point(2, 25);
			TrackerTableLayoutPanel.Name = "TrackerTableLayoutPanel";
			TrackerTableLayoutPanel.RowCount = 1;
			TrackerTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
			TrackerTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
			TrackerTableLayoutPanel.Size = new Size(1096, 18);
			TrackerTableLayoutPanel.TabIndex = 12;
			// 
			// StatusPictureBox
			// 
			StatusPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			StatusPictureBox.Location = new Point(1063, 9);
			StatusPictureBox.Name = "StatusPictureBox";
			StatusPictureBox.Size = new Size(16, 16);
			StatusPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			StatusPictureBox.TabIndex = 11;
			StatusPictureBox.TabStop = false;
			// 
			// TogglePictureBox
			// 
			TogglePictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			TogglePictureBox.InitialImage = Resources.ExpandClose;
			TogglePictureBox.Location = new Point(1081, 9);
			TogglePictureBox.Name = "TogglePictureBox";
			TogglePictureBox.Size = new Size(16, 16);
			TogglePictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			TogglePictureBox.TabIndex = 10;
			TogglePictureBox.TabStop = false;
			TogglePictureBox.Click += TogglePictureBoxClick;
			// 
			// TrackerPanel
			// 
			TrackerPanel.AutoSize = true;
			TrackerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			TrackerPanel.Dock = DockStyle.Bottom;
			TrackerPanel.Location = new Point(3, 43);
			TrackerPanel.Name = "TrackerPanel";
			TrackerPanel.Size = new Size(1094, 0);
			TrackerPanel.TabIndex = 9;
			// 
			// EntityTrackerControl
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(BorderGroupBox);
			Margin = new Padding(3, 0, 3, 0);
			Name = "EntityTrackerControl";
			Size = new Size(1100, 43);
			Load += EntityProgressTrackerLoad;
			BorderGroupBox.ResumeLayout(false);
			BorderGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)AlertPictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)StatusPictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)TogglePictureBox).EndInit();
			ResumeLayout(false);

		}
        #endregion
    }
}
