using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using static CrmToOnline.Statistics;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using static CrmToOnline.QueryGenerator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public sealed class ShareRecordsProcess : CtoProcess
    {
        private readonly string _entityName = "principalobjectaccess";
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;

        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _getTargetTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly ProgressTracker _shareTracker;

        private readonly BatchHandler _batcher;
        private readonly Counter _counter;

        public override string Name => "Share";

        public ShareRecordsProcess(SourceCrmConnection source, TargetCrmConnection target, Counter counter) :
            base(CtoStage.Finish, "Share")
        {
            _source = source;
            _target = target;
            _counter = counter;

            var correlationId = _entityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            var lastUpdateOn = _counter.GetLastUpdate(_entityName);
            if (Configuration.ForceUpdateEntities.Contains(_entityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_entityName} -> resetting lastUpdate from {lastUpdateOn}.", 1, TracingCategory.Controllflow, correlationId, lastUpdateOn);
                lastUpdateOn = null;
            }

            Tracing.Trace("lastUpdateOn", 1, TracingCategory.Parameters, correlationId, lastUpdateOn);

            _getSourceTracker = new ProgressTracker("Source - Retrieving Records", lastUpdateOn is null ? _counter.GetCounter(_entityName, CrmHerkunft.Source) : null, lastUpdateOn);
            _getTargetTracker = new ProgressTracker("Target - Retrieving Records", lastUpdateOn is null ? _counter.GetCounter(_entityName, CrmHerkunft.Target) : null, lastUpdateOn);
            _compareTracker = new ProgressTracker("Comparing Records");
            _shareTracker = new ProgressTracker("Sharing Records");
            EntityProgressTracker = new EntityProgressTracker(
                "Share",
                _getSourceTracker,
                _getTargetTracker,
                _compareTracker,
                _shareTracker
            );

            _batcher = new BatchHandler(
                Stage, "Share",
                target,
                HandleRetryExecution);

            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, correlationId);
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_shareTracker, null, "GrantAccess");
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }

        public override async Task Process()
        {
            var correlationId = Name;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            EntityProgressTracker.Status = ProcessStatus.Running;
            _getTargetTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;

            var lastUpdate = _counter.GetLastUpdate(_entityName);
            if (Configuration.ForceUpdateEntities.Contains(_entityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_entityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, correlationId, lastUpdate);
                lastUpdate = null;
            }

            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, correlationId, lastUpdate);

            _counter.SetRetrieveStart(_entityName, DateTime.UtcNow);

            var getSourcerecords = _source.RetrieveRecords(
                await Generator.GetQuery(QueryType.PrincipalObjectAccess),
                _getSourceTracker,
                HandleRetryExecution,
                lastUpdate
            ).ContinueWith(task =>
            {
                _getSourceTracker.Total = task.Result.Count;
                _getSourceTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });

            var getTargetRecords = _target.RetrieveRecords(
                await Generator.GetQuery(QueryType.PrincipalObjectAccess),
                _getTargetTracker,
                HandleRetryExecution
            ).ContinueWith(task =>
            {
                _getTargetTracker.Total = task.Result.Count;
                _getTargetTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });

            var sourceEntityCollection = (await getSourcerecords)
                .AddToChangeInformation(_source);

            Tracing.Trace("sourceEntityCollection", 2, TracingCategory.Values, correlationId, sourceEntityCollection);

            var targetEntityCollection = (await getTargetRecords)
                .CompensateModifiedOnForDemo()
                .AddToChangeInformation(_target);

            Tracing.Trace("targetEntityCollection", 2, TracingCategory.Values, correlationId, targetEntityCollection);

            _counter.SetCounter(_entityName, CrmHerkunft.Target, targetEntityCollection.Count);
            _counter.SetCounter(_entityName, CrmHerkunft.Source, sourceEntityCollection.Count);

            var sourceList = sourceEntityCollection.ToList();

            _compareTracker.Status = ProcessStatus.Running;
            _compareTracker.Total = sourceList.Count;

            var targetEntityHashSet = new HashSet<string>(
                targetEntityCollection.Select(record => $"{record.GetAttributeValue<string>("objecttypecode")}-{record.GetAttributeValue<Guid>("objectid")}-{record.GetAttributeValue<Guid>("principalid")}"));

            var recordsToCreate = new List<(EntityReference target, EntityReference principal, int accessRightsMask)>();

            foreach (var sourceRecord in sourceList)
            {
                var sourcePrincipalReference = new EntityReference(sourceRecord.GetAttributeValue<string>("principaltypecode"), sourceRecord.GetAttributeValue<Guid>("principalid"));
                var targetPrincipalReference = await RecordMappingCollection.Mapping.Map(sourcePrincipalReference);

                var sourceReference = new EntityReference(sourceRecord.GetAttributeValue<string>("objecttypecode"), sourceRecord.GetAttributeValue<Guid>("objectid"));
                var targetReference = await RecordMappingCollection.Mapping.Map(sourceReference);

                if (targetPrincipalReference is null || targetReference is null) continue;

                var hashkey = $"{targetReference.LogicalName}-{targetReference.Id}-{targetPrincipalReference.Id}";

                if (EntityInformationCollection.Target[targetReference.LogicalName]?.IsUserEntity == true) continue;
                if (targetEntityHashSet.Contains(hashkey)) continue;

                recordsToCreate.Add((targetReference, targetPrincipalReference, sourceRecord.GetAttributeValue<int>("accessrightsmask")));
            }

            Tracing.Trace("recordsToCreate", 1, TracingCategory.Values, correlationId, (object)recordsToCreate);

            _compareTracker.Status = ProcessStatus.Finished;

            _shareTracker.Status = ProcessStatus.Running;
            _shareTracker.Total = recordsToCreate.Count;

            foreach (var (target, principal, accessMask) in recordsToCreate)
            {
                if (accessMask == 0)
                {
                    _shareTracker.IncrementCurrent(1);
                    continue;
                }
                await _batcher.AddAsync(
                    new GrantAccessRequest
                    {
                        PrincipalAccess = new PrincipalAccess
                        {
                            AccessMask = (AccessRights)accessMask,
                            Principal = principal
                        },
                        Target = target
                    }, _shareTracker);
            }

            await _batcher.Finish(_shareTracker);
            _shareTracker.Status = ProcessStatus.Finished;

            EntityProgressTracker.Status = ProcessStatus.Finished;
            Stats.End(_entityName);

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
