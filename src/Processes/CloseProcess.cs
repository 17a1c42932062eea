/*
 * Brings the close state of the target's key records in line with the source, together with their
 * close records. Close records are read from both systems at once, grouped by the id of the key
 * record they point to, and the source key records are mapped to their target counterparts. Each
 * pair whose status or close records differ gets one transaction that may reopen the target
 * record, creates the missing close records and sets the source status, and `_closeBatcher` sends
 * these transactions. A plug-in step is registered for the run and removed in the finally block.
 * The last update date is stored only when `_errorOnClose` stayed false.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using static CrmToOnline.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Closes the key records of the target (e.g. incident, opportunity, quote) with their close records as the source has them
    /// </summary>
    public sealed class CloseProcess : CtoProcess
    {
        /// <summary>
        /// Retrieval trackers for the close records of each side; the compare and close trackers
        /// form the third group of `EntityProgressTracker`.
        /// </summary>
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _closeTracker;
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly Counter _counter;
        private readonly CloseInformation _close;
        private readonly PlugInStepManager _plugInSteps;
        private readonly BatchHandler _closeBatcher;
        /// <summary>
        /// Taken when the process is built, before any retrieval, so changes made in either system
        /// during the run fall after it and are read again by the next run.
        /// </summary>
        private readonly DateTime _restartDate = DateTime.UtcNow;
        /// <summary>
        /// Set by any faulted batch (handler below) or by any exception while building a record's
        /// transaction; while it is true the last update date is not advanced.
        /// </summary>
        private bool _errorOnClose;

        /// <summary>
        /// For a key entity "incident" this gives "Close_incident", which also serves as the
        /// correlation id of the traces.
        /// </summary>
        public override string Name => "Close_" + _close.KeyEntity;

        public CloseProcess(SourceCrmConnection source, TargetCrmConnection target, CloseInformation close, Counter counter, PlugInStepManager plugInSteps)
            : base(CtoStage.Close, "Close", close.KeyEntity)
        {
            _source = source;
            _target = target;
            _counter = counter;
            _close = close;
            _plugInSteps = plugInSteps;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            // The counts stored by the previous run are passed as expected totals only when no
            // last update date exists; otherwise null and the date are passed.
            var lastUpdate = _counter.GetLastUpdate(_close.Close);
            _getSourceTracker = new ProgressTracker("Source - Getting " + _close.Close + "s",
                lastUpdate == null ? counter.GetCounter(_close.Close, CrmHerkunft.Source) : null, lastUpdate);
            _getTargetTracker = new ProgressTracker("Target - Getting " + _close.Close + "s",
                lastUpdate == null ? counter.GetCounter(_close.Close, CrmHerkunft.Target) : null, lastUpdate);
            _compareTracker = new ProgressTracker("Comparing " + _close.KeyEntity + "s");
            // Starts at 0 and grows by the request count of each transaction queued in `Process`.
            _closeTracker = new ProgressTracker("Target - Closing " + _close.KeyEntity + "s", 0);

            var displayName = EntityInformationCollection.GetDisplayName(_close.KeyEntity);
            EntityProgressTracker = new EntityProgressTracker(displayName + " [" + _close.KeyEntity + "] - Close",
                _getSourceTracker, _getTargetTracker, new[] { _compareTracker, _closeTracker });

            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, Name);
            // Retries go through the base class's `HandleRetryExecution`, the same handler the
            // retrievals use.
            _closeBatcher = new BatchHandler(Stage, "Close of " + _close.KeyEntity, target, HandleRetryExecution);
            _closeBatcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_closeTracker);
            _closeBatcher.BatchCompleted += batchCompletedHandlerFactory.GetStatisticsHandler(_close.Close, "Create");
            _closeBatcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker, _close.Close);
            // A single faulted batch is enough to keep the last update date unchanged.
            _closeBatcher.BatchCompleted += (_, eventArgs) => _errorOnClose |= eventArgs.HasFault;

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            // Skipping either the key entity or the close entity skips the whole process, before
            // stats, plug-in steps or any query.
            if (Configuration.SkipEntities.Contains(_close.KeyEntity) || Configuration.SkipEntities.Contains(_close.Close))
            {
                Tracing.Trace("End - SkipEntities", 1, TracingCategory.Timing, Name);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;
            await Stats.Start(_close.Close, _target, "Close");

            var lastUpdate = _counter.GetLastUpdate(_close.Close);
            // A forced update, for either entity or for every entity through "*", clears the date
            // so all close records are compared, not only the recent ones.
            if (Configuration.ForceUpdateEntities.Contains(_close.KeyEntity) ||
                Configuration.ForceUpdateEntities.Contains(_close.Close) ||
                Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_close.Close} or {_close.KeyEntity} -> resetting lastUpdate from {lastUpdate}.",
                    1, TracingCategory.Controllflow, _close.Close, lastUpdate);
                lastUpdate = null;
            }
            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, _close.Close, lastUpdate);

            // Registered before the try so the finally block removes it even when the run fails;
            // `Task.WhenAll` over one task yields a one-element array.
            var addedPlugInSteps = await Task.WhenAll(_plugInSteps.CreateStep(CtoPlugInSteps.CreateClose20, _close.Close, _close.PlugInParameterName));
            Tracing.Trace("addedPlugInSteps", 1, TracingCategory.Values, Name, addedPlugInSteps);
            try
            {

            var sourceCloseMetadata = await _source.MetadataCache.GetEntityMetadata(_close.Close);
            var targetCloseMetadata = await _target.MetadataCache.GetEntityMetadata(_close.Close);

            // close records of the key records modified since the last run
            var sourceQuery = await QueryGenerator.Generator.GetQuery(QueryType.CloseRecords, _source, _close.Close, lastUpdate?.ToString("u"));
            // The union of the create and update columns, plus the key reference attribute that
            // the grouping below needs; `Distinct` drops columns that appear in both lists.
            sourceQuery.ColumnSet = new ColumnSet(Helpers.GetCreateSourceQuery(sourceCloseMetadata, targetCloseMetadata).ColumnSet.Columns
                .Concat(Helpers.GetUpdateSourceQuery(sourceCloseMetadata, targetCloseMetadata).ColumnSet.Columns)
                .Append(_close.KeyEntityAttributeName).Distinct().ToArray());
            var targetQuery = await QueryGenerator.Generator.GetQuery(QueryType.CloseRecords, _target, _close.Close, lastUpdate?.ToString("u"));
            // The target side needs only what the comparison and grouping use: the dates, the
            // state and the key reference.
            targetQuery.ColumnSet = new ColumnSet("createdon", "modifiedon", "statecode", "statuscode", _close.KeyEntityAttributeName);

            _getSourceTracker.Status = ProcessStatus.Running;
            // Both retrievals are started before either is awaited, so they run concurrently; each
            // continuation sets its tracker's total to the number of records actually returned.
            var getSourceRecords = _source.RetrieveRecords(sourceQuery, _getSourceTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });

            _getTargetTracker.Status = ProcessStatus.Running;
            var getTargetRecords = _target.RetrieveRecords(targetQuery, _getTargetTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });

            // Close records without a key reference are dropped; the lookup groups the rest by the
            // key record's id, so two close records of one opportunity end up under one key.
            var sourceResolutions = (await getSourceRecords)
                .Where(record => record.Contains(_close.KeyEntityAttributeName))
                .ToLookup(record => record.GetAttributeValue<EntityReference>(_close.KeyEntityAttributeName).Id, record => new ResolutionData(record));
            Tracing.Trace("sourceResolutions", 2, TracingCategory.Values, Name, sourceResolutions);
            var targetResolutions = (await getTargetRecords)
                .Where(record => record.Contains(_close.KeyEntityAttributeName))
                .ToLookup(record => record.GetAttributeValue<EntityReference>(_close.KeyEntityAttributeName).Id, record => new ResolutionData(record));
            Tracing.Trace("targetResolutions", 2, TracingCategory.Values, Name, targetResolutions);

            // Stored as totals for the next run's trackers, counting every close record, not the
            // number of key records.
            _counter.SetCounter(_close.Close, CrmHerkunft.Source, sourceResolutions.Sum(item => item.Count()));
            _counter.SetCounter(_close.Close, CrmHerkunft.Target, targetResolutions.Sum(item => item.Count()));

            // the key records as the source and the target have them
            var sourceKeyRecords = await _source.RetrieveRecords(
                await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, _source, _close.KeyEntity, "statecode", "statuscode", "modifiedon"),
                null, HandleRetryExecution, null, sourceResolutions.Select(item => item.Key));
            // The key records are fetched by the lookup's keys; each is paired with the reference
            // it maps to in the target.
            var sourceCloseData = new List<(CloseData Source, EntityReference TargetReference)>();
            foreach (var sourceKeyRecord in sourceKeyRecords)
            {
                var targetReference = await RecordMappingCollection.Mapping.Map(sourceKeyRecord.ToEntityReference(), true);
                if (targetReference == null)
                {
                    // Key records with no target counterpart cannot be closed in the target and
                    // are left out.
                    continue;
                }

                // Ordering by createdon makes the missing close records get created in the order
                // the source created them.
                sourceCloseData.Add((new CloseData(sourceKeyRecord) { Resolutions = sourceResolutions[sourceKeyRecord.Id].OrderBy(item => item.CreatedOn).ToList() }, targetReference));
            }
            Tracing.Trace("sourceCloseData", 2, TracingCategory.Values, Name, sourceCloseData);

            // A lookup returns an empty sequence for a missing key, so target key records without
            // close records get an empty list instead of failing.
            var targetCloseData = (await _target.RetrieveRecords(
                    await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, _target, _close.KeyEntity, "statecode", "statuscode", "modifiedon"),
                    null, HandleRetryExecution, null, sourceCloseData.Select(item => item.TargetReference.Id)))
                .ToDictionary(record => record.Id, record => new CloseData(record) { Resolutions = targetResolutions[record.Id].ToList() });
            Tracing.Trace("targetCloseData", 2, TracingCategory.Values, Name, targetCloseData);

            _compareTracker.Total = sourceCloseData.Count;
            _compareTracker.Status = ProcessStatus.Running;
            var closeDataToClose = new List<(CloseData Source, CloseData Target)>();
            foreach (var (sourceData, targetReference) in sourceCloseData)
            {
                _compareTracker.IncrementCurrent();
                var compareCorrelationId = $"{Name}_{targetReference.Id:N}";
                // Mapped references whose record the target query did not return are skipped.
                if (!targetCloseData.TryGetValue(targetReference.Id, out var targetData))
                {
                    Tracing.Trace("target record not found", 3, TracingCategory.Controllflow, compareCorrelationId);
                    continue;
                }

                // `Equals` treats two null statuses as equal; the record is left alone only when
                // the status matches and every source close record is found in the target.
                if (Equals(sourceData.Status, targetData.Status) && sourceData.Resolutions.All(resolution => IsInTarget(resolution, targetData)))
                {
                    Tracing.Trace("target record is closed as in source", 3, TracingCategory.Controllflow, compareCorrelationId);
                    continue;
                }

                closeDataToClose.Add((sourceData, targetData));
            }
            Tracing.Trace("closeDataToClose", 2, TracingCategory.Values, Name, closeDataToClose);
            _compareTracker.Status = ProcessStatus.Finished;

            _closeTracker.Status = ProcessStatus.Running;

            // Fetched once for all records; used to reopen closed target records and as the status
            // of records that have none.
            var reopenStatusCode = await _target.GetDefaultStatusCode(_close.KeyEntity);
            foreach (var (sourceData, targetData) in closeDataToClose)
            {
                var closeCorrelationId = $"{Name}_{targetData.CloseReference.Id:N}";
                try
                {
                    // All requests for one key record run as a single transaction, so a failing
                    // close record create also rolls back the reopen and the status change.
                    var transactionRequest = new ExecuteTransactionRequest
                    {
                        Requests = new OrganizationRequestCollection(),
                        ReturnResponses = true
                    };

                    var currentStatusCode = targetData.Status?.Value ?? reopenStatusCode;
                    // When the target record is closed, it is reopened first and the current
                    // status becomes the reopen status, so the final SetState compares against
                    // that; e.g. target status 5 and reopen status 1 give a reopen to 1, then a
                    // SetState to the source's status.
                    if (!await _target.IsInOpenState(new ChangeInformation(targetData.CloseRecord, Array.Empty<string>())))
                    {
                        Tracing.Trace("target record is closed -> reopen", 3, TracingCategory.Controllflow, closeCorrelationId);
                        transactionRequest.Requests.AddRange(await _target.SetStateRecord(targetData.CloseRecord, currentStatusCode, reopenStatusCode));
                        currentStatusCode = reopenStatusCode;
                    }

                    // Only the close records the target lacks are created; the others stay as they
                    // are.
                    foreach (var resolution in sourceData.Resolutions.Where(resolution => !IsInTarget(resolution, targetData)))
                    {
                        // A close record that cannot be mapped is skipped and the remaining
                        // requests for this key record are still built.
                        var closeRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(resolution.ResolutionRecord, _close.Close, sourceCloseMetadata.PrimaryIdAttribute);
                        if (closeRecord == null)
                        {
                            continue;
                        }

                        // Points the new close record at the target's key record, replacing
                        // whatever reference the mapping produced.
                        closeRecord[_close.KeyEntityAttributeName] = targetData.CloseReference;
                        closeRecord = Helpers.FilterEntityReference(closeRecord, Tracing, closeCorrelationId);
                        Tracing.Trace("closeRecord", 3, TracingCategory.Values, closeCorrelationId, closeRecord);
                        transactionRequest.Requests.Add(await _target.CreateRecord(closeRecord));
                    }

                    var keyRecord = new Entity(_close.KeyEntity, targetData.CloseReference.Id)
                    {
                        ["statecode"] = sourceData.State,
                        ["statuscode"] = sourceData.Status
                    };
                    // With `close: true` no request is added when the current status already
                    // equals the source status; e.g. target open at 1, source at 1 with a missing
                    // close record gives only the create.
                    transactionRequest.Requests.AddRange(await _target.SetStateRecord(keyRecord, currentStatusCode, sourceData.Status.Value, close: true));
                    Tracing.Trace("transactionRequest", 3, TracingCategory.Values, closeCorrelationId, transactionRequest);

                    // Key records whose transaction ended up empty send nothing and add nothing to
                    // the tracker.
                    if (transactionRequest.Requests.Any())
                    {
                        _closeTracker.Total += transactionRequest.Requests.Count;
                        await _closeBatcher.AddAsync(transactionRequest, _closeTracker);
                    }
                }
                catch (LowDiskSpaceException)
                {
                    throw;
                }
                catch (BatchFaultedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    EntityProgressTracker.Alert($"Error trying to close {targetData.CloseReference.LogicalName} {targetData.CloseReference.Id}: {ex.Message}");
                    Tracing.Trace(ex.Message, 1, TracingCategory.Error, closeCorrelationId, ex);
                    ErrorLog.AddError(new CtoError(ex) { RequestName = "Close", ItemReference = targetData.CloseReference });
                    _errorOnClose = true;
                }
            }

            // Sends the transactions still waiting in the batch before the tracker is marked
            // finished.
            await _closeBatcher.Finish(_closeTracker);
            _closeTracker.Status = ProcessStatus.Finished;

            }
            finally
            {
                // Runs on success and failure alike so the step registered above never stays
                // behind.
                await Task.WhenAll(addedPlugInSteps.Select(step => _plugInSteps.StepCleanUp(step.Id)));
            }

            Tracing.Trace("_errorOnClose", 1, TracingCategory.Values, Name, _errorOnClose);
            // Keeping the old date after an error makes the next run compare the same close
            // records again.
            if (!_errorOnClose)
            {
                _counter.SetLastUpdate(_close.Close, _restartDate);
            }

            Stats.End(_close.Close);
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        /// <summary>
        /// Checks whether the target holds the close record: the transferred ones keep their id, the others are matched by their createdon
        /// like in UpdateResolutions and CleanupResolutions
        /// </summary>
        private static bool IsInTarget(ResolutionData resolution, CloseData targetData)
        {
            // A close record counts as present when the target has one with the same id or with
            // the same createdon; either match alone is enough, so a target close record with
            // another id but an equal createdon also counts.
            return targetData.Resolutions.Any(item => item.ResolutionReference.Id == resolution.ResolutionReference.Id || item.CreatedOn == resolution.CreatedOn);
        }
    }
}
