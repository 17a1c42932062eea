/*
 * Runs a named process step with tracing and progress status. Execute awaits the subclass's
 * Process, traces any exception as an error and sets the tracker to Error. Then, in every case, it
 * traces the final statuses, closes the trace log and sets Finished unless Error was set.
 * ProcessBase supplies the per-step CsvTracing and a retry handler that alerts the user and then
 * either waits or gives up at a configured retry limit.
 */
using static CrmToOnline.Config;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CrmToOnline
{
    public abstract class CtoProcess<T> : ProcessBase
    {
        public abstract Task<T> Process();

        public async Task<T> Execute()
        {
            try
            {
                try
                {
                    return await Process();
                }
                catch (LowDiskSpaceException)
                {
                    // Low disk space passes through without tracing and without setting Error, so
                    // the finally block still marks the tracker Finished.
                    throw;
                }
                catch (Exception ex)
                {
                    Tracing.Trace(ex.Message, 1, TracingCategory.Error, Name, ex);
                    EntityProgressTracker.Status = ProcessStatus.Error;
                    // The generic variant rethrows after recording the error, so the caller also
                    // sees the failure.
                    throw;

                }

            }
            finally
            {
                // EntityProgressTracker must be set before Execute, because this block reads it on
                // every path.
                Tracing.Trace("EntityProgressTracker.Status", 1, TracingCategory.Values, Name, EntityProgressTracker.Status);
                Tracing.Trace("EntityProgressTrackerControl.Status", 1, TracingCategory.Values, Name, EntityProgressTracker.Control.Status);
                await Tracing.CloseLog();
                // An Error status is kept, and any other status becomes Finished.
                if (EntityProgressTracker.Status != ProcessStatus.Error)
                {
                    EntityProgressTracker.Status = ProcessStatus.Finished;
                }
            }
        }

        protected CtoProcess(CtoStage stage, string type, string name = null) : base(stage, type, name)
        {
        }
    }

    public abstract class CtoProcess : ProcessBase
    {
        public abstract Task Process();

        public async Task Execute()
        {
            try
            {
                try
                {
                    await Process();
                }
                catch (LowDiskSpaceException)
                {

                    throw;
                }
                catch (Exception ex)
                {
                    Tracing.Trace(ex.Message, 1, TracingCategory.Error, Name, ex);
                    // Unlike the generic variant, the exception is swallowed here, so callers
                    // learn of the failure only through the Error status.
                    EntityProgressTracker.Status = ProcessStatus.Error;
                }
            }
            finally
            {
                Tracing.Trace("EntityProgressTracker.Status", 1, TracingCategory.Values, Name, EntityProgressTracker.Status);
                Tracing.Trace("EntityProgressTrackerControl.Status", 1, TracingCategory.Values, Name, EntityProgressTracker.Control.Status);
                await Tracing.CloseLog();
                if (EntityProgressTracker.Status != ProcessStatus.Error)
                {
                    EntityProgressTracker.Status = ProcessStatus.Finished;
                }
            }
        }

        protected CtoProcess(CtoStage stage, string type, string name = null) : base(stage, type, name)
        {
        }
    }

    public abstract class ProcessBase
    {
        protected ProcessBase(CtoStage stage, string type, string name = null)
        {
            Name = name;
            Stage = stage;
            // The trace name joins type and name with " - " and trims dashes and spaces from both
            // ends. For example, type Import with name Account gives "Import - Account", and with
            // a null name gives "Import".
            Tracing = CsvTracing.Create(stage, $"{type}{" - "}{name}".Trim('-', ' '), true);
        }

        public virtual string Name { get; }

        protected const string TraceStart = "Start", TraceEnd = "End";

        protected CtoStage Stage;
        protected CsvTracing Tracing;

        public EntityProgressTracker EntityProgressTracker { get; set; }


        /// <summary>
        /// Answers a retry event: true after the wait means the request is tried again, and false
        /// stops execution.
        /// </summary>
        public async Task<bool> HandleRetryExecution(object sender, RetryExecutionEventArgs args)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name, null, "HandleRetryExecution");
            Tracing.Trace("args", 1, TracingCategory.Parameters, Name, args, "HandleRetryExecution");
            var message = new StringBuilder();
            if (args.Exception != null)
            {
                message.AppendLine("An Error occured while trying to send a request:");
                message.AppendLine(args.Exception.Message);
            }
            
            // For example, with ExceptionBreak 3, a RetryCount of 3 aborts with an alert and no
            // wait.
            if (args.RetryCount >= Configuration.ExceptionBreak)
            {
                message.Append($"The same Request failed {args.RetryCount} times, execution will be stopped");
                EntityProgressTracker.Alert(message.ToString());
                Tracing.Trace("End - Abort", 1, TracingCategory.Timing, Name, null, "HandleRetryExecution");
                return false;
            }
            message.Append($"The application will wait for {Configuration.BreakTime} minutes and tries to send the request again");
             
            EntityProgressTracker.Alert(message.ToString());
            // BreakTime is in minutes, so a value of 2 becomes a 120000 ms delay before returning
            // true.
            await Task.Delay((int)TimeSpan.FromMinutes(Configuration.BreakTime).TotalMilliseconds);
            Tracing.Trace("End - Retry", 1, TracingCategory.Timing, Name, null, "HandleRetryExecution");
            return true;
        }
    }
}
