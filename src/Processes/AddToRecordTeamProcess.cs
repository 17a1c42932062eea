/*
 * Copies access-team memberships, meaning a user, a record and a team template, from a source CRM
 * to a target CRM. Process loads the connections from the source and then the target, calls
 * MapItems on the source collection, and keeps the source pairs missing from a comparer-based set
 * of target pairs. It then extends target privileges for the entity types involved, apart from
 * systemuser, and queues one AddUserToRecordTeam request per pair through the batcher. Users the
 * mapping marks as disabled in the target are logged as errors instead of being sent. After the
 * batcher finishes, the privileges that were granted are removed again. No last-update timestamp
 * or counter is used, so each run compares the full sets.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public sealed class AddToRecordTeamProcess : CtoProcess
    {
        /// <summary>
        /// Used for tracing and for the batcher, while the base constructor receives "AccessTeam".
        /// </summary>
        public override string Name => "Accessteam_Association";

        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _addToRecordTeamTracker;
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly BatchHandler _batcher;

        public AddToRecordTeamProcess(SourceCrmConnection source, TargetCrmConnection target)
            : base(CtoStage.Associate, "AccessTeam")
        {
            _getSourceTracker = new ProgressTracker("Source - Retrieving Records");
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records");
            _compareTracker = new ProgressTracker("Compare Records");
            _addToRecordTeamTracker = new ProgressTracker("Target - Set accessteams", null, null, 0);
            _source = source;
            _target = target;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("Accessteams", _getSourceTracker, _getTargetTracker, _addToRecordTeamTracker);
            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, Name);

            _batcher = new BatchHandler(Stage, Name, target, HandleRetryExecution);
            // The tracker handler is registered alongside the error handler. Skipped disabled
            // users never reach the batcher, so the loop advances the tracker for them itself.
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_addToRecordTeamTracker);
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            _getSourceTracker.Status = ProcessStatus.Running;
            _getTargetTracker.Status = ProcessStatus.Running;
            EntityProgressTracker.Status = ProcessStatus.Running;

            // The source load is awaited before the target load begins, so the two retrievals run
            // one after the other.
            var sourceCollection = await _source.GetAccessTeamConnections(_getSourceTracker)
                .ContinueWith(task =>
                {
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;

                    return task.Result;
                });
            Tracing.Trace("sourceCollection", 3, TracingCategory.Timing, Name, sourceCollection);

            var targetCollection = await _target.GetAccessTeamConnections(_getTargetTracker)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;

                    return task.Result;
                });
            Tracing.Trace("targetCollection", 3, TracingCategory.Timing, Name, targetCollection);
            await sourceCollection.MapItems();
            Tracing.Trace("targetCollection - Mapped", 3, TracingCategory.Timing, Name, targetCollection);

            // Each item in the two loops advances the tracker once, so the total is the sum of
            // both counts.
            _compareTracker.Total = sourceCollection.Count + targetCollection.Count;
            _compareTracker.Status = ProcessStatus.Running;
            var targetSet = new System.Collections.Generic.HashSet<RelationshipInformation>(new RelationshipInformationComparer());
            foreach (var targetRelation in targetCollection)
            {
                _compareTracker.IncrementCurrent();
                targetSet.Add(targetRelation);
            }

            // Only source pairs absent from the target set are kept, and duplicates collapse under
            // the same comparer.
            var relationShipsToAdd = new System.Collections.Generic.HashSet<RelationshipInformation>(new RelationshipInformationComparer());
            foreach (var sourceRelation in sourceCollection)
            {
                _compareTracker.IncrementCurrent();
                if (targetSet.Contains(sourceRelation))
                    continue;

                relationShipsToAdd.Add(sourceRelation);
            }
            Tracing.Trace("relationShipsToAdd", 3, TracingCategory.Timing, Name, relationShipsToAdd);

            _compareTracker.Status = ProcessStatus.Finished;

            // Example: pairs (systemuser, account), (systemuser, opportunity) and (systemuser,
            // account) give [account, opportunity]. Both ends are collected, and systemuser is
            // dropped.
            var entityNames = relationShipsToAdd
                .SelectMany(ri => new[] { ri.Reference1.LogicalName, ri.Reference2.LogicalName })
                .Distinct()
                .Where(s => s != "systemuser")
                .ToList();
            Tracing.Trace("entityNames", 3, TracingCategory.Timing, Name, entityNames);

            // The returned ids are kept so that exactly these privileges can be revoked after the
            // requests have run.
            var privilegeIds = await _target.ExtendPrivileges(entityNames);
            Tracing.Trace("privilegeIds", 3, TracingCategory.Timing, Name, privilegeIds);

            _addToRecordTeamTracker.Status = ProcessStatus.Running;
            _addToRecordTeamTracker.Total = relationShipsToAdd.Count;

            foreach (var information in relationShipsToAdd)
            {

                Tracing.Trace("information", 5, TracingCategory.Timing, Name, information);
                // Reference1 is the user, as the request below uses its Id as SystemUserId, and
                // Reference2 is the record. The lookup checks the user's state on the target side.
                if (RecordMappingCollection.Mapping.IsUserDisabled(information.Reference1.Id, Direction.Target))
                {
                    var error = new ResponseTupel("User is disabled and can not be added to access team.")
                    {
                        ItemReference = information.Reference1,
                        ItemReference2 = information.Reference2,
                        RequestName = "AddUserToRecordTeam"
                    };
                    EntityProgressTracker.Alert(await error.ToString(true, false));
                    Tracing.Trace(await error.ToString(true, false), 1, TracingCategory.Error, $"{Name}_{information.Reference1.Id}_{information.Reference2.Id}");
                    ErrorLog.AddError(error);
                    _addToRecordTeamTracker.IncrementCurrent();
                }
                else
                {
                    // The teamtemplateid attribute is cast to EntityReference. A value of another
                    // type throws InvalidCastException, and a null value throws when Id is read.
                    await _batcher.AddAsync(new AddUserToRecordTeamRequest
                    {
                        Record = information.Reference2,
                        SystemUserId = information.Reference1.Id,
                        TeamTemplateId = ((EntityReference)information.ExtendedAttributes["teamtemplateid"]).Id
                    }, _addToRecordTeamTracker);
                }
            }

            await _batcher.Finish(_addToRecordTeamTracker);

            Tracing.Trace(Name + " completed", 1, TracingCategory.Timing, Name);

            // The removal comes after Finish so the extended privileges stay in place while the
            // queued requests execute.
            await _target.RemovePrivileges(privilegeIds);

            _addToRecordTeamTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }
    }
}
