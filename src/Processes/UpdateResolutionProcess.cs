/*
 * Copies the modification stamp (modifiedon, and modifiedby when present) of close records from
 * the source system onto matching records in the target system, for one key entity. The
 * constructor builds four phase trackers and a batch handler whose completion events feed both the
 * update tracker and the entity-level tracker. Process starts both retrievals, creates three
 * plug-in steps, and matches each target record to source records by the pair of key-entity
 * reference id and createdon. It queues updates wherever at least one matching source record has a
 * different modifiedon. The plug-in steps are removed in a finally block whether the work succeeds
 * or throws.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    class UpdateResolutionsProcess : CtoProcess
    {
        /// <summary>
        /// Trackers for the four phases in order: source retrieval, target retrieval, comparison
        /// and updating. All four are handed to the EntityProgressTracker in that order.
        /// </summary>
        readonly ProgressTracker _getSourceTracker;
        readonly ProgressTracker _getTargetTracker;
        readonly ProgressTracker _compareCloseTracker;
        readonly ProgressTracker _setCloseTracker;
        readonly SourceCrmConnection _source;
        readonly TargetCrmConnection _target;
        readonly Counter _counter;
        readonly CloseInformation _close;
        readonly BatchHandler _closeBatcher;
        readonly PlugInStepManager _plugInSteps;
        /// <summary>
        /// Holds the steps created by Process so the finally block can remove them. It stays empty
        /// until they are created.
        /// </summary>
        PlugInStep[] _addedPlugInSteps = new PlugInStep[0];

        public UpdateResolutionsProcess(SourceCrmConnection source,
            TargetCrmConnection target,
            CloseInformation close,
            Counter counter,
            PlugInStepManager plugInSteps) : base(CtoStage.Close, "Update Resolutions", close.KeyEntity)
        {
            _source = source;
            _target = target;
            _counter = counter;
            _close = close;
            _plugInSteps = plugInSteps;

            var correlationId = $"UpdateResolutions_{_close.KeyEntity}";
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            var lastUpdate = _counter.GetLastUpdate(_close.Close);

            // A forced update applies when the key entity, the close entity or the wildcard "*" is
            // listed. Clearing lastUpdate then changes how the retrieval trackers are seeded.
            if ((Configuration.ForceUpdateEntities.Contains(_close.KeyEntity) || Configuration.ForceUpdateEntities.Contains(_close.Close)) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_close.Close} or {_close.KeyEntity} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, _close.Close, lastUpdate);
                lastUpdate = default;
            }
            // With no lastUpdate, each tracker is seeded with the stored counter for its side, and
            // the date passed is null. With a lastUpdate, the counter argument is null and the
            // date is passed instead. For example, a forced update clears lastUpdate, so the
            // source tracker gets the close entity's Source counter.
            _getSourceTracker = new ProgressTracker($"Source - Getting {_close.Close}s", lastUpdate == null ? _counter.GetCounter(_close.Close, CrmHerkunft.Source) : null, lastUpdate);
            _getTargetTracker = new ProgressTracker($"Target - Getting {_close.Close}s", lastUpdate == null ? _counter.GetCounter(_close.Close, CrmHerkunft.Target) : null, lastUpdate);
            _compareCloseTracker = new ProgressTracker($"Comparing created {_close.Close}s", total: null);
            _setCloseTracker = new ProgressTracker($"Modifiying created {_close.Close}s", null, null, 0);

            var entityName = EntityInformationCollection.GetDisplayName(_close.KeyEntity);
            EntityProgressTracker = new EntityProgressTracker($"{entityName} [{_close.KeyEntity}] - Update Resolutions", _getSourceTracker, _getTargetTracker, _compareCloseTracker, _setCloseTracker);
            var batchcCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, correlationId);
            _closeBatcher = new BatchHandler(Stage, $"Update of Resolutions {_close.Close}s", target, HandleRetryExecution, batchSize: null, maxTaskCount: null);
            // One completion subscriber is bound to _setCloseTracker and one to
            // EntityProgressTracker. The latter must therefore already be assigned, which happens
            // just above.
            _closeBatcher.BatchCompleted += batchcCompletedHandlerFactory.GetTrackerHandler(_setCloseTracker);
            _closeBatcher.BatchCompleted += batchcCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
        public override async Task Process()
        {
            var correlationId = $"UpdateResolutions_{_close.KeyEntity}";
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            Tracing.Trace("_close", 1, TracingCategory.Parameters, correlationId, _close);


            // Skipped entities return before any tracker status changes or plug-in steps are
            // created, so nothing needs cleaning up.
            if (Configuration.SkipEntities.Contains(_close.KeyEntity) || Configuration.SkipEntities.Contains(_close.Close))
            {
                Tracing.Trace("Start - SkipEntities", 1, TracingCategory.Timing, correlationId);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;

            _getSourceTracker.Status = ProcessStatus.Running;
            // lastUpdate is read again here rather than taken from the constructor, and the same
            // force-update rule clears it.
            var lastUpdate = _counter.GetLastUpdate(_close.Close);

            if ((Configuration.ForceUpdateEntities.Contains(_close.KeyEntity) || Configuration.ForceUpdateEntities.Contains(_close.Close)) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_close.Close} or {_close.KeyEntity} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, _close.Close, lastUpdate);
                lastUpdate = default;
            }

            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, _close.Close, lastUpdate);

            // The source retrieval gets no lastUpdate argument, unlike the target retrieval below.
            // Neither task is awaited until the plug-in steps exist, so both can run while the
            // steps are being created.
            var getSourceRecords = _source.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.CancelledResolutions, new[] { _close.Close, _close.KeyEntity }),
                _getSourceTracker, HandleRetryExecution);
            _getTargetTracker.Status = ProcessStatus.Running;
            var getTargetRecords = _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.CancelledResolutions, new[] { _close.Close, _close.KeyEntity }),
                                _getTargetTracker, HandleRetryExecution, lastUpdate);


            // The three steps are created concurrently. The first is for the close entity with its
            // parameter name, the second uses the manager's configuration string, and the third
            // carries the key and close entity names joined as "key, close".
            _addedPlugInSteps = await Task.WhenAll(_plugInSteps.CreateStep(CtoPlugInSteps.CreateClose20, _close.Close, _close.PlugInParameterName)
                     , _plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase10, null, PlugInStepManager.ConfigurationString)
                     , _plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase20, null, $"{_close.KeyEntity}, {_close.Close}")
                );
            Tracing.Trace("_addedPlugInSteps", 1, TracingCategory.Values, correlationId, _addedPlugInSteps);
            // Everything after step creation sits inside try, so the steps are removed even if
            // retrieval, comparison or batching throws.
            try
            {

            var sourceRecords = await getSourceRecords;
            Tracing.Trace("sourceRecords", 1, TracingCategory.Values, correlationId, sourceRecords);
            _getSourceTracker.Total = sourceRecords.Count();
            _getSourceTracker.Status = ProcessStatus.Finished;
            var targetResolutions = await getTargetRecords;
            Tracing.Trace("targetResolutions", 1, TracingCategory.Values, correlationId, targetResolutions);
            _getTargetTracker.Total = targetResolutions.Count();
            _getTargetTracker.Status = ProcessStatus.Finished;

            _compareCloseTracker.Total = targetResolutions.Count();
            _compareCloseTracker.Status = ProcessStatus.Running;
            // Source records are grouped by (key-entity reference id, createdon), and the lookup
            // allows several source records per key. Every source record must carry the key
            // attribute, because its Id is read without a null check.
            var sourceResolutions = sourceRecords.ToLookup(item => (item.GetAttributeValue<EntityReference>(_close.KeyEntityAttributeName).Id, item.GetAttributeValue<System.DateTime>("createdon")), item => item);
            Tracing.Trace("sourceResolutions", 1, TracingCategory.Values, correlationId, sourceResolutions);
            var canceldResolutions = new List<(EntityReference, Entity)>();
            foreach (var targetResolution in targetResolutions)
            {
                string compareCorrelationId = $"{correlationId}_{targetResolution.Id:N}";
                Tracing.Trace("targetResolution", 4, TracingCategory.Values, compareCorrelationId, targetResolution);
                _compareCloseTracker.IncrementCurrent();
                // Target records lacking the key attribute or createdon cannot form a key and are
                // skipped. They have already been counted toward comparison progress.
                if (!targetResolution.Contains(_close.KeyEntityAttributeName)
                       || !targetResolution.Contains("createdon"))
                {
                    Tracing.Trace("missing attributes", 1, TracingCategory.Timing, compareCorrelationId);
                    continue;
                }

                var resolutionKey = (targetResolution.GetAttributeValue<EntityReference>(_close.KeyEntityAttributeName).Id, targetResolution.GetAttributeValue<System.DateTime>("createdon"));
                // A target record with no source record sharing both the key-entity id and the
                // exact createdon is left untouched.
                if (!sourceResolutions.Contains(resolutionKey))
                {
                    Tracing.Trace("source Resolution not found", 1, TracingCategory.Timing, compareCorrelationId);
                    continue;
                }
                var targetModifiedOn = targetResolution.GetAttributeValue<System.DateTime>("modifiedon");
                // Nothing is queued only when every source record in the group has the target's
                // modifiedon. For example, source matches at 10:00 and 10:05 against a target at
                // 10:00 fail this test, and both are queued.
                if (sourceResolutions[resolutionKey].All(item => item.GetAttributeValue<System.DateTime>("modifiedon") == targetModifiedOn))
                {
                    Tracing.Trace("all modifiedon dates match", 1, TracingCategory.Timing, compareCorrelationId);
                    continue;
                }

                // Each source record in the group becomes its own (target reference, source
                // record) pair, so one target record can receive several updates.
                canceldResolutions.AddRange(sourceResolutions[resolutionKey].Select(item => (targetResolution.ToEntityReference(), item)));

            }
            _compareCloseTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("canceldResolutions", 1, TracingCategory.Values, correlationId, canceldResolutions);

            // The update phase total counts pairs, not distinct target records.
            _setCloseTracker.Total = canceldResolutions.Count;
            _setCloseTracker.Status = ProcessStatus.Running;

            foreach (var (resolutionReference, sourceRecord) in canceldResolutions)
            {
                var processCorrelationId = $"{correlationId}_{resolutionReference.Id:N}";
                Tracing.Trace("resolutionReference", 3, TracingCategory.Values, processCorrelationId, resolutionReference);
                Tracing.Trace("sourceRecord", 3, TracingCategory.Values, processCorrelationId, sourceRecord);

                // Only the target's id, modifiedon and, when the source has one, modifiedby are
                // set on the update.
                var updateRecord = new Entity(resolutionReference.LogicalName)
                {
                    Id = resolutionReference.Id,
                    ["modifiedon"] = sourceRecord.GetAttributeValue<System.DateTime>("modifiedon")
                };

                var modifiedBy = sourceRecord.GetAttributeValue<EntityReference>("modifiedby");
                if (modifiedBy != null)
                {
                    updateRecord["modifiedby"] = modifiedBy;
                }
                Tracing.Trace("updateRecord", 3, TracingCategory.Values, processCorrelationId, updateRecord);


                // TouchModifiedFields receives the update, the two stamp field names and an
                // owneridtype entry valued null. Its result is queued on the batcher against the
                // update tracker.
                await _closeBatcher.AddAsync(await _target.TouchModifiedFields(new ChangeInformation(updateRecord, new[] { "modifiedon", "modifiedby" })
                {
                }
                , new KeyValuePair<string, object>("owneridtype", null))
                , _setCloseTracker);
            }
            // Finish is awaited before the phase is marked Finished, so the status does not change
            // while the batcher is still finishing.
            await _closeBatcher.Finish(_setCloseTracker);
            _setCloseTracker.Status = ProcessStatus.Finished;

            }
            finally
            {
                // Each created step is removed by its id, all concurrently. This also runs when an
                // exception leaves the try block, after which the exception propagates.
                await Task.WhenAll(_addedPlugInSteps.Select(s => _plugInSteps.StepCleanUp(s.Id)));
            }
            // This line is reached only when no exception was thrown, so a failed run leaves the
            // entity status as Running.
            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
