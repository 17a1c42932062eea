/*
 * Checks that the target CRM has the components the migration depends on, and returns
 * StoppingPoint.Always when every check passes or StoppingPoint.Never when any fails. Process runs
 * three checks in a fixed order: the solution record and its version, the plug-in types through
 * PlugInStepManager, and the role whose id is Config.CrmToOnlineRoleGuid. Each failure raises an
 * alert on the progress tracker, adds a CtoError to the error log and writes a trace entry. Later
 * checks still run after an earlier one fails, so one pass reports every problem. The single
 * sub-tracker advances once per check.
 */
#region Imports

using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace CrmToOnline.Processes
{
    public sealed class ComponentCheck : CtoProcess<StoppingPoint>
    {
        #region fields

        private readonly TargetCrmConnection _targetConnection;
        private readonly PlugInStepManager _plugInStepManager;

        #endregion

        #region Properties

        /// <summary>
        /// The total of 3 matches the three IncrementCurrent calls in Process, one per check, so
        /// adding or removing a check means changing this count as well.
        /// </summary>
        private readonly ProgressTracker _componentCheckTracker = new ProgressTracker("Check CTO Components", 3);
        public sealed override string Name { get; } = "ComponentCheck";

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the process for the PreCheck stage and wraps the one sub-tracker in an
        /// EntityProgressTracker, through which Process reports its status and alerts.
        /// </summary>
        public ComponentCheck(TargetCrmConnection targetConnection, PlugInStepManager plugInStepManager) : base(CtoStage.PreCheck, "ComponentCheck", null)
        {
            _targetConnection = targetConnection;
            _plugInStepManager = plugInStepManager;
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("Components", null, null
                , new[] { _componentCheckTracker });

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        #endregion

        public override async Task<StoppingPoint> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker.Status = ProcessStatus.Running;
            _componentCheckTracker.Status = ProcessStatus.Running;
            // Starts at Always and can only be lowered to Never, because no branch sets it back,
            // so a single failed check decides the result.
            var result = StoppingPoint.Always;

            // Only the first returned solution record is examined; an empty result gives null and
            // takes the failure branch.
            var solution = (await _targetConnection.RetrieveRecords(QueryType.CtoSolution)).FirstOrDefault();
            if (solution is null)
            {
                EntityProgressTracker.Alert("CTO Solution not found in Target CRM.");
                ErrorLog.AddError(new CtoError("CTO Solution not found in Target CRM.")
                {
                    RequestName = "Component Check"
                });
                result = StoppingPoint.Never;
                Tracing.Trace("CTO Solution not found in Target CRM.", 1, TracingCategory.Error, Name);
            }
            else
            {
                // The version attribute must have at least two dotted parts; a null value, or a
                // single number such as "9", makes the Version constructor throw out of Process.
                var solutionVersion = new Version(solution.GetAttributeValue<string>("version"));
                if (solutionVersion < new Version(9, 5))
                {
                    EntityProgressTracker.Alert("CTO Solution version too old.");
                    ErrorLog.AddError(new CtoError("CTO Solution version too old.")
                    {
                        RequestName = "Component Check"
                    });
                    result = StoppingPoint.Never;
                    Tracing.Trace("CTO Solution version too old.", 1, TracingCategory.Error, Name);
                }
            }
            // Advances whether or not the solution check failed, so progress stays in step with
            // the tracker's total of 3.
            _componentCheckTracker.IncrementCurrent();
            
            var plugInTypesPresent = await _plugInStepManager.CheckPlugInTypes();
            if (!plugInTypesPresent)
            {
                EntityProgressTracker.Alert("Missing or outdated Plugin encountered.");
                ErrorLog.AddError(new CtoError("Missing or outdated Plugin encountered.")
                {
                    RequestName = "Component Check"
                });
                result = StoppingPoint.Never;
                Tracing.Trace("Missing or outdated Plugin encountered.", 1, TracingCategory.Error, Name);
            }
            _componentCheckTracker.IncrementCurrent();
            
            // Looks up the role entity by the configured id only; an empty result means that role
            // does not exist in the target.
            var roles = await _targetConnection.RetrieveRecords(
                    queryType: QueryType.All
                    , entityName: "role"
                    , recordIds: new[] { Config.CrmToOnlineRoleGuid });
            if (!roles.Any())
            {
                EntityProgressTracker.Alert("CTO Role missing.");
                ErrorLog.AddError(new CtoError("CTO Role missing.")
                {
                    RequestName = "Component Check"
                });
                result = StoppingPoint.Never;
                Tracing.Trace("CTO Role missing.", 1, TracingCategory.Error, Name);
            }
            _componentCheckTracker.IncrementCurrent();

            // Both trackers are marked finished even when a check failed; the failure shows only
            // through the alerts and the returned value.
            _componentCheckTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("result", 1, TracingCategory.Results, Name, result);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
            return result;
        }
    }
}
