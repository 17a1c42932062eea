/*
 * Copies appointment records from a source CRM connection to a target one by matching them on
 * series id and then on the calendar date of their scheduled start. The constructor builds four
 * progress trackers and a batch handler whose completion events feed progress, statistics and
 * error reporting. Process retrieves both sides at the same time and groups each by series id.
 * Source appointments that have a match on the same day are only recorded as mappings. Unmatched
 * source appointments are queued for creation, and unmatched target appointments inside a shared
 * series are queued for deletion, all through the same batcher.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CrmToOnline.QueryGenerator;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Sync process for appointments grouped by series id, run as part of the Create stage.
    /// </summary>
    public sealed class RecuringAppointmentProcess : CtoProcess
    {
        /// <summary>
        /// The master entity name is the one checked against skip settings and reported to the
        /// batch handlers, while the item entity name drives metadata lookups, mappings and error
        /// messages.
        /// </summary>
        private readonly string _masterEntityName = "recurringappointmentmaster";
        private readonly string _itemEntityName = "appointment";

        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _createTracker;

        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly BatchHandler _batcher;

        public override string Name => "RecuringAppointment";

        public RecuringAppointmentProcess(SourceCrmConnection source, TargetCrmConnection target) : base(CtoStage.Create, "Create", "RecuringAppointment")
        {
            _source = source;
            _target = target;

            var correlationId = Name;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            _getSourceTracker = new ProgressTracker("Source - Retrieving Records");
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records");
            _compareTracker = new ProgressTracker("Comparing Records");
            _createTracker = new ProgressTracker("Target - Creating Recuring Appointments", null, null, 0);
            EntityProgressTracker = new EntityProgressTracker(Name, _getSourceTracker, _getTargetTracker, _compareTracker, _createTracker);
            var completedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, correlationId);
            // Every create and delete request goes through this one batcher, so the three handlers
            // attached below see the results of both kinds of request.
            _batcher = new BatchHandler(Stage, "Create " + Name, _target, HandleRetryExecution);
            _batcher.BatchCompleted += completedHandlerFactory.GetTrackerHandler(_createTracker, _masterEntityName, "Create");
            _batcher.BatchCompleted += completedHandlerFactory.GetStatisticsHandler(_masterEntityName, "Create");
            // Failed batch items are reported under the RecordNotCreated name, which is also the
            // channel that records skipped for missing required fields are published to in
            // Process.
            _batcher.BatchCompleted += completedHandlerFactory.GetErrorHandler(EntityProgressTracker, _masterEntityName, "RecordNotCreated");
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }

        public override async Task Process()
        {
            var correlationId = Name;
            Tracing.EntityName = _masterEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            // A skipped entity returns before any tracker is set to Running, so its trackers keep
            // their initial status.
            if (Config.Configuration.SkipEntities.Contains(_masterEntityName))
            {
                Tracing.Trace("End - Entity skipped", 1, TracingCategory.Timing, correlationId);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;
            _getTargetTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;

            var sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_itemEntityName);
            var targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(_itemEntityName);

            // The attribute list is worked out from both source and target metadata, so only
            // attributes the create can use are requested from the source.
            var attributesForCreate = Helpers.GetSourceAttributesForCreate(sourceEntityMetadata, targetEntityMetadata);

            var additionalOptionSetAttributes = new List<string>();

            // The extra option-set attributes are only gathered when this setting is on; otherwise
            // the list stays empty and the adjustment loop before each create does nothing.
            if (Config.Configuration.TransferEmptyOptionSetAttributeValue)
            {
                additionalOptionSetAttributes = Helpers.GetOptionSetAttributesWithDefaultForCreate(sourceEntityMetadata, targetEntityMetadata);
            }

            var getSourcerecordsQuery = await Generator.GetQuery(QueryType.RecurringAppointments, attributesForCreate.Concat(additionalOptionSetAttributes).ToArray());
            // The source and target retrievals are both started before either is awaited, so they
            // run at the same time. Each continuation records the final count and marks its
            // tracker finished.
            var getSourcerecords = _source.RetrieveRecords(getSourcerecordsQuery, _getSourceTracker, HandleRetryExecution).ContinueWith(task =>
            {
                _getSourceTracker.Total = task.Result.Count;
                _getSourceTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });

            // The target query asks for no extra attributes because target records are only used
            // for matching, mapping and deletion.
            var getTargetRecordQuery = await Generator.GetQuery(QueryType.RecurringAppointments, new string[] { });
            var getTargetRecords = _target.RetrieveRecords(getTargetRecordQuery, _getTargetTracker, HandleRetryExecution).ContinueWith(task =>
            {
                _getTargetTracker.Total = task.Result.Count;
                _getTargetTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });

            var sourceEntityCollection = await getSourcerecords;
            Tracing.Trace("sourceEntityCollection", 2, TracingCategory.Values, correlationId, sourceEntityCollection);

            var targetEntityCollection = (await getTargetRecords).CompensateModifiedOnForDemo();
            Tracing.Trace("targetEntityCollection", 2, TracingCategory.Values, correlationId, targetEntityCollection);

            // GetAttributeValue returns Guid.Empty when seriesid is missing, so all records
            // without a series id fall into one shared group on each side.
            var sourceIndex = sourceEntityCollection.ToLookup(record => record.GetAttributeValue<Guid>("seriesid"), record => record);
            var targetIndex = targetEntityCollection.ToLookup(record => record.GetAttributeValue<Guid>("seriesid"), record => record);

            _compareTracker.Status = ProcessStatus.Running;
            // The total is the number of distinct series ids on the source side plus the number on
            // the target side.
            _compareTracker.Total = sourceIndex.Count + targetIndex.Count;

            var recordsToCreate = new List<Entity>();
            var recordsToDelete = new List<EntityReference>();
            foreach (var sourceGroup in sourceIndex)
            {
                // A whole series that is absent from the target is queued for creation in one
                // step, with no per-date comparison.
                if (!targetIndex.Contains(sourceGroup.Key))
                {
                    recordsToCreate.AddRange(sourceGroup);
                    continue;
                }

                // Only the date part of scheduledstart is compared, so within one series a source
                // appointment at 09:00 and a target appointment at 14:00 on the same day count as
                // a match.
                var targetGroupIndex = targetIndex[sourceGroup.Key].ToLookup(record => record.GetAttributeValue<DateTime>("scheduledstart").Date, record => record);
                foreach (var sourceRecord in sourceGroup)
                {
                    var sourceDate = sourceRecord.GetAttributeValue<DateTime>("scheduledstart").Date;
                    if (!targetGroupIndex.Contains(sourceDate))
                    {
                        recordsToCreate.Add(sourceRecord);
                        continue;
                    }

                    // When several target appointments share that date, the source record is
                    // mapped to the first one, so later source records on the same date map to
                    // that same target.
                    await RecordMappingCollection.Mapping.Add(new RecordMapping(_itemEntityName, _itemEntityName, sourceRecord.Id, targetGroupIndex[sourceDate].First().Id));
                }
                _compareTracker.IncrementCurrent();
            }

            foreach (var targetGroup in targetIndex)
            {
                // Target series with no source counterpart are counted as compared but left
                // untouched; deletions happen only inside series that exist on both sides.
                if (!sourceIndex.Contains(targetGroup.Key))
                {
                    _compareTracker.IncrementCurrent();
                    continue;
                }

                var sourceGroupIndex = sourceIndex[targetGroup.Key].ToLookup(record => record.GetAttributeValue<DateTime>("scheduledstart").Date, record => record);
                foreach (var targetRecord in targetGroup)
                {
                    var targetDate = targetRecord.GetAttributeValue<DateTime>("scheduledstart").Date;
                    if (!sourceGroupIndex.Contains(targetDate))
                    {
                        // A target appointment whose date has no source appointment in the same
                        // series is queued for deletion.
                        recordsToDelete.Add(targetRecord.ToEntityReference());
                        continue;
                    }
                }
            }

            Tracing.Trace("recordsToCreate", 1, TracingCategory.Values, correlationId, recordsToCreate);
            Tracing.Trace("recordsToDelete", 1, TracingCategory.Values, correlationId, recordsToDelete);

            _compareTracker.Status = ProcessStatus.Finished;
            
            _createTracker.Status = ProcessStatus.Running;
            // Creates and deletes share this tracker, so its total counts both lists.
            _createTracker.Total = recordsToCreate.Count + recordsToDelete.Count;

            // These names are checked after mapping and filtering; a record that lacks any of them
            // is not sent to the target.
            var targetSystemRequiredAttributes = Helpers.GetSystemRequiredAttributeNames(sourceEntityMetadata, targetEntityMetadata);
            Tracing.Trace("targetSystemRequiredAttributes", 1, TracingCategory.Values, correlationId, targetSystemRequiredAttributes);

            foreach (var record in recordsToCreate)
            {
                var recordCorrelationId = $"{correlationId}_{record.Id}";
                Microsoft.Xrm.Sdk.Messages.CreateRequest createRequest;
                try
                {
                    // For each extra option-set attribute that is not system-required, a value
                    // present on the record is removed and an absent one is added as an explicit
                    // null.
                    foreach (var attributeName in additionalOptionSetAttributes)
                    {
                        if (targetSystemRequiredAttributes.Contains(attributeName))
                        {
                            continue;
                        }
                        if (record.Contains(attributeName))
                        {
                            record.Attributes.Remove(attributeName);
                        }
                        else
                        {
                            record[attributeName] = null;
                        }
                    }

                    // A null result from mapping means the record is skipped without an error,
                    // though it still advances the create tracker.
                    var createRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(record, _itemEntityName, (await _source.MetadataCache.GetEntityMetadata(_itemEntityName)).PrimaryIdAttribute);
                    
                    Tracing.Trace("createRecord", 3, TracingCategory.Values, recordCorrelationId, createRecord);

                    if (createRecord == null)
                    {
                        _createTracker.IncrementCurrent();
                        continue;
                    }

                    // Conversions read from the original source record and write into the mapped
                    // record.
                    if (Converter.ConverterManager.HasConversions(record, createRecord.LogicalName))
                    {
                        await Converter.ConverterManager.ConvertAttributes(record, createRecord, Converter.ConverterManager.GetContext(_source, _target), Tracing);
                    }
                    
                    var filteredTargetRecord = Helpers.FilterEntityReference(createRecord, Tracing, recordCorrelationId);

                    Tracing.Trace("filteredTargetRecord", 3, TracingCategory.Values, recordCorrelationId, filteredTargetRecord);

                    var missingRequiredAttributes = targetSystemRequiredAttributes.Except(filteredTargetRecord.Attributes.Keys).ToList();

                    Tracing.Trace("missingRequiredAttributes", 3, TracingCategory.Values, recordCorrelationId, missingRequiredAttributes);

                    // A record missing required fields is logged, alerted and published to the
                    // RecordNotCreated channel, then counted as done without being sent.
                    if (missingRequiredAttributes.Any())
                    {
                        var errorMessage = $"{_itemEntityName} with id {filteredTargetRecord.Id} is missing the systemrequired fields {string.Join(", ", missingRequiredAttributes)}";

                        Tracing.Trace(errorMessage, 3, TracingCategory.Error, recordCorrelationId);
                        EntityProgressTracker.Alert(errorMessage);
                        ErrorLog.AddError(new CtoError(errorMessage)
                        {
                            RequestName = "Create",
                            ItemReference = record.ToEntityReference()
                        });
                        await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated")).Add(filteredTargetRecord.ToEntityReference());
                        _createTracker.IncrementCurrent();

                        Tracing.Trace("missing required fields -> skipping", 3, TracingCategory.Timing, recordCorrelationId);
                        continue;
                    }

                    // CreateRecord only returns the request here; it is sent to the target when
                    // the batcher is given it below.
                    createRequest = await _target.CreateRecord(filteredTargetRecord);
                }
                catch (LowDiskSpaceException) { throw; }
                catch (System.Exception e)
                {
                    // LowDiskSpaceException is rethrown above and ends the whole process, while
                    // any other failure while preparing one record is logged against that record
                    // and the loop moves on.
                    EntityProgressTracker.Alert($"Error trying to Create a Record: {e}");
                    Tracing.Trace("Error preparing the Create Record", 1, TracingCategory.Values, recordCorrelationId, e);
                    ErrorLog.AddError(new CtoError(e)
                    {
                        RequestName = "Create",
                        ItemReference = record.ToEntityReference()
                    });
                    _createTracker.IncrementCurrent();
                    continue;
                }
                await _batcher.AddAsync(createRequest, _createTracker);
            }

            // Deletes are queued only after every create has been queued, so they follow the
            // creates in the same batch stream.
            foreach (var recordReference in recordsToDelete)
            {
                await _batcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.DeleteRequest() { Target = recordReference }, _createTracker);
            }

            // Finish sends whatever is still buffered and must run before the trackers are marked
            // finished.
            await _batcher.Finish(_createTracker);

            _createTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
