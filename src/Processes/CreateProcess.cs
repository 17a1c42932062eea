/*
 * Copies the records of one source entity into a target entity as one step of a migration run. The
 * constructor resolves display names, decides between a full and an incremental run, and wires
 * four progress trackers plus a batch handler whose completion events update progress, statistics,
 * error reporting and a running failure count. Process runs either the user-entity path or the
 * ordinary create path, and its finally block removes the plug-in steps recorded in _usedSteps
 * even when creation throws. Afterwards it compares the failure count with _maxErrors to decide
 * whether to abort, then flags and saves the counter data.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using static CrmToOnline.Statistics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using static CrmToOnline.InformationEntities.PlugInStep;

namespace CrmToOnline.Processes
{
    public partial class CreateProcess : CtoProcess
    {
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _createTracker;
        private readonly List<EntityReference> _inactiveCustomers = new List<EntityReference>();

        private readonly Dictionary<Guid, (DateTime Start, DateTime End)> _contractDates = new Dictionary<Guid, (DateTime Start, DateTime End)>();

        private Dictionary<EntityReference, int> _parentStatusLookup = new Dictionary<EntityReference, int>();

        private Dictionary<Guid, int> _productStatus = new Dictionary<Guid, int>();

        private readonly Counter _counter;

        private readonly string _sourceEntityName, _targetEntityName;

        private readonly bool? _isUserEntity;

        private readonly SourceCrmConnection _source;

        private readonly TargetCrmConnection _target;

        private readonly BatchHandler _batcher;

        private readonly PlugInStepManager _plugInSteps;
        /// <summary>
        /// Starts empty, so the cleanup in Process awaits nothing when no step has been recorded.
        /// </summary>
        private PlugInStep[] _usedSteps = Array.Empty<PlugInStep>();
        /// <summary>
        /// Raised by the last BatchCompleted handler, by one for each response that carries a
        /// Fault.
        /// </summary>
        private int _createErrorCount;
        /// <summary>
        /// Process aborts only when _createErrorCount is strictly greater than this value.
        /// </summary>
        private int _maxErrors;

        /// <summary>
        /// Returns the source entity name rather than the composite name passed to the base class.
        /// </summary>
        public override string Name => _sourceEntityName;
        /// <summary>
        /// Without an explicit name, "account" to "account" becomes "account", and "lead" to
        /// "contact" becomes "lead-contact".
        /// </summary>
        public CreateProcess(string sourceEntityName, string targetEntityName, SourceCrmConnection source, TargetCrmConnection target,
                             Counter counter, PlugInStepManager plugInSteps, bool? isUserEntity = null, string name = null, CtoStage stage = CtoStage.Create)
            : base(stage, "Create", name ?? (sourceEntityName != targetEntityName ? sourceEntityName + "-" + targetEntityName : sourceEntityName))
        {
            _source = source;
              _target = target;
            _counter = counter;
            _plugInSteps = plugInSteps;
            _sourceEntityName = sourceEntityName;
            _targetEntityName = targetEntityName;
            _isUserEntity = isUserEntity;

            // The same "source-target" key is used for traces and for every counter lookup.
            var correlationId = _sourceEntityName + "-" + _targetEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId, default, ".ctor");

            Tracing.Trace("sourceEntityName", 1, TracingCategory.Parameters, correlationId, sourceEntityName, ".ctor");
            Tracing.Trace("targetEntityName", 1, TracingCategory.Parameters, correlationId, targetEntityName, ".ctor");
            Tracing.Trace("isUserEntity", 1, TracingCategory.Parameters, correlationId, isUserEntity, ".ctor");

            var sourceDisplayName = _sourceEntityName;
            if (EntityInformationCollection.Source.Contains(_sourceEntityName))
            {
                // Falls back to the logical name when the metadata, its display name or its
                // localized label is null.
                sourceDisplayName = EntityInformationCollection.Source[_sourceEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _sourceEntityName;
            }

            string trackerName;
            if (_sourceEntityName == _targetEntityName)
            {
                trackerName = sourceDisplayName + " [" + _sourceEntityName + "]";
            }
            else
            {
                var targetDisplayName = _targetEntityName;
                if (EntityInformationCollection.Target.Contains(_targetEntityName))
                {
                    targetDisplayName = EntityInformationCollection.Target[_targetEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _targetEntityName;
                }
                trackerName = sourceDisplayName + " [" + _sourceEntityName + "] to " + targetDisplayName + " [" + _targetEntityName + "]";
            }

            // The source indexer is read here without a Contains check. "(global)" is added only
            // when the caller did not force user-entity handling but the source metadata marks the
            // entity as one.
            if (isUserEntity != true && EntityInformationCollection.Source[_sourceEntityName]?.IsUserEntity == true)
            {
                trackerName += " (global)";
            }
            Tracing.Trace("trackerName", 1, TracingCategory.Parameters, correlationId, trackerName, ".ctor");

            var lastUpdateOn = _counter.GetLastUpdate(_sourceEntityName + "-" + _targetEntityName);
            // A "*" entry forces a full reload of every target entity.
            if(Config.Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Config.Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_targetEntityName} -> resetting lastUpdate from {lastUpdateOn}.", 1, TracingCategory.Controllflow, correlationId, lastUpdateOn, ".ctor");
                // A null last-update value turns the run into a full run for the trackers below.
                lastUpdateOn = null;
            }
            Tracing.Trace("lastUpdateOn", 1, TracingCategory.Parameters, correlationId, lastUpdateOn, ".ctor");

            // On a full run the trackers get the stored record totals as expected counts. On an
            // incremental run they get no total, only the last-update value.
            _getSourceTracker = new ProgressTracker("Source - Retrieving Records", lastUpdateOn == null ? _counter.GetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Source) : default(int?), lastUpdateOn);
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records", lastUpdateOn == null ? _counter.GetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Target) : default(int?), lastUpdateOn);
            _compareTracker = new ProgressTracker("Comparing Records");
            // For systemuser the create tracker is labelled as doing nothing. It starts at zero
            // with no expected total.
            _createTracker = new ProgressTracker(_targetEntityName == "systemuser" ? "Target - Nothing" : "Target - Creating Records", null, null, 0);

            EntityProgressTracker = new EntityProgressTracker(trackerName, _getSourceTracker, _getTargetTracker, _compareTracker, _createTracker);

            var batchCompletedFactory = new BatchCompletedHandlerFactory(Tracing, correlationId);
            // The handler name repeats the naming rule used for the base name.
            _batcher = new BatchHandler(stage: Stage, handlerName: "Create " + (name ?? (sourceEntityName != targetEntityName ? sourceEntityName + "-" + targetEntityName : sourceEntityName)),
						  connection: _target,
                          retryHandler: HandleRetryExecution);
			// The handlers run in the order they are added: progress, statistics, error reporting,
			// then fault counting.
			_batcher.BatchCompleted += batchCompletedFactory.GetTrackerHandler(_createTracker, _targetEntityName, "Create");
            _batcher.BatchCompleted += batchCompletedFactory.GetStatisticsHandler(_targetEntityName, "Create");
            _batcher.BatchCompleted += batchCompletedFactory.GetErrorHandler(EntityProgressTracker, _targetEntityName, "RecordNotCreated");
            _batcher.BatchCompleted += (_, args) => _createErrorCount += args.Responses.Count(response => response.Fault != null);

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId, default, ".ctor");
        }

        public override async Task Process()
        {
            var correlationId = $"{_sourceEntityName}-{_targetEntityName}";
            Tracing.EntityName = _sourceEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            // A skipped entity returns before its status is set to Running and before statistics
            // start, so no counter data is saved.
            if (Config.Configuration.SkipEntities.Contains(_sourceEntityName))
            {
                Tracing.Trace("End - Entity skipped", 1, TracingCategory.Timing, correlationId);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;
            await Stats.Start(_targetEntityName, _target, "Create");

            try
            {
            // An explicit _isUserEntity value wins. When it is null, the source metadata decides,
            // and missing metadata counts as false, which leads to CreateEntity.
            if (_isUserEntity ?? EntityInformationCollection.Source[_sourceEntityName]?.IsUserEntity == true)
            {
                await CreateUserEntity();
            }
            else
            {
                await CreateEntity();
            }
            }
            finally
            {
                //remove unnecessary steps
                await Task.WhenAll(_usedSteps.Select(s => _plugInSteps.StepCleanUp(s.Id)));
            }
            Tracing.Trace("PlugIn Steps removed", 1, TracingCategory.Controllflow, correlationId);
            Tracing.Trace("_createErrorCount", 1, TracingCategory.Values, correlationId, _createErrorCount);
            Tracing.Trace("_maxErrors", 1, TracingCategory.Values, correlationId, _maxErrors);
            // For example, 3 faults with _maxErrors at 2 throws here, unless IgnoreCreateErrors is
            // set. The throw comes after the plug-in steps are cleaned up but before the counter
            // is flagged or saved.
            if (_createErrorCount > _maxErrors && Config.Configuration.IgnoreCreateErrors == false)
            {
                EntityProgressTracker.Alert("Errors occured during create aborting");

                throw new Exception("Create was aborted due to too many Errors");
            }

            // Any failure at all, even one under the abort threshold, marks this source-target
            // pair as having create errors.
            if (_createErrorCount > 0)
            {
                _counter.SetErrorByCreate(_sourceEntityName + "-" + _targetEntityName);
            }
            _counter.SaveData();
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
