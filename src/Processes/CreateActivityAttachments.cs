/*
 * Copies activity attachment records from a source CRM to a target CRM, creating only those with
 * no matching target record. Process reads source and target records concurrently, diffs them with
 * a comparer and saves the counts. It then splits the missing ids into partitions and runs up to
 * _taskCount of them at once. Each partition re-reads the full source records, maps them, strips
 * some attributes and queues create requests into the shared _batchHandler, which is flushed once
 * all partitions finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using CrmToOnline.Utility;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Processes
{
    public sealed class CreateActivityAttachments : CtoProcess
    {
        const string EntityName = "activitymimeattachment";
        readonly SourceCrmConnection _source;
        readonly TargetCrmConnection _target;
        readonly ProgressTracker _getSourceTracker;
        readonly ProgressTracker _getTargetTracker;
        readonly ProgressTracker _compareTracker;
        readonly ProgressTracker _creatAttachmentsTracker;
        readonly BatchHandler _batchHandler;
        /// <summary>
        /// Number of ids handed to each CreateAttachmentPartition call.
        /// </summary>
        readonly int _partitionSize;
        /// <summary>
        /// Upper bound on how many partitions run concurrently.
        /// </summary>
        readonly int _taskCount;
        readonly bool _attachmentExtractorSupport;
        readonly Counter _counter;

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, "CreateActivityAttachments");
            EntityMetadata sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(EntityName);
            EntityMetadata targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(EntityName);

            QueryExpression getSourceQuery = Helpers.GetCreateSourceQuery(sourceEntityMetadata, targetEntityMetadata);
            // The global flag turns filename filtering on; the instance flag then picks the side.
            // When true, only files whose name contains ".ptm_" are read; when false, only files
            // whose name does not.
            if (Configuration.AttachmentExtractorSupport)
            {
                getSourceQuery.Criteria.AddCondition("filename", _attachmentExtractorSupport ? ConditionOperator.Like : ConditionOperator.NotLike, "%.ptm_%");
            }

            Task<ChangeInformationCollection> getSourceRecords = _source.RetrieveRecords(getSourceQuery, _getSourceTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    // The totals are set only after retrieval completes, so the tracker shows the
                    // real record count.
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    return new ChangeInformationCollection(task.Result, _source.EntityInformation);
                });

            QueryExpression getTargetQuery = Helpers.GetCreateTargetQuery(sourceEntityMetadata, targetEntityMetadata);
            Task<ChangeInformationCollection> getTargetRecords = _target.RetrieveRecords(getTargetQuery, _getTargetTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    return new ChangeInformationCollection(task.Result.CompensateModifiedOnForDemo(), _target.EntityInformation);
                });
            // Both retrievals run in parallel, so the two awaits that follow return
            // already-finished results.
            await Task.WhenAll(getSourceRecords, getTargetRecords);
            ChangeInformationCollection sourceCollection = await getSourceRecords;
            Tracing.Trace("sourceCollection", 1, TracingCategory.Values, "CreateActivityAttachments", sourceCollection);
            ChangeInformationCollection targetCollection = await getTargetRecords;
            Tracing.Trace("targetCollection", 1, TracingCategory.Values, "CreateActivityAttachments", targetCollection);

            _compareTracker.Total = sourceCollection.Count;
            _compareTracker.Status = ProcessStatus.Running;
            // Except keeps source entries with no equal target entry under
            // ChangeInformationComparer. It also collapses source entries that the comparer treats
            // as equal, so each id is transferred at most once.
            List<Guid> toTransfer = sourceCollection.Values
                .Except(targetCollection.Values, new ChangeInformationComparer())
                .Select(c => c.Id)
                .ToList();
            Tracing.Trace("toTransfer", 1, TracingCategory.Values, "CreateActivityAttachments", toTransfer);

            // The diff is computed in a single step, so progress jumps straight to the full source
            // count.
            _compareTracker.IncrementCurrent(sourceCollection.Count);
            _compareTracker.Status = ProcessStatus.Finished;

            _counter.SetCounter(EntityName, CrmHerkunft.Target, targetCollection.Count);
            _counter.SetCounter(EntityName, CrmHerkunft.Source, sourceCollection.Count);
            _counter.SaveData();

            _creatAttachmentsTracker.Total = toTransfer.Count;
            _creatAttachmentsTracker.Status = ProcessStatus.Running;

            // The list is seeded with _taskCount completed tasks so the first partitions start
            // immediately, giving a sliding window. For example, with 3 tasks and 10 partitions,
            // partitions 1–3 start at once, and partition 4 waits until any of them ends.
            List<Task> openTasks = Enumerable.Range(0, _taskCount).Select(i => Task.CompletedTask).ToList();
            foreach (IEnumerable<Guid> transferPartition in toTransfer.Partition(_partitionSize))
            {
                Task finishedTask = await Task.WhenAny(openTasks);
                openTasks.Remove(finishedTask);
                // Awaiting the finished task rethrows any exception from its partition, which
                // stops further scheduling.
                await finishedTask;
                openTasks.Add(CreateAttachmentPartition(transferPartition));
            }
            await Task.WhenAll(openTasks);
            // Finish sends any requests still held by the batch handler after the last partition
            // has queued its work.
            await _batchHandler.Finish(_creatAttachmentsTracker);
            _creatAttachmentsTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, "CreateActivityAttachments");
        }

        private async Task CreateAttachmentPartition(IEnumerable<Guid> guids)
        {
            List<Guid> attachmentIds = guids.ToList();
            // The first id in "N" format (32 digits, no hyphens) gives each partition its own
            // trace key; an empty partition yields the all-zero Guid.
            string traceKey = $"CreateActivityAttachments_{attachmentIds.FirstOrDefault():N}";

            Tracing.Trace("Start", 1, TracingCategory.Timing, traceKey);
            Tracing.Trace("attachmentIds", 1, TracingCategory.Values, traceKey, attachmentIds);

            EntityMetadata sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(EntityName);
            EntityMetadata targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(EntityName);
            QueryExpression source = Helpers.GetUpdateSourceQuery(sourceEntityMetadata, targetEntityMetadata);
            if (_attachmentExtractorSupport)
            {
                // With extractor support on, the body column is not read, so created records carry
                // no attachment body from the source.
                source.ColumnSet.Columns.Remove("body");
            }
            // Each partition re-reads its records with the update-query columns, limited to its
            // own ids.
            List<Entity> collection = await _source.RetrieveRecords(source, retryExecutionHandler: HandleRetryExecution, guids: attachmentIds);
            Tracing.Trace("collection", 2, TracingCategory.Values, traceKey, collection);

            foreach (Entity entity in collection)
            {
                Entity createRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(entity, EntityName, "activitymimeattachmentid");
                Tracing.Trace("createRecord - complete", 2, TracingCategory.Values, $"{traceKey}_{entity.Id:N}", createRecord);

                // An unmappable record still counts as processed so the tracker total is reached.
                if (createRecord == null)
                {
                    _creatAttachmentsTracker.IncrementCurrent();
                    continue; //Step next Attachment
                }

                // Only attributes actually present are removed, so records lacking some of them
                // pass through unchanged.
                new[] { "activitymimeattachmentidunique", "attachmentid", "activityid" }
                    .Where(createRecord.Contains)
                    .ToList()
                    .ForEach(a => createRecord.Attributes.Remove(a));

                Tracing.Trace("createRecord - Attributes removed", 2, TracingCategory.Values, $"{traceKey}_{entity.Id:N}", createRecord);

                // The attribute count before and after FilterEntityReference shows whether any
                // reference was dropped. Any drop means the record is reported instead of created.
                int count = createRecord.Attributes.Count;
                createRecord = Helpers.FilterEntityReference(createRecord, Tracing, $"{traceKey}_{entity.Id:N}");
                Tracing.Trace("createRecord", 2, TracingCategory.Values, $"{traceKey}_{entity.Id:N}", createRecord);

                if (count == createRecord.Attributes.Count)
                {
                    BatchHandler batchHandler = _batchHandler;
                    // CreateRecord returns a request rather than executing it, and the batch
                    // handler sends it in a batch later.
                    CreateRequest request = await _target.CreateRecord(createRecord);

                    await batchHandler.AddAsync(request, _creatAttachmentsTracker);
                }
                else
                {
                    // The German message states that the record is not created because at least
                    // one required field is missing. It goes to the progress alert, to the error
                    // log as a "Create" error with the record reference, and to the error trace.
                    string message = $"{createRecord.LogicalName} mit ID {createRecord.Id} wird nicht angelegt, da mindestens 1 Pflichtfeld nicht vorhanden ist.";
                    EntityProgressTracker.Alert(message);
                    ErrorLog.AddError(new CtoError(message) { RequestName = "Create", ItemReference = createRecord.ToEntityReference() });
                    Tracing.Trace(message, 1, TracingCategory.Error, $"{traceKey}_{entity.Id:N}");
                }
            }
        }
    }
}
