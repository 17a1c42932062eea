/*
 * Shows the progress of one named process as a name label, a counter text and a thin progress bar.
 * SetCurrent and SetRequested go through a stopwatch throttle, so the counter and bar redraw at
 * most about once a second. SetTarget and the batch setters redraw right away. Each redraw is
 * queued through ClassExtensions.BeginInvoke, and the queued lambdas read the shared fields when
 * they run, not when they are queued. Whether a requested count is set decides which counter
 * format is used.
 */
#region Imports

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

#endregion

namespace CrmToOnline.UserControls
{
    public class TrackerControl : UserControl
    {
        /// <summary>
        /// Bar scale used instead of 100; the constructor overrides the designer's 1000 with this
        /// value.
        /// </summary>
        private const int TrackerProgressMaximum = 50;
        /// <summary>
        /// Minimum gap between throttled redraws; a call is let through only once strictly more
        /// than this has passed.
        /// </summary>
        private const int VergangeneMillisekundenZurAktualisierung = 1000;
        private const string ProgressCounter = "{0:N0} / {1}";
        private const string RequestedProgressCounter = "({2:N0}/{3:N0}/{4:N0})  {0:N0} / {1}";
        private const string Unknown = "???";
        /// <summary>
        /// Null means the total is unknown; it is then shown as Unknown and the bar stays empty.
        /// </summary>
        private int? _target;
        private int _current;
        /// <summary>
        /// Once non-null, the counter switches to RequestedProgressCounter, adding requested, sent
        /// and received counts.
        /// </summary>
        private int? _requested;
        private int _sendBatches;
        private int _receivedBatches;
        private readonly DateTime? _lastUpdate;
        private ProgressBar TrackerProgressBar;
        private Label NameLabel;
        private ToolTip TargetToolTip;
        private readonly Stopwatch _updateUiTimer = new Stopwatch();
        /// <summary>
        /// Guards the stopwatch check-and-restart so callers on several threads cannot both take or
        /// both miss the same redraw slot.
        /// </summary>
        private readonly object _timerLock = new object();
        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components = null;
        private Label CounterDescriptionLabel =
            new Label{Text = "", TextAlign = System.Drawing.ContentAlignment.MiddleRight, AutoSize = true};

        /// <summary>
        ///     Initializes a new instance of the <see cref="TrackerControl" /> class.
        /// </summary>
        /// <param name="processName">The labelname.</param>
        /// <param name="counterTarget">The CounterTarget.</param>
        public TrackerControl(string processName, int? counterTarget
            , DateTime? lastUpdate = null, int? requested = null)
        {
            InitializeComponent();

            NameLabel.Text = processName;
            _target = counterTarget;
            _lastUpdate = lastUpdate;

            _requested = requested;
            // Widens the counter label for the longer format while keeping its right edge at 1004
            // (671 + 333), the same as the designer's 790 + 214.
            if (requested != null)
            {
                CounterDescriptionLabel.Location = new System.Drawing.Point(671, 0);
                CounterDescriptionLabel.Size = new System.Drawing.Size(333, 13);
            }

            UpdateCounterLabel();

            // Set after InitializeComponent, which assigned 1000, so every bar value below is on a
            // 0–50 scale.
            TrackerProgressBar.Maximum = TrackerProgressMaximum;
        }

        
        public void SetTarget(int newTarget)
        {
            // Bypasses the throttle so a new total shows at once.
            _target = newTarget;

            UpdateCounterLabel();
            UpdateProgressBar();
        }

        public void SetCurrent(int newCurrent)
        {
            _current = newCurrent;

            IntervallAktualisierung();
        }
        public void SetRequested(int newRequested)
        {
            _requested = newRequested;

            IntervallAktualisierung();
        }
        public void SetSendBatches(int newSendBatches)
        {
            _sendBatches = newSendBatches;

            UpdateCounterLabel();
        }
        public void SetReceivedBatches(int newReceivedBatches)
        {
            _receivedBatches = newReceivedBatches;

            UpdateCounterLabel();
        }

        public void SetProgress(int percent)
        {
            UpdateCounterLabel();

            // -1 means finished and fills the bar; any other value is written as is against the
            // maximum of 50.
            if (percent == -1)
            {
                percent = TrackerProgressMaximum;
            }
            ClassExtensions.BeginInvoke(TrackerProgressBar, new Action(() => TrackerProgressBar.Value = percent));
        }
        public void SetLabel(string label)
        {
            NameLabel.Text = label;
        }

