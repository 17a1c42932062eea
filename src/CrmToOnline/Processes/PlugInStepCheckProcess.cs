/*
 * Checks the target system for enabled, visible plug-in steps that could interfere, and returns
 * StoppingPoint.OnErrors if any are found. One query fetches every such step together with its
 * filter's entity and its message name. Each step then passes a filter: steps on entities absent
 * from EntityInformationCollection or marked excluded are skipped, and so are steps named as the
 * tool's own CTO plug-in. Each remaining step raises an alert on the entity tracker and adds an
 * entry to ErrorLog. The method needs the constructor to have set up EntityProgressTracker before
 * Process is called.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.ServerCalls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// A Process to check if any CTO related Plug-In Steps are active in target.
    /// </summary>
    public sealed class PlugInStepCheckProcess : CtoProcess<StoppingPoint>
    {
        private readonly TargetCrmConnection _targetConnection;
        /// <summary>
        /// The inner step tracker counts the individual steps checked, while the
        /// EntityProgressTracker built from it carries the alerts.
        /// </summary>
        private readonly ProgressTracker _plugInStepCheckTracker = new ProgressTracker("Check Target PlugIn Steps");

        /// <summary>
        /// Name of process
        /// </summary>
        // ReSharper disable once UnassignedGetOnlyAutoProperty
        public override string Name { get; } = "PlugInStepCheck";

        /// <summary>
        /// Creates a new PlugInStepCheckProcess
        /// </summary>
        /// <param name="targetConnection">Connection to Target CRM</param>
        public PlugInStepCheckProcess(TargetCrmConnection targetConnection) : base("PlugInStepCheck")
        {
            _targetConnection = targetConnection;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("PlugIn Steps", progressTracker: _plugInStepCheckTracker);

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

            _plugInStepCheckTracker.Status = ProcessStatus.Running;

            // The query selects steps with ishidden false and statecode 0. Both joins are inner
            // joins, so a step without a message filter or a message is not returned at all.
            var activeStepQuery = new QueryExpression("sdkmessageprocessingstep")
            {
                ColumnSet =
                    new ColumnSet("name"),
                Criteria =
                    new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression("ishidden",ConditionOperator.Equal,false),
                            new ConditionExpression("statecode",ConditionOperator.Equal,0)
                        }
                    },
                LinkEntities =
                {
                    new LinkEntity("sdkmessageprocessingstep", "sdkmessagefilter", "sdkmessagefilterid", "sdkmessagefilterid", JoinOperator.Inner)
                    {
                        // This alias must match the "Entity." prefix read from each result row
                        // below; renaming one without the other makes that lookup return nothing.
                        EntityAlias = "Entity",
                        Columns = new ColumnSet("primaryobjecttypecode")
                    },
                    new LinkEntity("sdkmessageprocessingstep", "sdkmessage", "sdkmessageid", "sdkmessageid", JoinOperator.Inner)
                    {
                        EntityAlias = "Message",
                        Columns = new ColumnSet("name")
                    }
                }

            };

            var activeSteps = await _targetConnection.ExecuteRetrieveMultiple(activeStepQuery);

            Tracing.Trace("activeSteps", 1, TracingCategory.Values, Name, activeSteps);

            // The total counts every retrieved step, including those skipped later. Progress still
            // reaches the total because IncrementCurrent runs before the skip checks.
            _plugInStepCheckTracker.Total = activeSteps.Entities.Count;

            // The result starts as Always and only ever moves to OnErrors. If there are no rows,
            // or every row is skipped, the method returns Always.
            StoppingPoint checkResult = StoppingPoint.Always;

            foreach (var activeStep in activeSteps.Entities)
            {
                Tracing.Trace("activeStep", 3, TracingCategory.Values, Name, activeStep);

                _plugInStepCheckTracker.IncrementCurrent(1);

                // The join gives the primaryobjecttypecode as an AliasedValue, so the entity
                // logical name sits inside its Value, not directly on the attribute.
                var entityName = (string)activeStep.GetAttributeValue<AliasedValue>("Entity.primaryobjecttypecode").Value;

                Tracing.Trace("entityName", 3, TracingCategory.Values, Name, entityName);

                // Only entities that this run knows about and does not exclude matter; active
                // steps on any other entity are ignored.
                if (!EntityInformationCollection.Information.Contains(entityName) || EntityInformationCollection.Information[entityName].IsExcluded)
                {
                    Tracing.Trace("unrelated or excluded entity -> skip", 1, TracingCategory.Timing, Name);

                    continue;
                }

                string stepName = activeStep.Contains("name")
                    ? (string)activeStep["name"]
                    : "n/a";

                Tracing.Trace("entityName", 3, TracingCategory.Values, Name, entityName);

                // Steps whose names start with either prefix are treated as the CTO plug-in itself
                // and are never reported.
                if (stepName.StartsWith("Torvarix.Crm.CrmToOnline") || stepName.StartsWith("Torvarix.CrmToOnline."))
                {
                    Tracing.Trace("CTO Plug-In -> skip", 1, TracingCategory.Timing, Name);
                    continue;
                }

                string messageName = "n/a";

                // The message name is optional in the output and falls back to "n/a" when the
                // aliased column is missing.
                if (activeStep.Contains("Message.name"))
                {
                    messageName = (string)activeStep.GetAttributeValue<AliasedValue>("Message.name").Value;
                }

                Tracing.Trace("messageName", 3, TracingCategory.Values, Name, messageName);

                string errorMessage = "Plug-In Step " + stepName + " for Message " + messageName + " on entity " + entityName + " is active.";

                Tracing.Trace(errorMessage, 3, TracingCategory.Values, Name);

                EntityProgressTracker.Alert(errorMessage);

                ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "Plug-In Step Check" });

                // Any single reported step is enough to make the whole check return OnErrors.
                checkResult = StoppingPoint.OnErrors;
            }

            Tracing.Trace("checkResult", 3, TracingCategory.Values, Name, checkResult);

            _plugInStepCheckTracker.Status = ProcessStatus.Finished;

            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);

            return checkResult;
        }
    }
}
