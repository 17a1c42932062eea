/*
 * Wraps an EntityTrackerControl so worker code can set its status and add alerts. The constructor
 * creates the control on the form's thread through FormContext.Invoke, so FormContext must be set
 * first. Later changes are posted to the control asynchronously.
 */
using System;
using CrmToOnline.UserControls;

namespace CrmToOnline
{
    public class EntityProgressTracker
    {
        public static MainForm FormContext;
        private ProcessStatus _status = ProcessStatus.Waiting;

        public EntityTrackerControl Control { get; set; }

        public ProcessStatus Status
        {
            get => _status;
            set
            {
                ClassExtensions.BeginInvoke(Control, new Action(() =>
                {
                    Control.Status = value;
                }));
                // The field changes at once, so the getter returns the new status before the
                // control shows it.
                _status = value;
            }
        }

        public EntityProgressTracker(string name, ProgressTracker sourceTracker = null, ProgressTracker targetTracker = null,
            params ProgressTracker[] trackers)
        {
            Control = FormContext.Invoke(new CreateTrackerDelegate(() =>
                FormContext.CreateEntityTrackerControl(name, sourceTracker, targetTracker,
                    trackers))) as EntityTrackerControl;
        }

        private delegate EntityTrackerControl CreateTrackerDelegate();

        public void Alert(string message)
        {
            Control.BeginInvoke(new InvokeDelegate(() => { Control.AddAlert(message); }));
        }
    }
}
