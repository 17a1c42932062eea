/*
 * Runs the licence validation against the target connection during the pre-check stage and reports
 * the result. Every message returned is shown as an alert, logged as an error and traced, and a
 * demo licence adds one more alert. The single tracker is advanced once, after validation
 * completes.
 */
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.UserControls;

namespace CrmToOnline.Processes
{
    public sealed class LicenceCheck : CtoProcess
    {
        private readonly TargetCrmConnection _targetConnection;
        private readonly ProgressTracker _tracker = new ProgressTracker("Target - Checking Licence", 1);

        public LicenceCheck(TargetCrmConnection targetConnection) : base(CtoStage.PreCheck, nameof(LicenceCheck))
        {
            _targetConnection = targetConnection;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker = new EntityProgressTracker("Licence check", trackers: _tracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker.Status = ProcessStatus.Running;
            _tracker.Status = ProcessStatus.Running;

            // Each returned string is treated as a problem, so an empty result produces no alerts
            // or errors.
            var licenceStatus = await LicenceManager.Licence.ValidateLicenceKey(_targetConnection);
            _tracker.IncrementCurrent();

            foreach (var message in licenceStatus)
            {
                EntityProgressTracker.Alert(message);
                ErrorLog.AddError(new InformationEntities.CtoError(message) { RequestName = "Licence Check" });
                Tracing.Trace("End - " + message, 1, TracingCategory.Timing, Name);
            }

            // This check is independent of the messages above, so a demo licence raises its alert
            // even when validation returned nothing.
            if (LicenceManager.Licence.Type == LizenzTyp.Demo)
            {
                Tracing.Trace("Demo mode active", 1, TracingCategory.Timing, Name);
                EntityProgressTracker.Alert("Demo Modus aktiv.");
            }

            _tracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
        }
    }
}
