/*
 * Stacks tracker controls top-down in a one-column panel and lets the caller clear them or refresh
 * every entity tracker's display.
 */
using System.Windows.Forms;
using CrmToOnline.UserControls;

namespace CrmToOnline
{
    public sealed partial class ProcessControl : UserControl
    {
        public ProcessControl()
        {
            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        public void AddTrackerControl(TrackerControl control)
        {
            control.Dock = DockStyle.Top;
            ProgressPanel.Controls.Add(control);
        }

        public void AddEntityTrackerControl(EntityTrackerControl control)
        {
            control.Dock = DockStyle.Top;
            ProgressPanel.Controls.Add(control);
        }

        public void ClearProcessControl()
        {
            // The children are copied to an array first, because disposing a child removes it from
            // the panel's collection, which would change the collection while it is being
            // enumerated.
            Control[] controls = new Control[ProgressPanel.Controls.Count];
            ProgressPanel.Controls.CopyTo(controls, 0);
            foreach (EntityTrackerControl ptc in controls)
            {
                ptc.Dispose();
            }
            ProgressPanel.Controls.Clear();
        }

        public void UpdateDisplayStateInProcessControl()
        {
            foreach (EntityTrackerControl ptc in ProgressPanel.Controls)
            {
                ptc.UpdateDisplayState();
            }
        }
    }
}
