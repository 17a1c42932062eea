/*
 * Deletes resolution records in the target CRM that have no counterpart in the source for one
 * close entity type. The constructor sets up four progress trackers under one entity tracker and a
 * batch handler whose completion events feed the cleanup tracker, statistics and error reporting.
 * Process then fetches the resolutions from both systems at once and matches target records to
 * source records on the pair of key entity reference and creation time. It queues a delete request
 * for every unmatched target record, and flushes the batcher at the end.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public sealed class CleanupResolutionsProcess : CtoProcess
    {
        #region Tracker

        /// <summary>
        /// The first two trackers cover fetching from source and target, and the other two follow
        /// as later steps of the same entity tracker.
        /// </summary>
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _cleanupTracker;

        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;

        private readonly Counter _counter;

        private readonly CloseInformation _close;

        private readonly BatchHandler _cleanupBatcher;

        /// <summary>
        /// Appending the key entity keeps the traces and statistics of different close types apart.
        /// </summary>
        public override string Name => "CleanupResolutions_" + _close.KeyEntity;

        #endregion Tracker

        public CleanupResolutionsProcess(SourceCrmConnection source, TargetCrmConnection target, CloseInformation close,
            Counter counter)
            : base(CtoStage.Close, "CleanupResolutions", close.KeyEntity)
        {
            _source = source;
            _target = target;
            _counter = counter;
            _close = close;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            // A null lastUpdate means a full run, so the trackers get known totals from the
            // counter. Otherwise the run is incremental, the total is left unknown and lastUpdate
            // is passed instead.
            var lastUpdate = _counter.GetLastUpdate(_close.Close);
            // The "*" entry forces a full run for every entity.
            if (Configuration.ForceUpdateEntities.Contains(_close.KeyEntity) ||
                Configuration.ForceUpdateEntities.Contains(_close.Close) ||
                Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_close.Close} or {_close.KeyEntity} -> resetting lastUpdate from {lastUpdate}.",
                    1, TracingCategory.Controllflow, _close.Close, lastUpdate);
                lastUpdate = null;
            }

            _getSourceTracker = new ProgressTracker("Source - Getting " + _close.Close + "s",
                lastUpdate == null ? counter.GetCounter(_close.Close, CrmHerkunft.Source) : null, lastUpdate);

            _getTargetTracker = new ProgressTracker("Target - Getting " + _close.Close + "s",
                lastUpdate == null ? counter.GetCounter(_close.Close, CrmHerkunft.Target) : null, lastUpdate);

            _compareTracker = new ProgressTracker("Comparing " + _close.Close + "s");

            // The total starts at 0 and is set in Process once the number of deletions is known.
            _cleanupTracker = new ProgressTracker("Target - Cleanup " + _close.Close + "s", 0);

            var displayName = EntityInformationCollection.GetDisplayName(_close.KeyEntity);
            Tracing.Trace("displayName", 1, TracingCategory.Timing, Name, displayName);

            EntityProgressTracker =
                new EntityProgressTracker(
                    displayName +
                    " [" + _close.KeyEntity + "] - Cleanup Resolutions",
                    _getSourceTracker, _getTargetTracker,
                    new[] { _compareTracker, _cleanupTracker }
                );

            var batchCompletedHandlerFactory =
                new BatchCompletedHandlerFactory(Tracing, Name);

            // The handlers are attached here, before any request is added, so every completed
            // batch reaches the tracker, statistics and error handlers.
            _cleanupBatcher = new BatchHandler(Stage, "Cleanup of " + _close.Close, target, HandleRetryExecution);
            _cleanupBatcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_cleanupTracker);
            _cleanupBatcher.BatchCompleted += batchCompletedHandlerFactory.GetStatisticsHandler(_close.Close);
            _cleanupBatcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker, _close.Close, null);

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }
        public async override Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            // Skipped entities return before any status changes, so their trackers never show
            // Running or Finished.
            if (Configuration.SkipEntities.Contains(_close.KeyEntity) ||
                Configuration.SkipEntities.Contains(_close.Close))
            {
                Tracing.Trace("End - SkipEntities", 1, TracingCategory.Timing, Name);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;

            // The same force-update rule as in the constructor is applied again, so the query
            // filter matches how the trackers were built.
            var lastUpdate = _counter.GetLastUpdate(_close.Close);
            if (Configuration.ForceUpdateEntities.Contains(_close.KeyEntity) ||
                Configuration.ForceUpdateEntities.Contains(_close.Close) ||
                Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_close.Close} or {_close.KeyEntity} -> resetting lastUpdate from {lastUpdate}.",
                    1, TracingCategory.Controllflow, _close.Close, lastUpdate);
                lastUpdate = null;
            }

            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, _close.Close, lastUpdate);

            _getSourceTracker.Status = ProcessStatus.Running;
            // The source and target retrievals both start before either is awaited, so they run at
            // the same time. The "u" format renders lastUpdate as a universal sortable string such
            // as yyyy-MM-dd HH:mm:ssZ for the query. Each continuation replaces the tracker total
            // with the number of records actually returned.
            var getSourceRecords = _source.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.CloseCleanupResolution, _source, _close.Close, lastUpdate?.ToString("u")), _getSourceTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });

            _getTargetTracker.Status = ProcessStatus.Running;
            var getTargetRecords = _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.CloseCleanupResolution, _target, _close.Close, lastUpdate?.ToString("u")), _getTargetTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });

            var sourceResolutions = await getSourceRecords;
            Tracing.Trace("sourceResolutions", 2, TracingCategory.Timing, Name, sourceResolutions);
            var targetResolutions = await getTargetRecords;
            Tracing.Trace("targetResolutions", 2, TracingCategory.Timing, Name, targetResolutions);

            // Each target record is checked exactly once, so the target count is the compare
            // total.
            _compareTracker.Total = targetResolutions.Count;
            _compareTracker.Status = ProcessStatus.Running;
            // The key is the key entity reference plus createdon. For example, if the source holds
            // (case A, 10:00) and the target holds (case A, 10:00) and (case A, 11:00), only the
            // 11:00 record is queued for deletion. Duplicate source keys collapse into one entry,
            // and each target record sharing a matched key is kept.
            var sourceHashSet = new System.Collections.Generic.HashSet<(Microsoft.Xrm.Sdk.EntityReference, DateTime)>(sourceResolutions.Select(item => (item.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>(_close.KeyEntityAttributeName), item.GetAttributeValue<DateTime>("createdon"))));
            var recordsToDelete = new System.Collections.Generic.List<Microsoft.Xrm.Sdk.EntityReference>();
            foreach (var targetResolution in targetResolutions)
            {
                _compareTracker.IncrementCurrent();
                // GetAttributeValue returns null or DateTime.MinValue for a missing attribute. Two
                // records that both lack the attribute can therefore still match.
                var targetResolutionKey = (targetResolution.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>(_close.KeyEntityAttributeName), targetResolution.GetAttributeValue<DateTime>("createdon"));
                Tracing.Trace("targetResolutionKey", 5, TracingCategory.Timing, Name, targetResolutionKey);
                if (!sourceHashSet.Contains(targetResolutionKey))
                {
                    // Only the reference is kept, because a DeleteRequest needs just the logical
                    // name and id.
                    var recordToDelete = targetResolution.ToEntityReference();
                    Tracing.Trace("recordToDelete", 5, TracingCategory.Timing, Name, recordToDelete);
                    recordsToDelete.Add(recordToDelete);
                }
            }
            Tracing.Trace("recordsToDelete", 2, TracingCategory.Timing, Name, recordsToDelete);
            _compareTracker.Status = ProcessStatus.Finished;

            // The total is set before any request is added, so the batch tracker handler counts
            // against the real number of deletions.
            _cleanupTracker.Total = recordsToDelete.Count;
            _cleanupTracker.Status = ProcessStatus.Running;

            foreach (var deleteReference in recordsToDelete)
            {
                // AddAsync queues the requests, and the batcher sends them to the target in
                // batches, raising BatchCompleted as each one finishes.
                await _cleanupBatcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.DeleteRequest() { Target = deleteReference });
            }
            // Finish is still needed after the loop, because requests left in a batch that is not
            // yet full would otherwise never be sent.
            await _cleanupBatcher.Finish(_cleanupTracker);

            _cleanupTracker.Status = ProcessStatus.Finished;
            // The entity is marked Finished only after the batcher is flushed, so a Finished
            // status means all deletions have been submitted.
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }
    }
}
