/*
 * Removes records from the target environment when the source has logged their deletion in
 * talsaro_deletrecord rows since the last run. Process reads the saved counter and last-update
 * time and pulls the delete rows through the source connection. It drops rows for excluded
 * entities and rows with unparsable ids, then maps each source reference to its target id under
 * every mapped target entity name. DeleteRequests are queued per entity through the shared
 * BatchHandler. For six line-item entities, inactive parent records are first set back to state 0
 * and flushed. The start time is saved as the new last-update only after all batches finish.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public sealed class DeleteRecordsProcess : CtoProcess
    {
        /// <summary>
        /// Logical name of the source entity that logs deletions; it also keys the stored counter
        /// and last-update values.
        /// </summary>
        private const string DeleteRecordEntityName = "talsaro_deletrecord";
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _deleteRecordTracker;
        private readonly BatchHandler _batcher;

        #region Properties

        public override string Name => "Delete";

        #endregion

        #region Constructor, Destructor

        /// <summary>
        /// Runs at the Finish stage. Both batch-completed handlers are attached once here, so they
        /// fire for every batch this instance's batcher sends.
        /// </summary>
        public DeleteRecordsProcess(SourceCrmConnection source, TargetCrmConnection target) : base(CtoStage.Finish, "Delete")
        {
            _getSourceTracker = new ProgressTracker("Source - Getting deleted records");
            _deleteRecordTracker = new ProgressTracker("Target - Deleting Records", null, null, 0);

            _source = source;
            _target = target;

            Tracing.Trace(TraceStart, 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("Delete Records", _getSourceTracker, null, _deleteRecordTracker);

            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, Name);

            _batcher = new BatchHandler(Stage,"Delete Records", _target, HandleRetryExecution);

            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_deleteRecordTracker);
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);

            Tracing.Trace(TraceEnd, 1, TracingCategory.Timing, Name);
        }

        #endregion

        #region Methods

        #region public methods

        public override async Task Process()
        {
            Tracing.Trace(TraceStart, 1, TracingCategory.Timing, Name);

            EntityProgressTracker.Status = ProcessStatus.Running;

            // Captured before the source is read, so the value saved at the end is not later than
            // any delete row read during this run.
            var startDate = DateTime.UtcNow;
            Tracing.Trace(nameof(startDate), 1, TracingCategory.Timing, Name, startDate);

            // Check Deleted record entity against Source environment
            if (!await _source.MetadataCache.EntityExists(DeleteRecordEntityName))
            {
                // Without the logging entity in the source there is nothing to read, so the step
                // ends as Finished and the counter and last-update stay untouched.
                EntityProgressTracker.Alert($"Entity {DeleteRecordEntityName} is not part of Source, skip step");

                EntityProgressTracker.Status = ProcessStatus.Finished;

                Tracing.Trace("End - delete record entity not found in source", 1, TracingCategory.Timing, Name);

                return;
            }

            // Get Delta information - Date/Counter
            var counter = new Counter();
            // The stored count, when present, only seeds the retrieval tracker's total; null
            // leaves the total unset.
            var countSource = counter.GetCounter(DeleteRecordEntityName, CrmHerkunft.Source);
            Tracing.Trace(nameof(countSource), 1, TracingCategory.Timing, Name, countSource);

            var lastValue = counter.GetLastUpdate(DeleteRecordEntityName);
            Tracing.Trace(nameof(lastValue), 1, TracingCategory.Timing, Name, lastValue);

            // Get Delete Information from Source
            _getSourceTracker.Status = ProcessStatus.Running;

            if (countSource.HasValue)
            {
                _getSourceTracker.Total = countSource.Value;
            }

            // lastValue is handed over as lastUpdate so the query can be restricted to the delta
            // since the last saved run.
            var deleteRecords = await _source.RetrieveRecords(QueryType.DeleteRecord, tracker: _getSourceTracker, handler: HandleRetryExecution, lastUpdate: lastValue);

            // Check against Mapping and target environment

            var recordsToDelete = new List<EntityReference>();

            // Rows missing either the entity name or the id attribute are ignored.
            foreach (var deleteRecord in deleteRecords.Where(e => e.Contains("talsaro_entityname") && e.Contains("talsaro_entityid")))
            {
                // Do exclusion check not mapping
                var sourceEntityName = deleteRecord.GetAttributeValue<string>("talsaro_entityname");
                // A source entity whose information entry is null counts as not excluded and goes
                // on to mapping.
                if (EntityInformationCollection.Source[sourceEntityName]?.IsExcluded ?? false)
                {
                    continue;
                }

                var entityIdText = deleteRecord.GetAttributeValue<string>("talsaro_entityid");
                // The id is stored as text; a value that is not a Guid is traced as an error and
                // only that row is skipped.
                if (!Guid.TryParse(entityIdText, out Guid recordId))
                {
                    Tracing.Trace("Could not parse Guid.", 1, TracingCategory.Error, Name, entityIdText);
                    continue;
                }

                var sourceReference = new EntityReference(sourceEntityName, recordId);
                // A null target reference means no mapping was found; the inner loop then skips
                // every target name.
                var targetReference = await RecordMappingCollection.Mapping.Map(sourceReference);

                // One source entity can map to several target entities, and each one present in
                // target metadata gets its own reference with the same target id. Example: if
                // names A and B are mapped and B is absent in the target, only A with that id is
                // added.
                foreach (var targetEntityName in Configuration.MapEntity(sourceEntityName))
                {
                    if (targetReference == null || !await _target.MetadataCache.EntityExists(targetEntityName))
                    {
                        continue;
                    }

                    recordsToDelete.Add(new EntityReference(targetEntityName, targetReference.Id));
                }
            }
            
            Tracing.Trace(nameof(recordsToDelete), 2, TracingCategory.Timing, Name, recordsToDelete);

            // Replaces the seeded count with the number of references actually kept.
            _getSourceTracker.Total = recordsToDelete.Count;
            _getSourceTracker.Status = ProcessStatus.Finished;

            // Prepare delete requests
            _deleteRecordTracker.Status = ProcessStatus.Running;
            _deleteRecordTracker.Total = recordsToDelete.Count;

            // Grouping by logical name lets the target check and the parent handling run per
            // entity and per chunk.
            foreach (var entityReferences in recordsToDelete.GroupBy(e => e.LogicalName))
            {
                var deleteEntityName = entityReferences.Key;

                Tracing.Trace(nameof(deleteEntityName), 2, TracingCategory.Timing, Name, deleteEntityName);

                foreach (var checkReferences in entityReferences.Partition(5000))
                {
                    // Only the references returned here get parent handling and a DeleteRequest.
                    var targetRecordsToDelete = await _target.CheckAgainstSystem(deleteEntityName, checkReferences, HandleRetryExecution);
                    Tracing.Trace(nameof(targetRecordsToDelete), 2, TracingCategory.Timing, Name, targetRecordsToDelete);

                    switch (deleteEntityName)
                    {
                        // For these line-item entities, parents found by the inactive-parent query
                        // are set to state 0 with their default status code before any line of the
                        // chunk is deleted.
                        case "opportunityproduct":
                        case "quotedetail":
                        case "salesorderdetail":
                        case "invoicedetail":
                        case "contractdetail":
                        case "entitlementchannel":
                            var parentQuery = await QueryGenerator.Generator.GetQuery(QueryType.InActiveParentRecord, deleteEntityName);
                            var recordsWithInactiveParents = await _target.RetrieveRecords(parentQuery, recordIds: targetRecordsToDelete.Select(record => record.Id));
                            // The parent is taken as the first EntityReference among each returned
                            // record's attribute values; records with none are dropped.
                            var inactiveParents = recordsWithInactiveParents.Select(record => record.Attributes.Values
                                                                                                        .OfType<EntityReference>()
                                                                                                        .FirstOrDefault(reference => reference != null))
                                                                            .Where(reference => reference != null)
                                                                            .Distinct()
                                                                            .ToList();

                            foreach (var inactiveParent in inactiveParents)
                            {
                                var defaultStatusCode = await _target.GetDefaultStatusCode(inactiveParent.LogicalName, 0);
                                await _batcher.AddRangeAsync(await _target.SetStateRecord(new Entity(inactiveParent.LogicalName, inactiveParent.Id), 0, defaultStatusCode, false));
                            }
                            // Flushed here so the state changes are sent before this chunk's
                            // DeleteRequests are queued behind them.
                            await _batcher.Finish();
                            break;
                    }

                    foreach (var targetRecordToDelete in targetRecordsToDelete)
                    {
                        Tracing.Trace(nameof(targetRecordToDelete), 2, TracingCategory.Timing, Name, targetRecordToDelete);
                        await _batcher.AddAsync(new DeleteRequest { Target = targetRecordToDelete }, _deleteRecordTracker);
                    }
                }
            }

            // Sends whatever deletes remain in the last partial batch.
            await _batcher.Finish(_deleteRecordTracker);

            // Reached only when no step above threw, so a failed run keeps the previous
            // last-update and the next run reads the same delta again.
            counter.SetLastUpdate(DeleteRecordEntityName, startDate);
            counter.SaveData();

            // End
            _deleteRecordTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace(TraceEnd, 1, TracingCategory.Timing, Name);
        }

        #endregion

        #region private methods

        #endregion

        #endregion
    }
}
