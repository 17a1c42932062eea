/*
 * Holds one process's counts and status for a TrackerControl and pushes each change to that
 * control. The constructor creates the control on the form's thread through FormContext.Invoke, so
 * FormContext must be set first. Setters and increments hand their UI updates to
 * ClassExtensions.BeginInvoke. Each counter has its own lock, so different counters can be bumped
 * from different threads without blocking each other.
 */
using System;
using CrmToOnline.UserControls;

namespace CrmToOnline
{
    public class ProgressTracker
    {
        public static MainForm FormContext;
        public readonly TrackerControl Control;
        private readonly object _currentLock = new object();
        private int _current = 0;
        private readonly object _sendBatchesLock = new object();
        private int _sendBatches;
        private readonly object _receivedBatchesLock = new object();
        private int _receivedBatches;
        private readonly object _requestedLock = new object();
        private int _total;
        /// <summary>
        /// Stays null until IncrementRequested receives a value, so the control gets no requested
        /// count before then.
        /// </summary>
        private int? _requested;
        private ProcessStatus _status = ProcessStatus.Waiting;

        public int Total
        {
            get => _total;
            set
            {
                ClassExtensions.BeginInvoke(Control, new Action(() => Control.SetTarget(value)));
                _total = value;
            }
        }

        public ProcessStatus Status
        {
            get => _status;
            set
            {
                // The control is touched only when the status actually changes; the field is
                // assigned either way.
                if (_status != value)
                {
                    switch (value)
                    {
                        // Waiting resets the shown progress to 0 and disables the control, Running
                        // enables it, and Finished passes -1 to SetProgress and enables it.
                        case ProcessStatus.Waiting:
                            ClassExtensions.BeginInvoke(Control, new Action(() =>
                            {
                                Control.SetProgress(0);
                                Control.Enabled = false;
                            }));
                            break;
                        case ProcessStatus.Running:
                            ClassExtensions.BeginInvoke(Control, new Action(() =>
                            {
                                Control.Enabled = true;
                            }));
                            break;
                        case ProcessStatus.Finished:
                            ClassExtensions.BeginInvoke(Control, new Action(() =>
                            {
                                Control.SetProgress(-1);
                                Control.Enabled = true;
                            }));
                            break;
                    }
                }

                _status = value;
            }
        }

        public string Name { get; }

        public ProgressTracker(string processName, int? total = null, DateTime? modifiedOn = null, int? current = null)
        {
            Name = processName;
            Control = FormContext.Invoke(new CreateTrackerDelegate(() =>
                    FormContext.CreateTrackerControl(processName, total, modifiedOn, current)))
                as TrackerControl;
        }

        private delegate TrackerControl CreateTrackerDelegate();

        public void IncrementCurrent(int value = 1)
        {
            // A zero increment changes nothing, so it returns before posting a UI update.
            if (value == 0) return;
            int newCurrent;
            // The new value is captured inside the lock, so the update sent to the control
            // reflects this increment even if another thread adds right after.
            lock (_currentLock)
            {
                _current += value;
                newCurrent = _current;
            }

            ClassExtensions.BeginInvoke(Control, new Action(() => Control.SetCurrent(newCurrent)));
        }

        public void IncrementSendBatches()
        {
            int newSendBatches;
            lock (_sendBatchesLock)
            {
                _sendBatches++;
                newSendBatches = _sendBatches;
            }

            ClassExtensions.BeginInvoke(Control, new Action(() => Control.SetSendBatches(newSendBatches)));
        }

        public void IncrementReceivedBatches()
        {
            int newReceivedBatches;
            lock (_receivedBatchesLock)
            {
                _receivedBatches++;
                newReceivedBatches = _receivedBatches;
            }

            ClassExtensions.BeginInvoke(Control, new Action(() => Control.SetReceivedBatches(newReceivedBatches)));
        }

        public void IncrementRequested(int? increment)
        {
            // A null increment leaves the count unchanged, including an unset one.
            if (!increment.HasValue) return;
            int newRequested;
            lock (_requestedLock)
            {
                // Adding to a null int? would give null, so the first increment starts the count:
                // null then 50 gives 50, then 30 gives 80.
                if (!_requested.HasValue)
                {
                    _requested = increment;
                }
                else
                {
                    _requested = _requested + increment.Value;
                }

                newRequested = _requested.Value;
            }

            ClassExtensions.BeginInvoke(Control, new Action(() => Control.SetRequested(newRequested)));
        }
    }
}
