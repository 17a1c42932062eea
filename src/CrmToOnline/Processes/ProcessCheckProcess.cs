/*
 * Checks the target system for active workflows, the kind returned by
 * QueryType.GetWorkflowsToDisable, and returns StoppingPoint.OnErrors if any of them act on an
 * included entity. Each workflow is filtered by its primaryentity against
 * EntityInformationCollection, and excluded or unknown entities are skipped. For each remaining
 * workflow, the label of its category option is fetched from the target to build the message. That
 * message is then sent to the entity tracker as an alert and added to ErrorLog.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.ServerCalls;
using Microsoft.Xrm.Sdk;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// A Process to check if any CTO related Process are active in target.
    /// </summary>
    public sealed class ProcessCheckProcess : CtoProcess<StoppingPoint>
    {
        private readonly TargetCrmConnection _targetConnection;
        private readonly ProgressTracker _processCheckTracker = new ProgressTracker("Check Target Processes");

        /// <summary>
        /// Name of process
        /// </summary>
        // ReSharper disable once UnassignedGetOnlyAutoProperty
        public override string Name { get; } = "ProcessCheck";

        /// <summary>
        /// Creates a new ProcessCheckProcess
        /// </summary>
        /// <param name="targetConnection">Connection to Target CRM</param>
        public ProcessCheckProcess(TargetCrmConnection targetConnection) : base("ProcessCheck")
        {
            _targetConnection = targetConnection;
            // Tracing is set to a CsvTracing created for this process name, and this must happen
            // before the first Trace call just below.
            Tracing = CsvTracing.Create(Name);

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("Processes", progressTracker: _processCheckTracker);

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        /// <summary>
        /// Starts the Process in an asynchronous manner.
        /// </summary>
        /// <returns>Return value, a StoppingPoint, signals if StopOnError-Events occured</returns>
        public override async Task<StoppingPoint> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker.Status = ProcessStatus.Running;

            _processCheckTracker.Status = ProcessStatus.Running;

            var activeWorkflows = await _targetConnection.RetrieveRecords(QueryType.GetWorkflowsToDisable);

            Tracing.Trace("activeWorkflows", 1, TracingCategory.Values, Name, activeWorkflows);

            // Total includes workflows skipped later. IncrementCurrent runs first in every pass,
            // so the count still reaches the total.
            _processCheckTracker.Total = activeWorkflows.Count;

            // The result stays Always unless at least one workflow is reported, so an empty result
            // set yields Always.
            StoppingPoint checkResult = StoppingPoint.Always;

            foreach (var activeProcess in activeWorkflows)
            {
                _processCheckTracker.IncrementCurrent(1);

                var entityName = activeProcess.GetAttributeValue<string>("primaryentity");

                Tracing.Trace("entityName", 1, TracingCategory.Values, Name, entityName);

                if (!EntityInformationCollection.Information.Contains(entityName) || EntityInformationCollection.Information[entityName].IsExcluded)
                {
                    Tracing.Trace("unrelated or excluded entity", 1, TracingCategory.Controllflow, Name);

                    continue;
                }

                string processName = activeProcess.Contains("name") ? (string) activeProcess["name"] : "n/a";

                Tracing.Trace("processName", 1, TracingCategory.Values, Name, processName);

                // This makes one extra call to the target for each reported workflow to turn the
                // category number into its display label. It assumes every workflow returned
                // carries a category value.
                string categorieName =
                    await _targetConnection.GetOptionSetValueLabel("workflow", "category", activeProcess.GetAttributeValue<OptionSetValue>("category").Value);

                Tracing.Trace("categorieName", 1, TracingCategory.Values, Name, categorieName);

                string errorMessage = categorieName + " " + processName + " for entity " + entityName + " is active.";

                Tracing.Trace(errorMessage, 1, TracingCategory.Values, Name);

                EntityProgressTracker.Alert(errorMessage);

                ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Process Check" });

                // One reported workflow is enough to set OnErrors, and nothing resets the result
                // afterwards.
                checkResult = StoppingPoint.OnErrors;
            }

            Tracing.Trace("checkResult", 1, TracingCategory.Values, Name, checkResult);

            _processCheckTracker.Status = ProcessStatus.Finished;

            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);

            return checkResult;
        }
    }
}
