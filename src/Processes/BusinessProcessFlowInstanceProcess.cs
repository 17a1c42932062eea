/*
 * Copies business process flow instance records from a source CRM connection to a target CRM
 * connection for one pair of BPF entities. Process drives the run: it starts RetrieveRecords in
 * the background, resolves the lookup that ties each instance to its primary record, and activates
 * the target process definition. It then creates missing instances with a minimal attribute set,
 * deactivates the definition, and writes the full attributes, stage position and state of changed
 * instances as updates. GetRecordsToCreate and GetRecordToUpdate compare the two record lists
 * through the shared RecordMappingCollection. All writes go through one BatchHandler, whose
 * completion events feed the trackers, statistics, error log and the "RecordNotCreated" channel,
 * and the last-update date is advanced only when no batch reported a fault.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using static CrmToOnline.Statistics;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Each instance handles a single source/target BPF entity pair; the constructor wires the
    /// trackers and batch events, and Process runs the transfer using that state.
    /// </summary>
    public class BusinessProcessFlowInstanceProcess: CtoProcess
    {
        /// <summary>
        /// The six trackers follow the stages of Process in order (read source, read target,
        /// compare for create, create, compare for update, update) and are also grouped into
        /// EntityProgressTracker for display.
        /// </summary>
        readonly ProgressTracker _getSourceTracker;
        readonly ProgressTracker _getTargetTracker;
        readonly ProgressTracker _compareCreateTracker;
        readonly ProgressTracker _createTracker;
        readonly ProgressTracker _compareUpdateTracker;
        readonly ProgressTracker _updateTracker;
        /// <summary>
        /// Stores per-pair record counts and the last-update date under a key made of the source
        /// and target BPF entity names joined by a hyphen.
        /// </summary>
        readonly Counter _counter;
        readonly SourceCrmConnection _source;
        readonly TargetCrmConnection _target;
        /// <summary>
        /// Shared by the create and update phases: both queue requests here and flush with Finish,
        /// so every BatchCompleted handler sees responses of both kinds.
        /// </summary>
        readonly BatchHandler _batcher;
        /// <summary>
        /// Becomes true as soon as any batch response carries a fault and is never reset; Process
        /// checks it to decide whether the last-update date may advance.
        /// </summary>
        bool _errorOnUpdate;
        /// <summary>
        /// Each side's info supplies the BPF entity name, the primary entity name and the reference
        /// to the process definition used for stage lookups and activation.
        /// </summary>
        readonly BpfInfo _sourceBpfInfo;
        readonly BpfInfo _targetBpfInfo;

        /// <summary>
        /// The process is named after the source BPF entity, even when the target entity name
        /// differs.
        /// </summary>
        public override string Name => _sourceBpfInfo.BpfEntityName;

        /// <summary>
        /// Prepares the trackers, the display message and the batch handler; it issues no
        /// retrievals or writes against either CRM itself.
        /// </summary>
        public BusinessProcessFlowInstanceProcess(BpfInfo sourceBpfInfo, BpfInfo targetBpfInfo, SourceCrmConnection source, TargetCrmConnection target, Counter counter) : base(CtoStage.Bpf, $"Create BPF Instances", sourceBpfInfo.BpfEntityName)
        {
            // The correlation id joins both entity names so trace lines from every method for this
            // pair can be grouped; the same string is the counter key.
            var correlationId = sourceBpfInfo.BpfEntityName + "-" + targetBpfInfo.BpfEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            Tracing.Trace(nameof(sourceBpfInfo), 1, TracingCategory.Parameters, correlationId, sourceBpfInfo);
            Tracing.Trace(nameof(targetBpfInfo), 1, TracingCategory.Parameters, correlationId, targetBpfInfo);
            _sourceBpfInfo = sourceBpfInfo;
            _targetBpfInfo = targetBpfInfo;
            _source = source;
            _target = target;
            _counter = counter;

            string bpfMessage;
            var sourceDisplayName = _sourceBpfInfo.BpfEntityName;
            // Falls back to the logical name when the entity is unknown or any step of the
            // localized label chain is null.
            if (EntityInformationCollection.Source.Contains(_sourceBpfInfo.BpfEntityName))
            {
                sourceDisplayName = EntityInformationCollection.Source[_sourceBpfInfo.BpfEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _sourceBpfInfo.BpfEntityName;
            }

            // Example: equal names give "Label [name]"; different names give "SourceLabel [source]
            // to TargetLabel [target]".
            if (_sourceBpfInfo.BpfEntityName == _targetBpfInfo.BpfEntityName)
            {
                bpfMessage = sourceDisplayName + " [" + _sourceBpfInfo.BpfEntityName + "]";
            }
            else
            {
                var targetDisplayName = _targetBpfInfo.BpfEntityName;
                if (EntityInformationCollection.Target.Contains(_targetBpfInfo.BpfEntityName))
                {
                    targetDisplayName = EntityInformationCollection.Target[_targetBpfInfo.BpfEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _targetBpfInfo.BpfEntityName;
                }

                bpfMessage = sourceDisplayName + " [" + _sourceBpfInfo.BpfEntityName + "] to " + targetDisplayName + " [" + _targetBpfInfo.BpfEntityName + "]";
            }

            Tracing.Trace(nameof(sourceDisplayName), 1, TracingCategory.Values, correlationId, sourceDisplayName);

            // The forced reset below only changes the value handed to the two reading trackers;
            // RetrieveRecords reads the stored date again on its own.
            var lastUpdate = _counter.GetLastUpdate(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName);
            if (Configuration.ForceUpdateEntities.Contains(_targetBpfInfo.BpfEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_targetBpfInfo.BpfEntityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, correlationId, lastUpdate);
                lastUpdate = null;
            }

            _getSourceTracker = new ProgressTracker(@"Source - Reading Records", null, lastUpdate);

            _getTargetTracker = new ProgressTracker(@"Target - Reading Records", null, lastUpdate);

            _compareCreateTracker = new ProgressTracker(@"Comparing Records for Create");

            // The create and update trackers get their real totals in Process once the record
            // lists are known.
            _createTracker = new ProgressTracker(@"Target - Creating Records", null, null, 0);

            _compareUpdateTracker = new ProgressTracker(@"Comparing Records for Update");

            _updateTracker = new ProgressTracker(@"Target - Updating Records", null, null, 0);


            EntityProgressTracker = new EntityProgressTracker(
                bpfMessage,
                _getSourceTracker,
                _getTargetTracker,
                _compareCreateTracker,
                _createTracker,
                _compareUpdateTracker,
                _updateTracker
                );

            //Subscribe to Statistic Events
            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, correlationId);
            // The batch label uses just the entity name when both sides match, otherwise both
            // names joined by a hyphen.
            _batcher = new BatchHandler(
                Stage,
                $"Create BPF Instances - " + (_sourceBpfInfo.BpfEntityName == _targetBpfInfo.BpfEntityName ? $"{_sourceBpfInfo.BpfEntityName}" : $"{sourceBpfInfo.BpfEntityName}-{targetBpfInfo.BpfEntityName}"),
                target,
                new RetryExecutionHandler(HandleRetryExecution));
            // The tracker handlers are registered with the request names Create and Update, so
            // each phase reports to its own tracker.
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_createTracker, requestNames: "Create");
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_updateTracker, requestNames: "Update");
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetStatisticsHandler(_targetBpfInfo.BpfEntityName, "Create", "Update");
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker, _targetBpfInfo.BpfEntityName);
            // The OR keeps the flag set once true, so a later successful batch cannot clear an
            // earlier fault; faults in create batches count as well.
            _batcher.BatchCompleted += (_, args) => _errorOnUpdate = _errorOnUpdate || args.HasFault;
            // Failed creates are published to the RecordNotCreated channel, which
            // GetRecordToUpdate reads to leave those instances out of the update phase.
            _batcher.BatchCompleted += async (_, args) =>
            {
                var channel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
                await channel.AddRange(args.Responses.Where(item => item.RequestName == "Create" && item.Fault != null).Select(item => item.ItemReference));
            };
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }

        /// <summary>
        /// Looks through the primary entity's one-to-many relationships for the one whose
        /// referencing entity is the BPF entity and returns its lookup attribute; with several
        /// matches the first wins, with none the result is null.
        /// </summary>
        async Task<string> GetBpfRecordAttributeName(CrmConnection connection, BpfInfo bpfInfo)
        {
            var primaryEntityMetadata = await connection.MetadataCache.GetEntityMetadata(bpfInfo.PrimaryEntityName);
            return primaryEntityMetadata.OneToManyRelationships.Where(item => item.ReferencingEntity == bpfInfo.BpfEntityName).Select(item => item.ReferencingAttribute).FirstOrDefault();
        }

        /// <summary>
        /// Reads both sides concurrently and, when needed, pulls in the counterparts of records
        /// found on only one side so that both lists hold each mapped pair.
        /// </summary>
        async Task<(List<Entity> sourceEntityCollection, List<Entity> targetEntityCollection)> RetrieveRecords()
        {
            var correlationId = _sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            _getTargetTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;

            var lastUpdate = _counter.GetLastUpdate(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName);
            Tracing.Trace(nameof(lastUpdate), 1, TracingCategory.Values, correlationId, lastUpdate);

            // Both retrievals start before either is awaited, so source and target are read in
            // parallel; each continuation records the final count and marks its tracker finished.
            var getSourcerecords = _source.RetrieveRecords(QueryType.BpfInstances, _sourceBpfInfo.BpfEntityName, _getSourceTracker,
                    new RetryExecutionHandler(HandleRetryExecution), lastUpdate).ContinueWith((task) =>
                    {
                        task.Result.AddToChangeInformation(_source);

                        _getSourceTracker.Total = task.Result.Count;
                        _getSourceTracker.Status = ProcessStatus.Finished;

                        return task.Result;
                    });

            var getTargetRecords = _target.RetrieveRecords(QueryType.BpfInstances, _targetBpfInfo.BpfEntityName, _getTargetTracker, new RetryExecutionHandler(HandleRetryExecution), lastUpdate).ContinueWith(
                (task) =>
                {

                    // Only target records pass through CompensateModifiedOnForDemo before their
                    // change information is recorded.
                    task.Result.CompensateModifiedOnForDemo().AddToChangeInformation(_target);

                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;

                    return task.Result;
                }
            );

            var sourceEntityCollection = await getSourcerecords;
            var targetEntityCollection = await getTargetRecords;

            Tracing.Trace(nameof(sourceEntityCollection), 1, TracingCategory.Values, correlationId, sourceEntityCollection);
            Tracing.Trace(nameof(targetEntityCollection), 1, TracingCategory.Values, correlationId, targetEntityCollection);

            // The extra counterpart lookups run when the read was a delta or the mapping already
            // holds this entity; otherwise both lists are used as they were read.
            var mappingCannotChange = lastUpdate != null || (await RecordMappingCollection.Mapping.ContainsEntity(_sourceBpfInfo.BpfEntityName));
            if (mappingCannotChange)
            {
                Tracing.Trace("Retrieve Mapped Records", 1, TracingCategory.Controllflow, correlationId);

                var sourceElements = new HashSet<Guid>(sourceEntityCollection.Select(e => e.Id));
                var targetElements = new HashSet<Guid>(targetEntityCollection.Select(e => e.Id));

                // Example: the source list holds S1, the mapping gives T1, and T1 is not in the
                // target list, so T1 is requested from the target by id; source records without a
                // mapping are skipped.
                List<Guid> getFromTargetIds = new List<Guid>();
                foreach (var sourcerecord in sourceEntityCollection)
                {
                    var mappedSourceRecord = await RecordMappingCollection.Mapping.Map(sourcerecord.ToEntityReference(), true);

                    if (mappedSourceRecord == null)
                        continue;
                    if (!targetElements.Contains(mappedSourceRecord.Id))
                    {
                        getFromTargetIds.Add(mappedSourceRecord.Id);
                    }
                }

                Tracing.Trace(nameof(getFromTargetIds), 1, TracingCategory.Values, correlationId, getFromTargetIds);

                // Started here but awaited only after the reverse lookup, so both id reads
                // overlap; the null date makes it a read by id only.
                var getTargetWithIds = _target.RetrieveRecords(QueryType.BpfInstances, _targetBpfInfo.BpfEntityName, _getTargetTracker, new RetryExecutionHandler(HandleRetryExecution), null, recordIds: getFromTargetIds);

                List<Guid> getFromSourceIds = new List<Guid>();
                // Reverse direction: for each target record the source counterpart is requested
                // when its id is missing from the source list.
                foreach (var targetRecord in targetEntityCollection)
                {
                    var mappedTargetRecord = await RecordMappingCollection.Mapping.ReverseMap(targetRecord.ToEntityReference());
                    if (!sourceElements.Contains(mappedTargetRecord.Id))
                    {
                        getFromSourceIds.Add(mappedTargetRecord.Id);
                    }
                }

                Tracing.Trace(nameof(getFromSourceIds), 1, TracingCategory.Values, correlationId, getFromSourceIds);

                var getSourceWithIds = _source.RetrieveRecords(QueryType.BpfInstances, _sourceBpfInfo.BpfEntityName, _getSourceTracker, new RetryExecutionHandler(HandleRetryExecution), recordIds: getFromSourceIds);

                List<Entity> mappedSourceRecords = (await getSourceWithIds).AddToChangeInformation(_source);
                Tracing.Trace(nameof(mappedSourceRecords), 1, TracingCategory.Values, correlationId, mappedSourceRecords);
                // Only records whose id is not already in the list are appended, so a counterpart
                // that was also read directly is not added twice.
                if (mappedSourceRecords.Any())
                {
                    sourceEntityCollection.AddRange(mappedSourceRecords.Where(record => !sourceElements.Contains(record.Id)));
                }


                List<Entity> mappedTargetRecords = (await getTargetWithIds).CompensateModifiedOnForDemo().AddToChangeInformation(_target);
                Tracing.Trace(nameof(mappedTargetRecords), 1, TracingCategory.Values, correlationId, mappedTargetRecords);
                mappedTargetRecords.CompensateModifiedOnForDemo();
                if (mappedTargetRecords.Any())
                {
                    targetEntityCollection.AddRange(mappedTargetRecords.Where(record => !targetElements.Contains(record.Id)));
                }
            }

            // The counters store the list sizes after the counterparts were merged in.
            _counter.SetCounter(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, CrmHerkunft.Target, targetEntityCollection.Count);
            _counter.SetCounter(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, CrmHerkunft.Source, sourceEntityCollection.Count);

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
            return (sourceEntityCollection, targetEntityCollection);
        }

        /// <summary>
        /// Selects source records with no counterpart in the target list, checked first by
        /// identical id and then by mapped id.
        /// </summary>
        async Task<List<Entity>> GetRecordsToCreate(List<Entity> sourceEntityCollection, List<Entity> targetEntityCollection)
        {
            var correlationId = _sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            _compareCreateTracker.Status = ProcessStatus.Running;
            _compareCreateTracker.Total = sourceEntityCollection.Count;

            var targetEntityHashSet = new HashSet<Guid>(targetEntityCollection.Select(c => c.Id));

            var recordsToCreate = new List<Entity>();
            foreach (var record in sourceEntityCollection)
            {
                // Progress counts every source record, skipped ones included, so it ends at the
                // total set above.
                _compareCreateTracker.IncrementCurrent();

                if (targetEntityHashSet.Contains(record.Id))
                    continue;

                // Example: S1 mapped to T1 with T1 in the target list is skipped; S2 with a null
                // mapping is skipped; S3 mapped to T3 with T3 absent is returned for creation.
                var mappedReference = await RecordMappingCollection.Mapping.Map(record.ToEntityReference(), true);
                if (mappedReference == null || targetEntityHashSet.Contains(mappedReference.Id))
                    continue;

                recordsToCreate.Add(record);
            }

            _compareCreateTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
            return recordsToCreate;
        }

        /// <summary>
        /// Pairs each source record judged changed with its target record, or with null when
        /// ExceptMatches supplies no target match.
        /// </summary>
        async Task<List<(Entity Item1, Entity Item2)>> GetRecordToUpdate(List<Entity> sourceEntityCollection, List<Entity> targetEntityCollection)
        {
            var correlationId = _sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            // Ids stored in the RecordNotCreated channel under the target entity name are removed
            // from the source side before comparing.
            var notCreatedRecords = (await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated"))
                .GetReferencesByEntity(_targetBpfInfo.BpfEntityName)).Select(item => item.Id).ToList();

            var sourceChanges = sourceEntityCollection.Where(item => !notCreatedRecords.Contains(item.Id)).Select(record => new ChangeInformation(record, _source.EntityInformation)).ToList();
            var targetChanges = targetEntityCollection.Select(record => new ChangeInformation(record, _target.EntityInformation)).ToList();

            // ToDictionary throws on a duplicate id, so each list must contain every record id
            // once; the merge in RetrieveRecords skips ids already present.
            var sourceIndex = sourceEntityCollection.ToDictionary(record => record.Id, record => record);
            var targetIndex = targetEntityCollection.ToDictionary(record => record.Id, record => record);

            // The default comparer is used unless a forced update is configured for the source
            // entity name or "*"; the constructor's forced-update check uses the target name
            // instead.
            IEqualityComparer<ChangeInformation> excludeComparer = new ChangeInformationDateTimeComparer();

            if (Configuration.ForceUpdateEntities.Contains(_sourceBpfInfo.BpfEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace("Force Update of " + _sourceBpfInfo.BpfEntityName + " -> dont compare modifiedon.", 1, TracingCategory.Controllflow, correlationId);
                excludeComparer = new ChangeInformationForceUpdateComparer();
            }

            // Results come back as ChangeInformation pairs and are turned into the original
            // entities through the two id indexes; a pair without a target id yields a null target
            // entity.
            var recordToUpdate = (await sourceChanges.ExceptMatches(
                _sourceBpfInfo.BpfEntityName,
                targetChanges,
                _targetBpfInfo.BpfEntityName,
                excludeComparer,
                new ChangeInformationComparer(),
                _compareUpdateTracker,
                ConverterManager.GetContext(_source, _target)))
                .Select(item => (sourceIndex[item.Item1.Id], item.Item2?.Id == null ? null : targetIndex[item.Item2.Id]))
                .ToList();

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
            return recordToUpdate;
        }

        /// <summary>
        /// Runs the whole transfer: a create phase, then an update phase, then saving counters and
        /// possibly a new last-update date.
        /// </summary>
        public override async Task Process()
        {
            var correlationId = _sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            Tracing.Trace(nameof(_sourceBpfInfo), 1, TracingCategory.Parameters, correlationId, _sourceBpfInfo);
            if (Configuration.SkipEntities.Contains(_sourceBpfInfo.BpfEntityName))
            {
                Tracing.Trace("End - skipped Entity " + _sourceBpfInfo.BpfEntityName, 1, TracingCategory.Timing, correlationId);
                return;
            }
            EntityProgressTracker.Status = ProcessStatus.Running;
            await Stats.Start(_targetBpfInfo.BpfEntityName, _source, "Upsert");
            // restartDate is taken before reading starts and stored as the last-update date only
            // after a fault-free run, so the next delta starts from when this run began reading.
            var restartDate = DateTime.UtcNow;
            Tracing.Trace(nameof(restartDate), 1, TracingCategory.Values, correlationId, restartDate);
            _counter.SetRetrieveStart(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, restartDate);
            // Not awaited yet: retrieval runs while the lookup attributes are resolved and the
            // target workflow is activated, and is joined just before the comparison.
            var dataRetrieval = RetrieveRecords();

            var sourcePrimaryAttributeName = await GetBpfRecordAttributeName(_source, _sourceBpfInfo);
            Tracing.Trace(nameof(sourcePrimaryAttributeName), 1, TracingCategory.Values, correlationId, sourcePrimaryAttributeName);
            // Without this lookup attribute the run stops early: it logs an error, ends the
            // statistics and marks the entity tracker finished, without saving counters or the
            // last-update date.
            if (string.IsNullOrWhiteSpace(sourcePrimaryAttributeName))
            {
                var sourceError = "Could not determine primary attribute for BPF " + sourcePrimaryAttributeName;
                Tracing.Trace(sourceError, 1, TracingCategory.Error, correlationId);
                ErrorLog.AddError(new CtoError(sourceError)
                {
                    RequestName = "Upsert"
                });
                EntityProgressTracker.Status = ProcessStatus.Finished;
                Stats.End(_targetBpfInfo.BpfEntityName);
                Tracing.Trace("End - " + sourceError, 1, TracingCategory.Timing, correlationId);
                return;
            }

            // Same check for the target side; this attribute name is later forced into the create
            // attribute list.
            var targetPrimaryAttributeName = await GetBpfRecordAttributeName(_target, _targetBpfInfo);
            Tracing.Trace(nameof(targetPrimaryAttributeName), 1, TracingCategory.Values, correlationId, targetPrimaryAttributeName);
            if (string.IsNullOrWhiteSpace(targetPrimaryAttributeName))
            {
                var targetError = "Could not determine primary attribute for BPF " + targetPrimaryAttributeName;
                Tracing.Trace(targetError, 1, TracingCategory.Error, correlationId);
                ErrorLog.AddError(new CtoError(targetError)
                {
                    RequestName = "Upsert"
                });
                EntityProgressTracker.Status = ProcessStatus.Finished;
                Stats.End(_targetBpfInfo.BpfEntityName);
                Tracing.Trace("End - " + targetError, 1, TracingCategory.Timing, correlationId);
                return;
            }

            // The target process definition is activated before instances are created and set back
            // to state 0 after the create batch; status -1 leaves the status to the default for
            // the chosen state.
            await _target.Execute(new Microsoft.Crm.Sdk.Messages.SetStateRequest()
            {
                EntityMoniker = _targetBpfInfo.WorkflowReference,
                State = new OptionSetValue(1),
                Status = new OptionSetValue(-1)
            });
            Tracing.Trace("Workflow activated", 1, TracingCategory.Timing, correlationId);

            (var sourceRecords, var targetRecords) = await dataRetrieval;

            Tracing.Trace(nameof(sourceRecords), 1, TracingCategory.Values, correlationId, sourceRecords);
            Tracing.Trace(nameof(targetRecords), 1, TracingCategory.Values, correlationId, targetRecords);

            _counter.SetCounter(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, CrmHerkunft.Target, targetRecords.Count);
            _counter.SetCounter(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, CrmHerkunft.Source, sourceRecords.Count);

            var recordsToCreate = await GetRecordsToCreate(sourceRecords, targetRecords);
            Tracing.Trace(nameof(recordsToCreate), 1, TracingCategory.Values, correlationId, recordsToCreate);
            _createTracker.Status = ProcessStatus.Running;
            _createTracker.Total = recordsToCreate.Count;

            // Stages of the source process definition are queried by its id; their primary entity
            // names give the entities the flow passes through.
            var sourceProcessStages = await _source.RetrieveRecords(QueryType.ProcessStages, _sourceBpfInfo.WorkflowReference.Id.ToString(), null, null, null, null);
            Tracing.Trace(nameof(sourceProcessStages), 2, TracingCategory.Values, correlationId, sourceProcessStages);

            // Example: stages on account, account and opportunity give the list account,
            // opportunity; the BPF entity's many-to-one lookups pointing to those entities become
            // the reference attributes.
            var sourceInvolvedEntities = sourceProcessStages.Select(record => record.GetAttributeValue<string>("primaryentitytypecode")).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct().ToList();
            Tracing.Trace(nameof(sourceInvolvedEntities), 2, TracingCategory.Values, correlationId, sourceInvolvedEntities);
            var sourceReferenceAttributes = (await _source.MetadataCache.GetEntityMetadata(_sourceBpfInfo.BpfEntityName)).ManyToOneRelationships.
                Where(relation => sourceInvolvedEntities.Contains(relation.ReferencedEntity)).
                Select(item => item.ReferencingAttribute).ToList();

            Tracing.Trace(nameof(sourceReferenceAttributes), 2, TracingCategory.Values, correlationId, sourceReferenceAttributes);
            // Target stages serve twice: their entities yield the lookups handed to
            // PreparePluginParameters, and their ids form the set of valid stages in the update
            // phase.
            var targetProcessStages = await _target.RetrieveRecords(QueryType.ProcessStages, _targetBpfInfo.WorkflowReference.Id.ToString(), null, null, null, null);
            Tracing.Trace(nameof(targetProcessStages), 2, TracingCategory.Values, correlationId, targetProcessStages);

            var targetInvolvedEntities = targetProcessStages.Select(record => record.GetAttributeValue<string>("primaryentitytypecode")).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct().ToList();
            Tracing.Trace(nameof(targetInvolvedEntities), 2, TracingCategory.Values, correlationId, targetInvolvedEntities);
            var targetReferenceAttributes = (await _target.MetadataCache.GetEntityMetadata(_targetBpfInfo.BpfEntityName)).ManyToOneRelationships.
                Where(relation => targetInvolvedEntities.Contains(relation.ReferencedEntity)).
                Select(item => item.ReferencingAttribute).ToList();
            Tracing.Trace(nameof(targetReferenceAttributes), 2, TracingCategory.Values, correlationId, targetReferenceAttributes);

            var sourceBpfEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_sourceBpfInfo.BpfEntityName);
            var targetBpfEntityMetadata = await _target.MetadataCache.GetEntityMetadata(_targetBpfInfo.BpfEntityName);
            // Creates carry only the system-required attributes of both entity versions plus the
            // target's primary lookup and processid; all other values arrive in the update phase,
            // and Distinct drops a lookup that is already required.
            var createRequeredAttributeList = Helpers.GetSystemRequiredAttributeNames(sourceBpfEntityMetadata, targetBpfEntityMetadata).Concat(new List<string> { targetPrimaryAttributeName, "processid" }).Distinct().ToList();
            Tracing.Trace(nameof(createRequeredAttributeList), 3, TracingCategory.Values, correlationId, createRequeredAttributeList);

            foreach (var sourceRecord in recordsToCreate)
            {
                // An instance with none of the stage-entity lookups set is not created; it is
                // logged and put on the RecordNotCreated channel so the update phase leaves it out
                // too, and progress still advances.
                if (sourceReferenceAttributes.TrueForAll(attributeName => !sourceRecord.Contains(attributeName)))
                {
                    var sourceError = "BPF instance record does not contain any references to records it is based on.";
                    Tracing.Trace(sourceError, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                    ErrorLog.AddError(new CtoError(sourceError) { ItemReference = sourceRecord.ToEntityReference(), RequestName = "BPF Update" });
                    EntityProgressTracker.Alert(sourceError);

                    var channel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
                    await channel.Add(sourceRecord.ToEntityReference());
                    _createTracker.IncrementCurrent();
                    continue;
                }

                // The mapping may return null, in which case the record is counted and skipped
                // without an error entry.
                var mappedRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _targetBpfInfo.BpfEntityName, "businessprocessflowinstanceid");

                if (mappedRecord == null)
                {
                    _createTracker.IncrementCurrent();
                    continue;
                }

                // Only attributes present on the mapped record are copied, so a required attribute
                // missing there is absent from the create request.
                var createRecord = new Entity(mappedRecord.LogicalName, mappedRecord.Id);
                foreach (var attributeName in createRequeredAttributeList.Where(mappedRecord.Contains))
                {
                    createRecord[attributeName] = mappedRecord[attributeName];
                }
                Tracing.Trace(nameof(createRecord), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, createRecord);

                await _batcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.CreateRequest
                {
                    Target = createRecord
                }, _createTracker);
            }

            // Finish flushes the remaining create requests before the workflow is deactivated and
            // the update comparison begins.
            await _batcher.Finish(_createTracker);
            _createTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("Create finished", 1, TracingCategory.Timing, correlationId);

            await _target.Execute(new Microsoft.Crm.Sdk.Messages.SetStateRequest()
            {
                EntityMoniker = _targetBpfInfo.WorkflowReference,
                State = new OptionSetValue(0),
                Status = new OptionSetValue(-1)
            });
            Tracing.Trace("Workflow deactivated", 1, TracingCategory.Timing, correlationId);

            // The lists from the retrieval are reused; the target is not read again after the
            // creates.
            var recordToUpdate = await GetRecordToUpdate(sourceRecords, targetRecords);
            Tracing.Trace("recordToUpdate_Item1", 1, TracingCategory.Values, correlationId, recordToUpdate.Select(item => item.Item1));
            Tracing.Trace("recordToUpdate_Item2", 1, TracingCategory.Values, correlationId, recordToUpdate.Select(item => item.Item2));

            _updateTracker.Status = ProcessStatus.Running;
            _updateTracker.Total = recordToUpdate.Count;

            // Any mapped active stage or path entry not in this list is treated as invalid for the
            // target flow.
            var targetValidStages = targetProcessStages.Select(item => item.Id).ToList();
            Tracing.Trace(nameof(targetValidStages), 2, TracingCategory.Values, correlationId, targetValidStages);

            Tracing.Trace("Update started", 1, TracingCategory.Timing, correlationId);
            // Only the source half of each pair is used; the update is built from the mapped
            // source record alone.
            foreach (var (sourceRecord, _) in recordToUpdate)
            {
                //Build updateElement
                Tracing.Trace(nameof(sourceRecord), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceRecord);

                // The record is mapped again rather than reusing the create payload, so the update
                // carries all mapped attributes.
                var updateRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _targetBpfInfo.BpfEntityName, "businessprocessflowinstanceid");
                Tracing.Trace("updateRecord - Start", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, updateRecord);

                if (updateRecord == null)
                {
                    _updateTracker.IncrementCurrent();
                    continue;
                }

                // The active stage reference is translated through the mapping; a stage without a
                // mapping gives null.
                var sourceActiveStage = sourceRecord.GetAttributeValue<EntityReference>("activestageid");
                Tracing.Trace(nameof(sourceActiveStage), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceActiveStage);
                var targetActiveStage = await RecordMappingCollection.Mapping.Map(sourceActiveStage, true);
                Tracing.Trace(nameof(targetActiveStage), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, targetActiveStage);

                var sourceTraversedPath = sourceRecord.GetAttributeValue<string>("traversedpath");
                Tracing.Trace(nameof(sourceTraversedPath), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceTraversedPath);
                // traversedpath is a comma-separated list of stage GUIDs; each part is mapped,
                // unmapped parts are dropped and the order is kept. A part that is not a GUID
                // makes the Guid constructor throw.
                var sourceActivePath = (sourceTraversedPath ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => new Guid(item)).ToList();
                var targetActiveRecords = await Task.WhenAll(sourceActivePath.Select(part => RecordMappingCollection.Mapping.Map(new EntityReference("processstage", part), true)));
                var targetActivePath = targetActiveRecords.Where(item => item != null).Select(item => item.Id).ToList();
                targetActiveRecords = null;
                // The stack is filled in path order, so its top is the last traversed stage.
                // Example: path A,B,C mapped to A',B',C' puts C' on top.
                var traversedPathStack = new Stack<Guid>(targetActivePath);
                // Format D writes each GUID as hyphenated hex digits without braces, and the parts
                // are joined with commas.
                var culturelessDate = String.Join(",", targetActivePath.Select(id => id.ToString("D")));
                Tracing.Trace("targetTraversedPath", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, culturelessDate);

                // Four outcomes follow: no mapped active stage; an active stage outside the target
                // flow with an empty mapped path; the same with a non-empty path; and a valid
                // active stage.
                if (targetActiveStage == null)
                {
                    var message = $"No active Stage in BPF Instance {updateRecord.LogicalName}({updateRecord.Id}). Record has been transfered and set to first Stage of Business Process Flow.";
                    Tracing.Trace(message, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                    ErrorLog.AddError(new CtoError(message) { ItemReference = updateRecord.ToEntityReference(), RequestName = "BPF Update" });
                    EntityProgressTracker.Alert(message);
                    // Only the traversed path is removed here; activestageid keeps whatever the
                    // attribute mapping produced.
                    updateRecord.Attributes.Remove("traversedpath");
                }
                else if (!targetValidStages.Contains(targetActiveStage.Id))
                {
                    if (string.IsNullOrWhiteSpace(culturelessDate))
                    {
                        var messageDateEmpty = $"Traversed Path is Empty in BPF Instance {updateRecord.LogicalName}({updateRecord.Id}). Record has been transfered and set to first Stage of Business Process Flow.";
                        Tracing.Trace(messageDateEmpty, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);

                        ErrorLog.AddError(new CtoError(messageDateEmpty) { ItemReference = updateRecord.ToEntityReference(), RequestName = "BPF Update" });
                        EntityProgressTracker.Alert(messageDateEmpty);
                        // Only the active stage is removed here; traversedpath keeps whatever the
                        // attribute mapping put there.
                        updateRecord.Attributes.Remove("activestageid");
                    }
                    else
                    {
                        // Trailing path entries that are not target stages are popped until a
                        // valid one is on top. Example: A',B',C' with C' invalid leaves A',B',
                        // making B' the new active stage.
                        while (traversedPathStack.Any() && !targetValidStages.Contains(traversedPathStack.Peek()))
                        {
                            traversedPathStack.Pop();
                        }

                        Tracing.Trace("targetTraversedPathStack", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceActivePath);

                        if (!traversedPathStack.Any())
                        {
                            var messageReset = $"No valid Stage found for BPF Instance {updateRecord.LogicalName}({updateRecord.Id}) original Traversed Path: {sourceTraversedPath}. Record has been transfered and set to first Stage of Business Process Flow.";
                            Tracing.Trace(messageReset, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                            ErrorLog.AddError(new CtoError(messageReset) { ItemReference = updateRecord.ToEntityReference(), RequestName = "BPF Update" });
                            EntityProgressTracker.Alert(messageReset);
                            updateRecord.Attributes.Remove("traversedpath");
                            updateRecord.Attributes.Remove("activestageid");
                        }
                        else
                        {
                            // The new stage reference keeps the logical name of the source stage
                            // reference.
                            var newActiveStage = new EntityReference(sourceActiveStage.LogicalName, traversedPathStack.Peek());
                            Tracing.Trace(nameof(newActiveStage), 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, newActiveStage);
                            updateRecord["activestageid"] = newActiveStage;

                            // Enumerating a stack yields the top first, so Reverse restores path
                            // order; the example above gives "A',B'".
                            var newPath = String.Join(",", traversedPathStack.Reverse().Select(item => item.ToString("D")));
                            Tracing.Trace("newTraversedPath", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, newPath);
                            updateRecord["traversedpath"] = newPath;

                            var messageStageReset = $"Current Stage of the BPF Instance {updateRecord.LogicalName}({updateRecord.Id}) is invalid. Original Traversed Path: {sourceTraversedPath}. Record has been transfered and set to last valid Stage before the invalid Stage.";
                            Tracing.Trace(messageStageReset, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                            ErrorLog.AddError(new CtoError(messageStageReset) { ItemReference = updateRecord.ToEntityReference(), RequestName = "BPF Update" });
                            EntityProgressTracker.Alert(messageStageReset);
                        }
                    }
                }
                else
                {
                    // A valid active stage keeps the full mapped path, without only the parts that
                    // could not be mapped.
                    updateRecord["traversedpath"] = culturelessDate;
                }

                // A status reason of 0 is replaced by state 1 and status 3 before sending.
                if (updateRecord.GetAttributeValue<OptionSetValue>("statuscode")?.Value == 0)
                {
                    var errorMessage = $"Invalid StatusCode(0) found for BPF Instance {updateRecord.LogicalName}({updateRecord.Id}). Record has been transfered as Aborted (statuscode=3).";
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                    ErrorLog.AddError(new CtoError(errorMessage) { ItemReference = updateRecord.ToEntityReference(), RequestName = "BPF Update" });
                    EntityProgressTracker.Alert(errorMessage);
                    updateRecord["statecode"] = new OptionSetValue(1);
                    updateRecord["statuscode"] = new OptionSetValue(3);
                }

                Tracing.Trace("updateRecord - Validation", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, updateRecord);

                //ensure original modifiedOn
                var forceUpdate = new Entity(updateRecord.LogicalName, updateRecord.Id)
                {
                    ["modifiedon"] = updateRecord["modifiedon"],
                    ["modifiedby"] = updateRecord["modifiedby"]
                };

                // forceUpdate took its modifiedon and modifiedby values before this call, and the
                // indexer used there requires both attributes on the mapped record; the protected
                // list also includes the target stage-entity lookups.
                await _target.PreparePluginParameters(updateRecord, new string[] { "createdon", "createdby", "modifiedon", "modifiedby",
     "activestagestartedon","activestageid","traversedpath","completedon" }.Concat(targetReferenceAttributes).ToArray());

                Tracing.Trace("updateRecord - Final", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, updateRecord);

                //Determine State Update
                var updateState = new Entity(updateRecord.LogicalName, updateRecord.Id);
                // State and status are moved out of the main update into their own request, so
                // updateRecord is sent without them.
                if (updateRecord.Contains("statecode"))
                {
                    updateState["statecode"] = updateRecord["statecode"];
                    updateRecord.Attributes.Remove("statecode");
                }

                if (updateRecord.Contains("statuscode"))
                {
                    updateState["statuscode"] = updateRecord["statuscode"];
                    updateRecord.Attributes.Remove("statuscode");
                }

                await _target.PreparePluginParameters(forceUpdate, new string[] {
                    "modifiedon", "modifiedby"
                });

                // Three requests per instance are queued in this order: attributes and stage, then
                // state and status, then the modifiedon/modifiedby write, which is queued last.
                await _batcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.UpdateRequest
                {
                    Target = updateRecord
                }, _updateTracker);

                await _batcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.UpdateRequest
                {
                    Target = updateState
                }, _updateTracker);

                await _batcher.AddAsync(new Microsoft.Xrm.Sdk.Messages.UpdateRequest
                {
                    Target = forceUpdate
                }, _updateTracker);

            }
            // Flushes the remaining update requests; their responses can still set the fault flag
            // checked below.
            await _batcher.Finish(_updateTracker);
            _updateTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("Update finished", 1, TracingCategory.Timing, correlationId);
            // A fault in any create or update batch keeps the old date, so the next run reads the
            // same delta again; counters are saved either way.
            if (!_errorOnUpdate)
                _counter.SetLastUpdate(_sourceBpfInfo.BpfEntityName + "-" + _targetBpfInfo.BpfEntityName, restartDate);
            _counter.SaveData();
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Stats.End(_targetBpfInfo.BpfEntityName);
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