        /// <summary>
        /// Returns without redrawing on calls that fall inside the interval, so the stored value
        /// only shows at the next redraw from any setter.
        /// </summary>
        private void IntervallAktualisierung()
        {
            var ersteAktualisierung = false;

            lock (_timerLock)
            {
                // The very first call starts the stopwatch and redraws immediately.
                if (!_updateUiTimer.IsRunning)
                {
                    ersteAktualisierung = true;
                    _updateUiTimer.Start();
                }
                else if (_updateUiTimer.ElapsedMilliseconds > VergangeneMillisekundenZurAktualisierung)
                {
                    ersteAktualisierung = true;
                    // Restart rather than Start, so the next interval is measured from this
                    // redraw.
                    _updateUiTimer.Restart();
                }
            }

            if (!ersteAktualisierung) return;

            UpdateCounterLabel();
            UpdateProgressBar();
        }

        private void UpdateCounterLabel()
        {
            ClassExtensions.BeginInvoke(CounterDescriptionLabel, new Action(() =>
            {
                // Example in an en-US culture: current 1234, target 5000, requested 2000, sent 3,
                // received 2 gives "(2,000/3/2)  1,234 / 5,000". The target is preformatted with
                // N0 because {1} has no format of its own.
                if (_requested != null)
                    CounterDescriptionLabel.Text =
                        string.Format(RequestedProgressCounter
                            , _current
                            , _target?.ToString("N0") ?? Unknown
                            , _requested.Value, _sendBatches, _receivedBatches);
                else
                    CounterDescriptionLabel.Text =
                      string.Format(ProgressCounter
                          , _current
                          , (_target?.ToString("N0") ?? Unknown) 
                             + (_lastUpdate != null ? $"  ({_lastUpdate.Value.ToLocalTime():d} {_lastUpdate.Value.ToLocalTime():t})" : ""));
            }
            ));
        }

        private void UpdateProgressBar()
        {
            ClassExtensions.BeginInvoke(TrackerProgressBar, new Action(() =>
                                                      {
                                                          // Without a total no fraction can be computed, so
                                                          // the bar is emptied.
                                                          if (_target == null)
                                                          {
                                                              TrackerProgressBar.Value = 0;
                                                          }
                                                          else if (_target == 0 || _target <= _current)
                                                          {
                                                              TrackerProgressBar.Value = TrackerProgressMaximum;
                                                          }
                                                          else
                                                          {
                                                              // Example: current 30, target 120 gives 30 × 50 /
                                                              // 120 = 12.5, which Math.Round rounds to even, 12.
                                                              // The double cast keeps the product from integer
                                                              // truncation and overflow.
                                                              TrackerProgressBar.Value =
                                                                  (int)Math.Round((double)_current * TrackerProgressMaximum / _target.Value);
                                                          }
                                                      }));
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        ///     true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, which owns the tooltip, before the base control
            // releases its children.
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
            this.components = new System.ComponentModel.Container();
            this.TrackerProgressBar = new System.Windows.Forms.ProgressBar();
            this.NameLabel = new System.Windows.Forms.Label();
            this.CounterDescriptionLabel = new System.Windows.Forms.Label();
            this.TargetToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // TrackerProgressBar
            // 
            this.TrackerProgressBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.TrackerProgressBar.Location = new System.Drawing.Point(0, 13);
            this.TrackerProgressBar.Margin = new System.Windows.Forms.Padding(0);
            this.TrackerProgressBar.Maximum = 1000;
            this.TrackerProgressBar.Name = "TrackerProgressBar";
            this.TrackerProgressBar.Size = new System.Drawing.Size(1000, 5);
            this.TrackerProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.TrackerProgressBar.TabIndex = 4;
            // 
            // NameLabel
            // 
            this.NameLabel.AutoSize = true;
            this.NameLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.NameLabel.Location = new System.Drawing.Point(-3, 0);
            this.NameLabel.Margin = new System.Windows.Forms.Padding(0);
            this.NameLabel.Name = "NameLabel";
            this.NameLabel.Size = new System.Drawing.Size(41, 13);
            this.NameLabel.TabIndex = 1;
            this.NameLabel.Text = "Source";
            // 
            // CounterDescriptionLabel
            // 
            this.CounterDescriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CounterDescriptionLabel.BackColor = System.Drawing.Color.Transparent;
            this.CounterDescriptionLabel.Location = new System.Drawing.Point(790, 0);
            this.CounterDescriptionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.CounterDescriptionLabel.Name = "CounterDescriptionLabel";
            this.CounterDescriptionLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.CounterDescriptionLabel.Size = new System.Drawing.Size(214, 13);
            this.CounterDescriptionLabel.TabIndex = 2;
            this.CounterDescriptionLabel.Text = "(123.456.789)  123.456.789 / 123.456.789";
            this.CounterDescriptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // TrackerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.CounterDescriptionLabel);
            this.Controls.Add(this.NameLabel);
            this.Controls.Add(this.TrackerProgressBar);
            this.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.Name = "TrackerControl";
            this.Size = new System.Drawing.Size(1000, 18);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
