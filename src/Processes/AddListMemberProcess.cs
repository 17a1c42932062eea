/*
 * Copies marketing list memberships from a source CRM to a target CRM, adding only the list–member
 * pairs the target does not already have. The constructor sets up four progress trackers and a
 * batch handler whose completion events both report errors and record whether any batch faulted.
 * Process reads both sides since the stored last-update time, calls MapItems on the source
 * collection, and keeps the source pairs missing from a comparer-based set of target pairs. These
 * are grouped by list into one add-members request each and sent through the batcher. The
 * last-update time advances only when no batch faulted.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public class AddListMemberProcess : CtoProcess
    {
        private const string ProcessName = "AddListmembers";
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _associateTracker;
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly Microsoft.Xrm.Sdk.Metadata.ManyToManyRelationshipMetadata _listMembers;
        private readonly BatchHandler _batcher;
        /// <summary>
        /// Captured when the object is built, before any retrieval, and later stored as the new
        /// last-update time, so the next run's window starts no later than this run's reads began.
        /// </summary>
        private readonly DateTime _restartDate = DateTime.UtcNow;
        private readonly Counter _counter;
        /// <summary>
        /// Written only by the BatchCompleted handler below and read at the end of Process to
        /// decide whether the timestamp may advance.
        /// </summary>
        private bool _errorOnUpdate = false;

        public AddListMemberProcess(SourceCrmConnection source, TargetCrmConnection target, Microsoft.Xrm.Sdk.Metadata.ManyToManyRelationshipMetadata listMembers, Counter counter)
            : base(CtoStage.Associate, ProcessName)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, ProcessName);
            _source = source;
            _target = target;
            _counter = counter;
            _listMembers = listMembers;

            _getSourceTracker = new ProgressTracker("Source - Retrieving Records", null, _counter.GetLastUpdate("listmember"));
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records", null, _counter.GetLastUpdate("listmember"));
            _compareTracker = new ProgressTracker("Comparing Records");
            _associateTracker = new ProgressTracker("Target - Adding Listmembers", null, null, 0);

            EntityProgressTracker = new EntityProgressTracker("Listmembers", _getSourceTracker, _getTargetTracker, _compareTracker, _associateTracker);

            _batcher = new BatchHandler(Stage, ProcessName, target, HandleRetryExecution);
            _batcher.BatchCompleted += new BatchCompletedHandlerFactory(Tracing, ProcessName)
                .GetErrorHandler(EntityProgressTracker);
            // The OR keeps the flag set: once any batch reports HasFault it stays true for this
            // instance, even if later batches succeed.
            _batcher.BatchCompleted += (_, eventArgs) => _errorOnUpdate = _errorOnUpdate || eventArgs.HasFault;
            Tracing.Trace("End", 1, TracingCategory.Timing, ProcessName);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, ProcessName);

            var countSource = _counter.GetCounter("listmember", CrmHerkunft.Source);
            Tracing.Trace("countSource", 1, TracingCategory.Timing, ProcessName, countSource);

            // The same timestamp filters both retrievals, so source and target are compared over
            // the same window.
            var lastModifiedOn = _counter.GetLastUpdate("listmember");
            Tracing.Trace("lastModifiedOn", 1, TracingCategory.Timing, ProcessName, lastModifiedOn);

            _getSourceTracker.Status = ProcessStatus.Running;
            _getTargetTracker.Status = ProcessStatus.Running;
            EntityProgressTracker.Status = ProcessStatus.Running;

            // The source retrieval is started but not awaited before the target one is set up, so
            // both run at the same time. Reading task.Result inside the continuation rethrows a
            // failed retrieval, which then surfaces when the task is awaited.
            var getSourceRecords = _source.RetrieveRecords(
                    await _source.CreateFetchForRelationship(_listMembers),
                    _getSourceTracker,
                    HandleRetryExecution,
                    lastUpdate: lastModifiedOn
                ).ContinueWith(task =>
                {
                    var res = new RelationshipInformationCollection(task.Result, _listMembers);
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;

                    _counter.SetCounter("listmember", CrmHerkunft.Source, task.Result.Count);

                    return res;
                });

            var getTargetRecords = _target.RetrieveRecords
                (
                    await _target.CreateFetchForRelationship(_listMembers),
                    _getTargetTracker,
                    HandleRetryExecution,
                    lastUpdate: lastModifiedOn
                ).ContinueWith(task =>
                {
                    var res = new RelationshipInformationCollection(task.Result, _listMembers);
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    _counter.SetCounter("listmember", CrmHerkunft.Target, task.Result.Count);

                    return res;
                });

            var source = await getSourceRecords;
            Tracing.Trace("source", 2, TracingCategory.Timing, ProcessName, source);
            // Only the source items are mapped, and the target task is awaited only afterwards, so
            // the target retrieval can keep running during mapping.
            await source.MapItems();
            Tracing.Trace("source - Mapped", 2, TracingCategory.Timing, ProcessName, source);
            var target = await getTargetRecords;
            Tracing.Trace("target", 2, TracingCategory.Timing, ProcessName, target);

            // Each item in the two loops below advances the tracker once, e.g. 300 source plus 200
            // target pairs gives a total of 500.
            _compareTracker.Total = source.Count + target.Count;
            _compareTracker.Status = ProcessStatus.Running;

            // Equality comes from RelationshipInformationComparer, so duplicate target pairs
            // collapse into one entry.
            var targetSet = new HashSet<RelationshipInformation>(new RelationshipInformationComparer());
            foreach (var targetRelation in target)
            {
                _compareTracker.IncrementCurrent();
                targetSet.Add(targetRelation);
            }

            // Example: source (L1,A), (L1,B), (L2,A) against target (L1,A) leaves (L1,B) and
            // (L2,A). Being a set, repeated source pairs are queued once.
            var insertableCollection = new HashSet<RelationshipInformation>(new RelationshipInformationComparer());
            foreach (var sourceRelation in source)
            {
                _compareTracker.IncrementCurrent();
                if (targetSet.Contains(sourceRelation))
                    continue;

                insertableCollection.Add(sourceRelation);
            }
            Tracing.Trace("insertableCollection", 2, TracingCategory.Timing, ProcessName, insertableCollection);

            _compareTracker.Status = ProcessStatus.Finished;
            _associateTracker.Status = ProcessStatus.Running;
            _associateTracker.Total = insertableCollection.Count;

            // Reference1 is the list and Reference2 the member, so the example yields one request
            // for L1 with [B] and one for L2 with [A]. The tracker advances by member count,
            // matching Total, which counts pairs rather than requests.
            foreach (var listToInsert in insertableCollection.GroupBy(r => r.Reference1.Id))
            {
                Tracing.Trace("List Id", 3, TracingCategory.Timing, $"{ProcessName}_{listToInsert.Key}", listToInsert.Key);
                Tracing.Trace("List Member Count", 3, TracingCategory.Timing, $"{ProcessName}_{listToInsert.Key}", listToInsert.Count());
                Tracing.Trace("List Members", 5, TracingCategory.Timing, $"{ProcessName}_{listToInsert.Key}", listToInsert);

                var request = new AddListMembersListRequest
                {
                    ListId = listToInsert.Key,
                    MemberIds = listToInsert.Select(ri => ri.Reference2.Id).ToArray(),
                };

                Tracing.Trace("request", 4, TracingCategory.Timing, $"{ProcessName}_{listToInsert.Key}", request);

                await _batcher.AddAsync(request, _associateTracker);

                _associateTracker.IncrementCurrent(listToInsert.Count());
            }

            // Finish is awaited before _errorOnUpdate is read, so faults reported for the final
            // batches can count.
            await _batcher.Finish(_associateTracker);

            Tracing.Trace("AddListmembers completed", 1, TracingCategory.Timing, ProcessName);
            _associateTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("_errorOnUpdate", 1, TracingCategory.Timing, ProcessName, _errorOnUpdate);
            // On a fault the old timestamp stays, so the next run reads the same window again and
            // the set comparison skips pairs that were already added.
            if (!_errorOnUpdate)
            {
                _counter.SetLastUpdate("listmember", _restartDate);
            }

            Tracing.Trace("End", 1, TracingCategory.Timing, ProcessName);
        }
    }
}
