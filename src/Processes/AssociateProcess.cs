/*
 * Copies the links of one many-to-many relationship that exist in the source but not yet in the
 * target, and adds nothing else. The constructor builds four progress trackers and registers
 * handlers on the batch handler, one of which records whether any batch faulted. Process reads
 * both sides' intersect rows with tasks that overlap, maps the source rows, and finds missing
 * pairs with a hash set. It turns them into requests chosen by the intersect entity, with role
 * privileges also replaced where they differ. It sends the requests through the batcher and stores
 * a new last-update time only when no batch reported a fault.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using static CrmToOnline.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Copies the links of one N:N relationship from the source to the target
    /// </summary>
    public class AssociateProcess : CtoProcess
    {
        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _associateTracker;
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly ManyToManyRelationshipMetadata _sourceRelationship;
        private readonly ManyToManyRelationshipMetadata _targetRelationship;
        private readonly BatchHandler _batcher;
        /// <summary>
        /// Taken when the process is built, before any record is read, and saved as the next
        /// last-update time only after a run without faults, so the next run's window starts no
        /// later than this run's reads.
        /// </summary>
        private readonly DateTime _restartDate = DateTime.UtcNow;
        private readonly Counter _counter;
        /// <summary>
        /// Only ever switched on: the handler ORs each batch's fault into it, so a clean batch
        /// after a faulty one cannot clear it.
        /// </summary>
        private bool _errorOnAssociate;

        public AssociateProcess(SourceCrmConnection source, TargetCrmConnection target, ManyToManyRelationshipMetadata sourceRelationship,
            ManyToManyRelationshipMetadata targetRelationship, Counter counter, CtoStage stage)
            : base(stage, "Associate", sourceRelationship.SchemaName)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            Tracing.Trace("sourceRelationship", 1, TracingCategory.Parameters, Name, sourceRelationship.SchemaName);
            Tracing.Trace("targetRelationship", 1, TracingCategory.Parameters, Name, targetRelationship.SchemaName);
            _source = source;
            _target = target;
            _counter = counter;
            _sourceRelationship = sourceRelationship;
            _targetRelationship = targetRelationship;

            // A stored last-update time means only changed rows will be fetched, so the retrieval
            // trackers get that time instead of the record count that the previous full read
            // stored.
            var lastUpdate = _counter.GetLastUpdate(Name);
            _getSourceTracker = new ProgressTracker("Source - Retrieving Records", lastUpdate == null ? _counter.GetCounter(Name, CrmHerkunft.Source) : null, lastUpdate);
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records", lastUpdate == null ? _counter.GetCounter(Name, CrmHerkunft.Target) : null, lastUpdate);
            _compareTracker = new ProgressTracker("Comparing Records");
            // Its total is set in Process from the number of requests built, once that is known.
            _associateTracker = new ProgressTracker("Target - Associating Records", null, null, 0);

            EntityProgressTracker = new EntityProgressTracker($"{Name} [{_targetRelationship.IntersectEntityName}]", _getSourceTracker, _getTargetTracker, _compareTracker, _associateTracker);

            var batchCompletedFactory = new BatchCompletedHandlerFactory(Tracing, Name);
            // The handlers below are added in this order, so for each completed batch the tracker,
            // statistics and error handlers run before the fault flag is updated.
            _batcher = new BatchHandler(Stage, "Associate " + Name, target, HandleRetryExecution);
            _batcher.BatchCompleted += batchCompletedFactory.GetTrackerHandler(_associateTracker);
            _batcher.BatchCompleted += batchCompletedFactory.GetStatisticsHandler(_targetRelationship.IntersectEntityName);
            _batcher.BatchCompleted += batchCompletedFactory.GetErrorHandler(EntityProgressTracker, _targetRelationship.IntersectEntityName);
            _batcher.BatchCompleted += (_, eventArgs) => _errorOnAssociate |= eventArgs.HasFault;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            // A skipped relationship returns before Stats.Start, so there is no Stats.End to pair
            // with it.
            if (Configuration.SkipEntities.Contains(_sourceRelationship.IntersectEntityName))
            {
                Tracing.Trace("End - Entity skipped", 1, TracingCategory.Timing, Name);
                return;
            }

            EntityProgressTracker.Status = ProcessStatus.Running;
            await Stats.Start(_targetRelationship.IntersectEntityName, _target, "Associate");

            var lastUpdate = _counter.GetLastUpdate(Name);
            // A "*" entry forces a full read of every relationship, not only the one named.
            if (Configuration.ForceUpdateEntities.Contains(_sourceRelationship.IntersectEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {Name} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, Name, lastUpdate);
                lastUpdate = null;
            }
            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, Name, lastUpdate);

            _getSourceTracker.Status = ProcessStatus.Running;
            _getTargetTracker.Status = ProcessStatus.Running;

            // The source retrieval task is started before the target fetch is built and retrieved,
            // so both reads can overlap; if a retrieval faults, task.Result rethrows inside the
            // continuation and the awaited task faults too.
            var getSourceRecords = _source.RetrieveRecords(await _source.CreateFetchForRelationship(_sourceRelationship, lastUpdate), _getSourceTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    // The stored count is what the constructor of the next run passes to the
                    // tracker when there is no last-update time.
                    _counter.SetCounter(Name, CrmHerkunft.Source, task.Result.Count);
                    return task.Result;
                });

            var getTargetRecords = _target.RetrieveRecords(await _target.CreateFetchForRelationship(_targetRelationship, lastUpdate), _getTargetTracker, HandleRetryExecution)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    _counter.SetCounter(Name, CrmHerkunft.Target, task.Result.Count);
                    return task.Result;
                });

            var sourceRecords = await getSourceRecords;
            var source = new RelationshipInformationCollection(sourceRecords, _sourceRelationship);
            Tracing.Trace("source", 2, TracingCategory.Values, Name, source);
            // Only the source side is mapped, so its rows can be matched by
            // RelationshipInformationComparer against target rows taken as they were read.
            await source.MapItems();
            Tracing.Trace("source - Mapped", 2, TracingCategory.Values, Name, source);
            var targetRecords = await getTargetRecords;
            var target = new RelationshipInformationCollection(targetRecords, _targetRelationship);
            Tracing.Trace("target", 2, TracingCategory.Values, Name, target);

            // Each target row and each source row increments once, so the tracker ends at its
            // total: 3 target and 5 source rows give a total of 8.
            _compareTracker.Total = source.Count + target.Count;
            _compareTracker.Status = ProcessStatus.Running;

            // Duplicate target pairs collapse into one set entry; target pairs absent from the
            // source are never removed.
            var targetSet = new HashSet<RelationshipInformation>(new RelationshipInformationComparer());
            foreach (var targetRelation in target)
            {
                _compareTracker.IncrementCurrent();
                targetSet.Add(targetRelation);
            }

            var insertableCollection = new List<RelationshipInformation>();
            foreach (var sourceRelation in source)
            {
                _compareTracker.IncrementCurrent();
                if (!targetSet.Contains(sourceRelation))
                {
                    insertableCollection.Add(sourceRelation);
                }
            }
            Tracing.Trace("insertableCollection", 2, TracingCategory.Values, Name, insertableCollection);
            _compareTracker.Status = ProcessStatus.Finished;

            var requests = new List<OrganizationRequest>();
            switch (_targetRelationship.IntersectEntityName)
            {
                case "roleprivileges":
                    // roles whose privileges differ get the privileges of the source, the others get the missing ones added
                    var targetRoles = RolePrivileges.CreateRolePrivileges(targetRecords).ToDictionary(item => item.Role.Id);
                    var replacedRoleIds = new HashSet<Guid>();
                    foreach (var sourceRole in RolePrivileges.CreateRolePrivileges(sourceRecords))
                    {
                        // Source roles without a mapped target role, or whose mapped role was not
                        // among the target rows read, are left alone, as are roles whose
                        // privileges already equal the target's.
                        var targetRoleReference = await RecordMappingCollection.Mapping.Map(sourceRole.Role, true);
                        if (targetRoleReference == null || !targetRoles.TryGetValue(targetRoleReference.Id, out var targetRole) || sourceRole.Equals(targetRole))
                        {
                            continue;
                        }

                        // The request is built from the source role, so its role id is overwritten
                        // with the mapped target id.
                        var replaceRequest = sourceRole.ToRequest();
                        replaceRequest.RoleId = targetRoleReference.Id;
                        requests.Add(replaceRequest);
                        replacedRoleIds.Add(targetRoleReference.Id);
                    }
                    Tracing.Trace("replacedRoleIds", 2, TracingCategory.Values, Name, replacedRoleIds);

                    // Each missing pair yields one request or null. Nulls and roles already being
                    // replaced are dropped, and the rest are merged into one request per role with
                    // duplicate privileges removed by RolePrivilegeComparer. For example, three
                    // pairs for role R carrying privileges A, B and A give one request for R with
                    // A and B.
                    var addRequests = await Task.WhenAll(insertableCollection.Select(item => item.ToAddPrivilegesRoleRequest(_target)));
                    requests.AddRange(addRequests
                        .Where(request => request != null && !replacedRoleIds.Contains(request.RoleId))
                        .GroupBy(request => request.RoleId)
                        .Select(group => new AddPrivilegesRoleRequest
                        {
                            RoleId = group.Key,
                            Privileges = group.SelectMany(request => request.Privileges).Distinct(new RolePrivilegeComparer()).ToArray()
                        }));
                    break;

                case "campaignitem":
                    requests.AddRange(insertableCollection.Select(item => item.ToCampaignRequest()));
                    break;

                case "campaignactivityitem":
                    requests.AddRange(insertableCollection.Select(item => item.ToCampaignActivityRequest()));
                    break;

                // The relationship name of the request is set to the target's, because the source
                // metadata can name the relationship differently.
                default:
                    foreach (var item in insertableCollection)
                    {
                        var request = item.ToRequest();
                        request.Relationship.SchemaName = _targetRelationship.SchemaName;
                        requests.Add(request);
                    }
                    break;
            }
            Tracing.Trace("requests", 3, TracingCategory.Values, Name, requests);

            // The total counts requests, not links: a merged privilege request for one role counts
            // once however many privileges it carries.
            _associateTracker.Total = requests.Count;
            _associateTracker.Status = ProcessStatus.Running;

            foreach (var request in requests)
            {
                await _batcher.AddAsync(request, _associateTracker);
            }

            // Finish is needed after the loop to send requests still held in a partly filled
            // batch; the fault flag is only complete after it.
            await _batcher.Finish(_associateTracker);
            _associateTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("_errorOnAssociate", 1, TracingCategory.Values, Name, _errorOnAssociate);
            // After a faulted run the old last-update time stays, so the next run reads the same
            // window again.
            if (!_errorOnAssociate)
            {
                _counter.SetLastUpdate(Name, _restartDate);
            }

            Stats.End(_targetRelationship.IntersectEntityName);
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }
    }
}
