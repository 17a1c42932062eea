/*
 * Copies the records of one configured entity from a source CRM organization into a target
 * organization, comparing and updating matches, creating the rest and then fixing state and
 * hierarchy. OnRun loads metadata and two field-mapping dictionaries, builds the source query, and
 * fetches source and target records in parallel; RetrieveTargetData builds the target query and
 * edits the shared mappedFields dictionary in place while it does. Intersect and
 * solution-component entities are synced by set difference and the run ends there. All other
 * entities go through the source id groups (after CorrectSelectedEntitiesAsync may add
 * placeholders or stop the run): matched records are updated and unmatched ones collected, sorted
 * by hierarchy level, created in bulk, then activated or deactivated. Non-preview runs then apply
 * contact channel settings, root parent updates, plug-ins, workflows and actions, and an ancestor
 * repair pass; preview sessions call PreviewChanges instead and skip those write blocks.
 */
#region Imports

using CrmToOnline.CrmHelpers;
using CrmToOnline.Credentials;
using CrmToOnline.InformationEntities;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion Imports

namespace CrmToOnline.Processes
{
    public partial class CreateProcess : CtoProcess
    {
        /// <summary>
        /// Runs one full transfer for Config.EntityLogicalName. Cancellation is checked once per
        /// source group and once per created record, and is passed to the Task.Run calls and the
        /// bulk create. Several lists built in the main loop (createRecords, activateList,
        /// deActivateList, loadedButUnchanged) are only used after the loop ends.
        /// </summary>
        protected override async Task OnRun(CancellationToken cancellationToken)
        {
            // Captured before any other work; the result is held until the end of a non-preview
            // run, where a non-null value drives the contact channel and privacy updates.
            var changedChannelInformation = await ChangeContactChannels();

            #region Logik

            // In non-preview runs, plug-in steps and workflows for the entity are switched off in
            // the target before any record is written. In this method they are only reactivated
            // early, when more than 8000 source records were loaded.
            if (Config.Mode.SessionType != SessionModeType.Preview)
            {
                // The tracker is built with the configured abort behaviour and disposed as soon as
                // both deactivation calls have finished.
                using (var loggerts = new StatusTracker(Ui, StatusTracker.StatusTrackerType.Entity, Config.ProcessAbortBehaviour))
                {
                    Ui.WriteLine("");
                    Ui.WriteLine(" -> Deactivate Paugins in Target...");
                    await Task.Run(() => CrmManager.DeactivatePlugInSteps(Config.EntityLogicalName), cancellationToken);

                    Ui.WriteLine("");
                    Ui.WriteLine(" -> Deactivate Workflows in Target...");
                    await Task.Run(() => CrmManager.DeactivateWorkflows(Config.EntityLogicalName), cancellationToken);
                }
            }
            // Status codes that belong to the selected status; an empty list means no status
            // condition is added to either the source or the target query.
            var allowedStatuses = Config.GetStatusCodeForStatus(Config.StatusSelected);
            // Source and target metadata are loaded with the same user name and password but each
            // uses its own proxy path.
            EntityMetadata sMetadata = await CrmSchema.GetEntityMetadataAsync(Config.Server.SourceOrganizationUri, Config.User.Name,Config.Password, Config.SourceProxyPath);
            EntityMetadata tMetadata = await CrmSchema.GetEntityMetadataAsync(Config.Server.TargetOrganizationUri, Config.User.Name,Config.Password, Config.TargetProxyPath);

            // mappedFields is keyed by source field name, with the target field name as its value:
            // the key is used in the source query and the values become the target column set. It
            // is the same dictionary that RetrieveTargetData later edits.
            var mappedFields = await CrmSchema.GetMappedFields(Config, MappingType);
            var fieldMappings = await CrmSchema.GetMappedFields(Config, FieldMappingType);
            // The source primary id is added with a case-insensitive check, so a mapping that
            // already lists it in another casing does not add it a second time.
            var fieldsToLoad = CrmSchema.GetFieldsForRetrieve(mappedFields);
            if (!fieldsToLoad.Contains(sMetadata.PrimaryIdAttribute, StringComparer.CurrentCultureIgnoreCase))
            {
                fieldsToLoad.Add(sMetadata.PrimaryIdAttribute);
            }
            // Solution runs also need the extra '<primaryid>solutioncomponent' column, which the
            // set-difference branch reads as the element id of each source record.
            if (Config.Mode.SessionModule == SessionModeModuleType.Solution)
            {
                fieldsToLoad.Add(sMetadata.PrimaryIdAttribute.ToLowerInvariant() + "solutioncomponent");
            }
            // Only entities whose metadata says they are not intersect entities load statecode; an
            // unset IsIntersect adds nothing. Later, the presence of statecode on a record decides
            // whether it goes into the activate or deactivate list.
            if (sMetadata.IsIntersect.HasValue && !sMetadata.IsIntersect.Value)
            {
                fieldsToLoad.Add("statecode");
            }
            string hashedData = null;
            IEnumerable<string> changedDetectionFields = null;
            // Change detection needs both the detection field list and one stored hash for the
            // entity and selected status. If no detection fields are found, the run stops with an
            // exception before any query is built.
            if (Config.Mode.SessionModule == SessionModeModuleType.ChangeDetect)
            {
                changedDetectionFields = await CrmSchema.RetrieveChangedDetectionFieldMetadata(Config, Config.EntityLogicalName, Config.Mode.ChangeDetectionMode);
                hashedData = await CrmManager.GetChangeDetectionHashAsync(Config, Config.EntityLogicalName, Config.StatusSelected, changedDetectionFields);
                if (changedDetectionFields == null) {
                    throw new Exception("Change Detection Selected, but could not detect detection fields. Please make sure the filter relation is like 'Custom Entity'->'Standard Entity'.");
                }
            }
            var sBag = new QueryExpression(Config.EntityLogicalName);

            sBag.ColumnSet = new ColumnSet(fieldsToLoad.ToArray());

            // Only-selected sessions restrict the source query with an In condition on the primary
            // id; an empty selection leaves the query unrestricted.
            if (Config.Mode.SessionType == SessionModeType.OnlySelectedRecords && Config.SelectedRecords.Count > 0)
            {
                sBag.Criteria.AddCondition(sMetadata.PrimaryIdAttribute, ConditionOperator.In, Config.SelectedRecords.Cast<object>().ToArray());
            }

            if (allowedStatuses.Count != 0)
            {
                // The status condition goes on the source field whose mapped target is
                // Config.EntityStatusField, so the source query filters in source field names.
                sBag.Criteria.AddCondition(mappedFields.FirstOrDefault(i => i.Value == Config.EntityStatusField).Key, ConditionOperator.In, allowedStatuses.Cast<object>().ToArray());
            }

            // The compare modes hand the query to ApplyDetectionToFetch and keep the query it
            // returns; DirectCompare and HashSum instead compare record by record inside the main
            // loop.
            if (Config.Mode.SessionModule == SessionModeModuleType.ChangeDetect && (Config.Mode.ChangeDetectionMode == ChangeDetectionMode.Compare || Config.Mode.ChangeDetectionMode == ChangeDetectionMode.CompareContentMatched))
            {
                sBag = CrmSchema.ApplyDetectionToFetch(sBag, changedDetectionFields.ToArray());
            }
            // The configured filter is merged in: its conditions and sub-filters are appended to
            // the top-level criteria. A link entity to an entity that is already linked has its
            // criteria added to the existing link; otherwise the filter's own LinkEntity object is
            // attached. For example, two filter links to the same entity both add their criteria
            // to one link.
            if (Config.EntityFilter != null)
            {
                sBag.Criteria.Conditions.AddRange(Config.EntityFilter.Conditions);
                sBag.Criteria.Filters.AddRange(Config.EntityFilter.Filters);

                foreach (LinkEntity linkEntity in Config.EntityFilter.LinkEntities)
                {
                    var found = sBag.LinkEntities.FirstOrDefault(le => le.LinkToEntityName == linkEntity.LinkToEntityName);
                    if (found != null)
                    {
                        found.LinkCriteria.Conditions.AddRange(linkEntity.LinkCriteria.Conditions);
                        found.LinkCriteria.Filters.AddRange(linkEntity.LinkCriteria.Filters);
                    }
                    else
                    {
                        sBag.LinkEntities.Add(linkEntity);
                    }
                }
            }
            // Both retrievals start at once and run in parallel. Each continuation records the
            // count in its tracker; reading task.Result there rethrows if the retrieval failed, so
            // the awaited task faults too.
            var retrieveSourceDataTask = Task.Run(() => CrmManager.RetrieveAllEntityRecords(Config.Server.SourceCrmConnection, sBag), cancellationToken)
                .ContinueWith(task =>
                {
                    _getSourceTracker.Total = task.Result.Count;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });
            // RetrieveTargetData may return Guid.Empty placeholders in preview runs instead of
            // querying, and it removes entries from mappedFields while the source retrieval is
            // running.
            var retrieveTargetDataTask = Task.Run(() => RetrieveTargetData(sMetadata,tMetadata,mappedFields), cancellationToken)
                .ContinueWith(task =>
                {
                    _getTargetTracker.Total = task.Result.Count;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    return task.Result;
                });

            List<Entity> sourceRecords;
            List<Entity> targetRecords;

            // Both tasks are already running, so awaiting them one after the other does not
            // serialize the two retrievals.
            sourceRecords = await retrieveSourceDataTask;
            targetRecords = await retrieveTargetDataTask;

            // Finds the source field that maps onto the source primary id attribute. The Id of the
            // EntityReference held in that field is the key that matches a source record to a
            // target record Id.
            string sourcePrimaryIdAttributeName = mappedFields.FirstOrDefault(i => i.Value == sMetadata.PrimaryIdAttribute).Key;

            // Intersect and solution-component entities skip the field-by-field comparison. Target
            // records whose Id is missing from the source element ids are deleted, source records
            // whose Id is missing from the target element ids are created, and the method returns
            // without any state, hierarchy or post-processing step.
            if ((sMetadata.IsIntersect ?? false) || Config.Mode.SessionModule == SessionModeModuleType.Solution)
            {
                Func<Entity, Guid> sourceElementIdSelector;

                if (Config.Mode.SessionModule == SessionModeModuleType.Solution)
                {
                    // In solution runs each source element is identified by the Guid in its
                    // solutioncomponent column; in intersect runs it is identified by the Id of
                    // the reference in the mapped primary id field.
                    sourceElementIdSelector = (record) => record.GetAttributeValue<Guid>(sMetadata.PrimaryIdAttribute.ToLowerInvariant() + "solutioncomponent");
                }
                else
                {
                    sourceElementIdSelector = (record) => record.GetAttributeValue<EntityReference>(sourcePrimaryIdAttributeName).Id;
                }

                Task<List<Entity>> internalTargetRecordsTask;

                if (Config.Mode.SessionModule == SessionModeModuleType.Solution)
                {
                    var query = new QueryExpression()
                    {
                        EntityName = solutioncomponent.EntityLogicalName,
                        ColumnSet = new ColumnSet("objectid"),
                        Criteria = new FilterExpression(LogicalOperator.And){
                            Conditions = {
                                new ConditionExpression("solutionid",ConditionOperator.Equal,Config.SolutionFilter)
                            }
                        }
                    };
                    // Task.FromResult does not make this asynchronous: RetrieveAllEntityRecords
                    // runs right here, and the wrapper only supplies a completed task for the
                    // WhenAll below.
                    internalTargetRecordsTask = Task.FromResult(CrmManager.RetrieveAllEntityRecords(Config.Server.TargetCrmConnection, query));
                }
                else
                {
                    internalTargetRecordsTask = Task.FromResult(targetRecords);
                }

                // Both tasks are already finished at this point, so WhenAll completes at once; it
                // is kept so that the Result reads below cannot block.
                await Task.WhenAll(retrieveSourceDataTask, internalTargetRecordsTask);
                var sourceElements = new HashSet<Guid>(retrieveSourceDataTask.Result.Select(sourceElementIdSelector));

                var targetElements = new HashSet<Guid>(internalTargetRecordsTask.Result.Select(e => e.Id));

                // Deletions are taken from the original target retrieval even in solution runs,
                // while creations are compared against the solution component ids gathered above.
                CrmManager.DeleteEntityRecords(Config.Server.TargetCrmConnection,
                    retrieveTargetDataTask.Result.Where(e => !sourceElements.Contains(e.Id)));

                CrmManager.CreateEntityRecords(Config.Server.TargetCrmConnection,
                    retrieveSourceDataTask.Result.Where(ch => !targetElements.Contains(ch.Id)));
                return;
            }

            // Source records are grouped by the Id of their mapped primary id reference, so
            // several source rows can share a key. Every source record must carry that reference,
            // because GetAttributeValue returns null when it is absent and reading .Id would
            // throw.
            var sourceRecordsLookup = sourceRecords.ToLookup(record => record.GetAttributeValue<EntityReference>(sourcePrimaryIdAttributeName).Id);
            // Only the first target record per Id is kept. For example, 50 preview placeholders
            // that all carry Guid.Empty collapse into a single dictionary entry.
            var targetRecordsDictionary = targetRecords.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
            // A null lookup means the selected-records check failed and already called
            // ProcessReady, so the run ends here with nothing written.
            sourceRecordsLookup = await CorrectSelectedEntitiesAsync(sourceRecordsLookup);
            if (sourceRecordsLookup == null)
            {
                return;
            }
            // Keys of all source groups, including any placeholders that were added; the
            // root-element update later skips ids found in this set.
            var allSourceIdsSet = new HashSet<Guid>(sourceRecordsLookup.Select(e => e.Key));

            #region Update, delete and preperation of create

            var createRecords = new List<Entity>();
            // Ids collected here have their change-detection hash stored after the loop. This
            // covers unchanged records, previewed matches and records updated without the
            // fallback.
            var loadedButUnchanged = new List<Guid>();

            // Both lists are only sent inside the create block further down, which runs when
            // createRecords is not empty.
            var deActivateList = new List<EntityReference>();
            var activateList = new List<EntityReference>();

            var parents = new HashSet<Guid>();
            var targetRecordsDictionaryItems = targetRecordsDictionary;
            // Each group is either matched to an existing target record by its key and updated, or
            // treated as new and added to createRecords.
            foreach (var primaryIdGroup in sourceRecordsLookup)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Awaited once per group here, and again once per record in the create branch.
                await OnEntityProcessing();
                List<Entity> sourceRecordsItems = new List<Entity>(primaryIdGroup);
                Entity targetRecordsItem;
                if (targetRecordsDictionaryItems.TryGetValue(primaryIdGroup.Key, out targetRecordsItem))
                {
                    List<Entity> targetRecordsItems = new List<Entity>
                    {
                        targetRecordsItem
                    };
                    // Only the first source record of a matched group is compared and written; any
                    // further records that share the key are not processed in this branch.
                    Entity sourceRecord = sourceRecordsItems[0];
                    Entity targetRecord = targetRecordsItems[0];
                    // ProcessRecord and PreviewChanges fill this map. Entries with string keys
                    // name a target lookup attribute and are used below to queue a parent update.
                    var unmatchedIds = new Dictionary<object, EntityReference>();

                    #region Detection detail code
                    // When change detection finds a record unchanged, 'continue' moves straight to
                    // the next group, so neither ProcessReady nor the state lists are touched for
                    // it.
                    if (Config.Mode.SessionModule == SessionModeModuleType.ChangeDetect)
                    {
                        switch (Config.Mode.ChangeDetectionMode)
                        {
                            case ChangeDetectionMode.DirectCompare:
                                if (CrmSchema.CompareDirect(sourceRecord, targetRecord, changedDetectionFields.ToArray()))
                                {
                                    loadedButUnchanged.Add(sourceRecord.Id);
                                    continue;
                                }
                                break;
                            case ChangeDetectionMode.HashSum:
                                // HashSum builds a hash from the source and target pair and
                                // compares it with the single hash loaded for the entity before
                                // the query was built.
                                var hashedContent = CrmSchema.GetDetectionHashCode(sourceRecord, targetRecord, changedDetectionFields.ToArray());
                                if (CrmSchema.CompareDirect(hashedContent, hashedData))
                                {
                                    loadedButUnchanged.Add(sourceRecord.Id);
                                    continue;
                                }
                                break;
                        }
                    }
                    #endregion

                    switch (Config.Mode.SessionType)
                    {
                        // A previewed match is shown but not written, and its id still counts
                        // toward the stored hash, because the hash step further down also runs in
                        // preview sessions.
                        case SessionModeType.Preview:
                            await CrmSchema.PreviewChanges(sourceRecord, targetRecord, fieldsToLoad, this, mappedFields, fieldMappings, unmatchedIds);
                            loadedButUnchanged.Add(sourceRecord.Id);
                            break;
                        default:
                            Entity changedRecord;
                            var donotDelete = false;
                            var skipUpdateOfParent = false;
                            // Only IsIntersect == false writes field changes. A null or true value
                            // skips ProcessRecord and marks the record as not to be added to the
                            // hash list.
                            if (sMetadata.IsIntersect == false)
                            {
                                try
                                {
                                    // On success the parent update below is skipped, because
                                    // skipUpdateOfParent becomes true.
                                    await CrmSchema.ProcessRecord(sourceRecord, targetRecord, this, mappedFields, fieldMappings, unmatchedIds);
                                    changedRecord = targetRecord;
                                    skipUpdateOfParent = true;
                                }
                                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
                                {
                                    // If the fault is not handled, the record is finished at once:
                                    // ProcessReady is called and 'break' leaves the switch, so no
                                    // state change and no parent update are queued. If it is
                                    // handled, ProcessRecord runs again with the extra true flag
                                    // and the parent update is still allowed.
                                    if (!HandlingRecordUpdateFailure(fe))
                                    {
                                        ProcessReady();
                                        break;
                                    }
                                    await CrmSchema.ProcessRecord(sourceRecord, targetRecord, this, mappedFields, fieldMappings, unmatchedIds, true);
                                    changedRecord = targetRecord;
                                    donotDelete = true;

                                }
                            }
                            else
                            {
                                changedRecord = targetRecord;
                                donotDelete = true;
                            }


                            // Source state 0 always queues activation. Any other source state
                            // queues deactivation only when it differs from the target state: for
                            // example, source 1 and target 0 deactivates, while source 1 and
                            // target 1 queues nothing. The target record must carry statecode for
                            // that comparison.
                            if (sourceRecord.Attributes.Contains("statecode") && !(sMetadata.IsIntersect ?? false))
                            {
                                if (sourceRecord.GetAttributeValue<OptionSetValue>("statecode").Value == 0)
                                {
                                    activateList.Add(changedRecord.ToEntityReference());
                                }
                                else
                                {
                                    if (sourceRecord.GetAttributeValue<OptionSetValue>("statecode").Value != changedRecord.GetAttributeValue<OptionSetValue>("statecode").Value)
                                    {
                                        deActivateList.Add(changedRecord.ToEntityReference());
                                    }
                                }
                            }

                            // Takes the first entry with a string key; when there is none, the
                            // default pair has a null Key and the check below fails.
                            var parentAttribute = (from pair in unmatchedIds
                                                   where pair.Key is string
                                                   select pair)
                                 .FirstOrDefault();

                            if (!skipUpdateOfParent && !string.IsNullOrEmpty(parentAttribute.Key as string))
                            {
                                var attributeName = parentAttribute.Key as string;
                                // The target attribute is mapped back to its source field. The
                                // fetch name is that field's fieldMappings value if it has one;
                                // otherwise it is the field name with a trailing 'ref' removed, so
                                // 'parentref' becomes 'parent'.
                                var parentAttributeName = mappedFields.FirstOrDefault((i) => i.Value == attributeName).Key;
                                var fetch = fieldMappings.ContainsKey(parentAttributeName as string)
                                    ? fieldMappings[parentAttributeName as string]
                                    : (parentAttributeName.EndsWith("ref") ? parentAttributeName.Remove((parentAttributeName.Length - 3), 3) : parentAttributeName);

                                CrmSchema.AddParentUpdateRequestToBackroundListAndAssignChannels(changedRecord, Config.EntityLogicalName, fetch, parentAttribute.Value, unmatchedIds, this);
                            }

                            // Records that went through the fallback retry, and intersect or
                            // unknown-intersect records, are left out of the change-detection hash
                            // list.
                            if (!donotDelete) { loadedButUnchanged.Add(sourceRecord.Id); }

                            ProcessReady();
                            break;
                    }
                }
                else
                {
                    // Create
                    switch (Config.Mode.SessionType)
                    {
                        case SessionModeType.Preview:
                            {
                                // The create preview shows only the first record of the group,
                                // with a null target.
                                var createData = sourceRecordsItems[0];

                                var unmatchedIds = new Dictionary<object, EntityReference>();

                                await CrmSchema.PreviewChanges(createData, null, fieldsToLoad, this, mappedFields, fieldMappings, unmatchedIds);
                            }
                            break;
                        default:
                            // Unlike the update branch, every source record in an unmatched group
                            // becomes its own new entity.
                            foreach (var fetchRecord in sourceRecordsItems)
                            {
                                var isSkiped = false;
                                cancellationToken.ThrowIfCancellationRequested();
                                await OnEntityProcessing();
                                var newRecord = new Entity(Config.EntityLogicalName);
                                var unmatchedIds = new Dictionary<object, EntityReference>();
                                try
                                {
                                    await CrmSchema.ProcessRecord(fetchRecord, newRecord, this, mappedFields, fieldMappings, unmatchedIds);
                                    // An inactive source record is processed a second time onto
                                    // the same newRecord, from a CopyTo copy with statecode and
                                    // statuscode removed.
                                    if ((fetchRecord.Contains("statecode") &&
                                        fetchRecord.GetAttributeValue<OptionSetValue>("statecode").Value != 0))
                                    {
                                        Entity copyFetchRecord = new Entity(fetchRecord.LogicalName);
                                        fetchRecord.CopyTo(copyFetchRecord);
                                        copyFetchRecord.Attributes.Remove("statecode");
                                        copyFetchRecord.Attributes.Remove("statuscode");
                                        await CrmSchema.ProcessRecord(copyFetchRecord, newRecord, this, mappedFields, fieldMappings, unmatchedIds);
                                    }
                                }
                                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
                                {
                                    // An unhandled fault drops the record when the entity is not
                                    // marked as intersect (false or null). Intersect entities fall
                                    // through to the fallback ProcessRecord call, just as handled
                                    // faults do.
                                    if (!HandlingRecordUpdateFailure(fe))
                                    {
                                        ProcessReady();
                                        if (sMetadata.IsIntersect != true)
                                            continue;
                                    }
                                    await CrmSchema.ProcessRecord(fetchRecord, newRecord, this, mappedFields, fieldMappings, unmatchedIds, true);
                                    isSkiped = true;
                                }
                                // Every record that reaches this line is created later, including
                                // records that used the fallback.
                                createRecords.Add(newRecord);
                                // The last clause excludes intersect entities, and the inner check
                                // needs statecode, so in effect only records without the fallback,
                                // of non-intersect entities, that carry statecode are queued here.
                                // State 0 goes to the activate list and any other state to the
                                // deactivate list.
                                if (((!isSkiped) || (isSkiped && sMetadata.IsIntersect.HasValue && sMetadata.IsIntersect.Value == true)) && (sourceRecordsItems.Count > 1 || fetchRecord.Attributes.Contains("statecode")) && !(sMetadata.IsIntersect ?? false))
                                {
                                    if (fetchRecord.Attributes.Contains("statecode"))
                                    {
                                        if (fetchRecord.GetAttributeValue<OptionSetValue>("statecode").Value == 0)
                                        {
                                            activateList.Add(newRecord.ToEntityReference());
                                        }
                                        else
                                        {
                                            deActivateList.Add(newRecord.ToEntityReference());
                                        }
                                    }
                                }
                                                           

                               
                                // Records that used the fallback, for entities explicitly marked
                                // non-intersect and outside change detection, end here without a
                                // parent update.
                                if (isSkiped && sMetadata.IsIntersect == false && Config.Mode.SessionModule != SessionModeModuleType.ChangeDetect)
                                {
                                    ProcessReady();
                                    continue; //Skip update auf the parent fields
                                }

                                while ((parents.Contains(newRecord.Id)) && Config.EntityHierarchyPresent == true)
                                {
                                    Thread.Sleep(1000);
                                }

                                var parentAttribute = (from pair in unmatchedIds
                                                       where pair.Key is string
                                                       select pair)
                                            .FirstOrDefault();

                                // The parent update is queued the same way as in the update
                                // branch, but for the newly built record.
                                if (!string.IsNullOrEmpty(parentAttribute.Key as string))
                                {

                                    var attributeName = parentAttribute.Key as string;
                                    var parentAttributeName = mappedFields.FirstOrDefault((i) => i.Value == attributeName).Key;
                                    var fetch = fieldMappings.ContainsKey(parentAttributeName as string)
                                        ? fieldMappings[parentAttributeName as string]
                                        : (parentAttributeName.EndsWith("ref") ? parentAttributeName.Remove((parentAttributeName.Length - 3), 3) : parentAttributeName);

                                    CrmSchema.AddParentUpdateRequestToBackroundListAndAssignChannels(newRecord, Config.EntityLogicalName, fetch, parentAttribute.Value, unmatchedIds, this);
                                }

                                ProcessReady();
                            }
                            break;
                    }
                }
            }

            #region Contract Line Detection in preview or packages


            // The contract-line check sees the full createRecords list before any hierarchy
            // sorting removes items from it.
            CrmSchema.CheckAndReactionToContractLineProcessFlow(Config, sMetadata, createRecords, Ui);

            #endregion

            // Hashes are stored only when change detection ran (detection fields are set) and the
            // entity is explicitly non-intersect or the session is a preview.
            if (loadedButUnchanged.Count > 0 && changedDetectionFields != null && (sMetadata.IsIntersect == false || Config.Mode.SessionType == SessionModeType.Preview))
            {
                await CrmManager.CreateChangeDetectionHashAsync(Config, loadedButUnchanged, CrmSchema, Config.EntityLogicalName, changedDetectionFields.ToArray());
            }

            #endregion Update, delete and preperation of create
            // Awaited before the create phase begins, and again once it has finished.
            await WaitUntilActionWasFinished();

            if (Config.Mode.SessionType != SessionModeType.Preview)
            {
                if (createRecords.Count > 0)
                {
                    var sortedRecords = new List<Entity>();

                    #region Parent detection presort


                    // The records are sorted into hierarchy levels. parents starts as the parent
                    // ids that lie outside the batch; each round takes every record that has no
                    // parent or whose parent is already in parents. For example, with A (no
                    // parent), B under A, C under B and D under an existing X: parents is {X},
                    // then A and D form the first level, then B, then C. Records whose parent
                    // never becomes available stay in createRecords.
                    if (Config.EntityHierarchyPresent == true)
                    {
                        Ui.WriteLine("  --> Parent update present for hierarchical entity or restore of old parent-child relationships. Sorting by hierarchical level ...");

                        //Add all entities with null parent to hierarchy list

                        sourcePrimaryIdAttributeName = mappedFields.FirstOrDefault((i) => i.Value == Config.EntityPrimaryIdField).Key;
                        var sourceParentAttributeName = mappedFields.FirstOrDefault((i) => i.Value == sMetadata.HierarchicalAttribute).Key;

                        createRecords.Where(item => item.Contains(sourceParentAttributeName))
                                    .ToList()
                                    .ForEach(d =>
                                    {
                                        parents.Add(d.GetAttributeValue<EntityReference>(sourceParentAttributeName).Id);
                                    });
                        // Removes the ids of records that are themselves being created, so only
                        // parents that exist outside the batch count as available from the start.
                        parents.RemoveWhere((o) => createRecords.Select(r => r.GetAttributeValue<EntityReference>(sourcePrimaryIdAttributeName).Id).Contains(o));
                        while ((from item in createRecords where !item.Contains(sourceParentAttributeName) || parents.Contains(item.GetAttributeValue<EntityReference>(sourceParentAttributeName).Id) select item).Count() > 0)
                        {
                            var equalRecords = new List<Entity>(from item in createRecords where !item.Contains(sourceParentAttributeName) || parents.Contains(item.GetAttributeValue<EntityReference>(sourceParentAttributeName).Id) select item);
                            var equalIds = new List<Guid>(from item in createRecords where !item.Contains(sourceParentAttributeName) || parents.Contains(item.GetAttributeValue<EntityReference>(sourceParentAttributeName).Id) select item.GetAttributeValue<EntityReference>(sourcePrimaryIdAttributeName).Id);
                            sortedRecords.AddRange(equalRecords);
                            //Mark all entities set in this run as available parents and set to the hierarchy list
                            parents.UnionWith(equalIds);
                            createRecords.RemoveAll(item => equalRecords.Contains(item));
                        }
                    }

                    #endregion

                    // When any record was sorted, only sortedRecords are created; records still
                    // left in createRecords after the loop are not part of the create call.
                    var finalCreateRecords = sortedRecords.Count > 0 ? sortedRecords : createRecords;
                    await CrmSchema.PreloadReferenceSchemasAsync(Config, mappedFields, buildedEntitiesForPreview);
                    await CrmManager.StartCreateOperationAsync(Config, finalCreateRecords, Processed, CrmSchema, cancellationToken);


                    #region Update for couple elements in async channel
                    Ui.WriteLine("  --> Update for couple elements in async channel");
                    // The bulk starts with the requests already held in relationReqList, and the
                    // activation updates below are appended to the same collection.
                    var updateBulk = new OrganizationRequestCollection();
                    updateBulk.AddRange(relationReqList);
                    while ((from item in finalCreateRecords where !item.Contains("statecode") || (item.Contains("statecode") && item.GetAttributeValue<OptionSetValue>("statecode").Value == 0) select item).Count() < finalCreateRecords.Count)
                    {
                        //Need to wait, because all records need to be created
                        Thread.Sleep(10);
                    }
                    // Each created record is re-queued by state: a non-zero state goes to the
                    // deactivate list, and anything else is activated by its primary id. A record
                    // with an empty Id is resolved through a lookup on its 'name' attribute, and
                    // First() throws when that lookup finds nothing.
                    foreach (var item in finalCreateRecords)
                    {
                        if (item.Contains("statecode") && item.GetAttributeValue<OptionSetValue>("statecode").Value != 0)
                        {
                            deActivateList.Add(item.ToEntityReference());
                            continue;
                        }
                        if (!item.Contains(sMetadata.PrimaryIdAttribute))
                        {
                            if (item.Id == Guid.Empty)
                            {
                                var nameKey = item.Attributes.FirstOrDefault(o => o.Key.ToLower() == "name");
                                var record = new EntityReference(item.LogicalName, startCrmSchema.GetIdByValuesWithConnection(Config.EntityLogicalName, nameKey.Value, nameKey.Key).First());
                                activateList.Add(record);
                            }
                            else
                            {
                                activateList.Add(new EntityReference(item.LogicalName, item.Id));
                            }
                        }
                        else
                        {
                            activateList.Add(item.ToEntityReference());
                        }
                    }


                    // Activation is sent as a plain update that sets statecode to 0. No
                    // de-duplication takes place, so a record queued both in the main loop and
                    // here gets two requests.
                    foreach (var activateRecord in activateList)
                    {
                        updateBulk.Add(new UpdateRequest()
                        {
                            Target = new Entity(Config.EntityLogicalName)
                            {
                                Id = activateRecord.Id,
                                Attributes = { new KeyValuePair<string, object>("statecode", new OptionSetValue(0)) }
                            }
                        });
                    }
                    await CrmManager.ProcessOrganizationRequestBulk(Config.Server.TargetCrmConnection, updateBulk, this, "Process update backround values as requested");
                    // Deactivation uses a SetStateRequest per record with state 1 and the
                    // configured target status, or 2 when StatusSelectedTarget is -1. Each request
                    // runs on its own; a failure on one record does not stop the loop.
                    foreach (var deActivateRecord in deActivateList)
                    {
                        var setStateRequest = new SetStateRequest()
                        {
                            EntityMoniker = new EntityReference(Config.EntityLogicalName, deActivateRecord.Id),
                            State = new OptionSetValue(1),
                            Status = new OptionSetValue(Config.StatusSelectedTarget == -1 ? 2 : Config.StatusSelectedTarget)
                        };
                        try
                        {
                            Config.Server.TargetCrmConnection.Execute(setStateRequest);
                        }
                        catch
                        {
                        }
                    }
                    #endregion
                }

                await WaitUntilActionWasFinished();
                // Contract line updates gathered during processing are sent in one bulk after the
                // create work has finished.
                if (updateContractLineList.Count > 0)
                {
                    var updateLinesRequest = new OrganizationRequestCollection();
                    updateLinesRequest.AddRange(updateContractLineList);
                    Ui.WriteLine("  --> Update for contract lines");
                    await CrmManager.ProcessOrganizationRequestBulk(Config.Server.TargetCrmConnection, updateLinesRequest, this, "Process update backround values as requested");
                }
                if (changedChannelInformation != null)
                {
                    ChangeInformationCollection channelSortedResults = CrmSchema.ApplyChannelChanges(changedChannelInformation);
                    // For entities other than contact, each sorted change gets the current
                    // entity's logical name in its reference.
                    if (Config.EntityLogicalName != "contact")
                    {
                        foreach (var item in channelSortedResults)
                        {
                            item.ChangeEntityReference.LogicalName = Config.EntityLogicalName;
                        }
                    }
                    // For these three entity types the flags are written per record. The current
                    // flags are loaded first, records no longer in the target are skipped, and
                    // only attributes that are valid for create and not already true there are
                    // sent. For example, if a change sets donotemail and donotphone and the target
                    // already has donotemail true, only donotphone is sent. This branch iterates
                    // changedChannelInformation, not the sorted results.
                    if (Config.EntityLogicalName == "quoteclose" || Config.EntityLogicalName == "opportunityclose" || Config.EntityLogicalName == "incidentresolution")
                    {
                        var notCreatableAttributes = tMetadata.Attributes.Where(t => !t.IsValidForCreate.Value).Select(a => a.LogicalName).ToArray();
                        var updateChangesettings = new OrganizationRequestCollection();
                        foreach (var item in changedChannelInformation)
                        {
                            var originalEntity = await CrmManager.GetDataEntityAsync(Config.Server.TargetCrmConnection,
                                Config.EntityLogicalName,
                                item.ChangeEntityReference.Id,
                                new string[] { "activityid", "channelaccessprivacycodename", "donotpostalmail", "donotbulkpostalmail", "donotemail", "donotbulkemail", "donotphone", "donotfax" },
                                null,
                                cancellationToken);
                            if (originalEntity == null) { continue; }
                            var updateEntity = new Entity(Config.EntityLogicalName);
                            updateEntity.Id = item.ChangeEntityReference.Id;
                            updateEntity.Attributes.AddRange(item.ChangeFieldNames.
                                Where(o => !notCreatableAttributes.Contains(o.Key)).
                                Where(i => !originalEntity.Contains(i.Key) || !originalEntity.GetAttributeValue<bool>(i.Key)));
                            updateChangesettings.Add(new UpdateRequest() { Target = updateEntity });
                        }
                        await CrmManager.ProcessOrganizationRequestBulk(Config.Server.TargetCrmConnection,
                            updateChangesettings,
                            this, "Backround update of contact channel u. privacy settings ...");
                    }
                    else
                    {
                        await CrmManager.ProcessOrganizationRequestBulk(Config.Server.TargetCrmConnection,
                            CrmSchema.GenerateOrganizationRequestCollection(channelSortedResults, Config.EntityLogicalName),
                            this, "Backround update of contact channel u. privacy settings ...");
                    }
                }


                #region Parent update for not processed entities

                // For hierarchical entities, parent ids referenced by source records that are not
                // themselves source record Ids count as root elements, taken once each. Each root
                // that is also missing from allSourceIdsSet gets an update pointing its
                // hierarchical attribute at its own id, with SuppressParentCheck set.
                if (Config.EntityHierarchyPresent)
                {
                    var rootElements = new Guid[0];
                    await Task.Run(() =>
                    {
                        var parent = mappedFields.FirstOrDefault((i) => i.Value == sMetadata.HierarchicalAttribute).Key;


                        var lookup = sourceRecords.Where(item => item.Contains(parent));
                        rootElements = lookup.Where(item => !lookup.Select(r => r.Id).Contains(item.GetAttributeValue<EntityReference>(parent).Id)).Select(item => item.GetAttributeValue<EntityReference>(parent).Id).Distinct().ToArray();

                    });
                    if (rootElements.Count() > 0)
                    {
                        Ui.WriteLine("  --> Update for root entities");
                        var updateBag = new OrganizationRequestCollection();
                        foreach (var item in rootElements)
                        {

                            if (!allSourceIdsSet.Contains(item))
                            {
                                updateBag.Add(new UpdateRequest()
                                {
                                    Target = new Entity(Config.EntityLogicalName) { Id = item }
                                         .WithAttributeValue(sMetadata.HierarchicalAttribute, new EntityReference(Config.EntityLogicalName, item)),
                                    ["SuppressParentCheck"] = true
                                });
                            }
                        }
                        await CrmManager.ProcessOrganizationRequestBulk(Config.Server.TargetCrmConnection, updateBag, this, "Foreground update of source ancestor root elements ...");
                    }
                }

                #endregion Parent update for not processed entities

             
                Ui.WriteLine("");
                Ui.WriteLine("---------------------");
                Ui.WriteLine("  --> Run Plug-In (only Selected Records) ...");
                await Task.Run(() => CrmManager.RunPlugIn(Config.EntityLogicalName, Config.SelectedRecords), cancellationToken);
                Ui.WriteLine("  --> Running Create Workflows (only Selected Records) ...");
                await Task.Run(() => CrmManager.RunWorkflows(Config.EntityLogicalName, Config.SelectedRecords), cancellationToken);
                Ui.WriteLine("  --> Running Create Actions (only Selected Records) ...");
                await Task.Run(() => CrmManager.RunActions(Config.EntityLogicalName, Config.SelectedRecords), cancellationToken);

                // Large runs reactivate early; only ReactivatePlugInSteps is called here.
                if (sourceRecords.Count > 8000)
                {
                    Ui.WriteLine("");
                    Ui.WriteLine(" -> Reactivate now (early) Plugins and Workflows in Target...");
                    await Task.Run(() => CrmManager.ReactivatePlugInSteps(Config.EntityLogicalName), cancellationToken);
                }
                // After restoring the auto-number values, every settings entry whose value is true
                // is removed. ToArray takes a snapshot first, because removing keys from the
                // dictionary while enumerating it would throw.
                if (isAutoNumbering && Config.EntityHierarchyPresent)
                {
                    Ui.WriteLine("Restoring Auto-Numbering settings ...");
                    CrmManager.SetAutoNumberValues(Config.Server.TargetCrmConnection, sMetadata.HierarchicalAttribute, Config.EntityLogicalName, buildedEntitiesForPreview.FirstOrDefault());
                    foreach (var removeItem in Config.AutoNumberingsProcessSettings.Where(i => i.Value).ToArray())
                    {
                        Config.AutoNumberingsProcessSettings.Remove(removeItem.Key);
                    }
                }

                #region Ancestor and basic element detection


                // The ancestor pass compares both organizations again. Source records that have a
                // parent but whose Id is not present in the target get their hierarchical
                // attribute set in the target, and target records whose basicField value matches
                // no source record are deleted. Any exception in the pass ends it with a warning.
                if (Config.EntityHierarchyPresent == true)
                {
                    Ui.WriteLine("");
                    Ui.WriteLine("------------------");
                    Ui.WriteLine("Running Ancestors and basic entity loops detection...");

                    var parent = mappedFields.FirstOrDefault((i) => i.Value == sMetadata.HierarchicalAttribute).Key;
                    // basicField is the fieldMappings key whose value is the primary id field; it
                    // is the value used to match records across the two organizations.
                    var basicField = fieldMappings.FirstOrDefault((i) => i.Value == Config.EntityPrimaryIdField).Key;

                    try
                    {
                        var repairSource = (await Task.Run(() => CrmManager.RetrieveAllEntityRecords(Config.Server.SourceCrmConnection,
                            new QueryExpression(Config.EntityLogicalName)
                            {
                                ColumnSet = new ColumnSet(parent, basicField)
                            },
                            cancellationToken)));
                        var repairTarget = (await Task.Run(() => CrmManager.RetrieveAllEntityRecords(Config.Server.TargetCrmConnection,
                            new QueryExpression(Config.EntityLogicalName)
                            {
                                ColumnSet = new ColumnSet(basicField)
                            },
                            cancellationToken)));
                        // A record counts as present in the target when a target record has the
                        // same Id.
                        var filter = new Func<Entity, bool>((item) => repairTarget.Select(r => r.Id).Contains(item.Id));

                        foreach (var repairRecord in repairSource.Where(item => item.Contains(parent) && !filter(item)))
                        {
                            var setter = new Entity(Config.EntityLogicalName)
                            {
                                Id = repairRecord.Id
                            };
                            var parentRef = repairRecord.GetAttributeValue<EntityReference>(parent);

                            while (!filter(repairRecord) && repairSource.Where(item => item.Id == parentRef.Id).Count() != 0 && repairSource.Where(item => item.Id == parentRef.Id).First().Contains(parent))
                            {
                                parentRef = repairSource.Where(item => item.Id == parentRef.Id).First().GetAttributeValue<EntityReference>(parent);
                            }

                            if (filter(repairRecord))
                            {
                                setter.Attributes.Add(sMetadata.HierarchicalAttribute, parentRef);
                            }
                            else
                            {
                                // The new parent is the first target id found for a record with
                                // the same basicField value.
                                setter.Attributes.Add(sMetadata.HierarchicalAttribute, new EntityReference(Config.EntityLogicalName, startCrmSchema.GetIdByValuesWithConnection(Config.EntityLogicalName, repairRecord[basicField], basicField).FirstOrDefault()));
                            }

                            bool retry = true;

                            while (retry)
                            {
                                try
                                {
                                    // The update is sent with SuppressParentCheck; an exception is
                                    // written to debug output and the loop moves on to the next
                                    // record.
                                    Config.Server.TargetCrmConnection.Execute(new UpdateRequest()
                                    {
                                        Target = setter,
                                        ["SuppressParentCheck"] = true
                                    });
                                    retry = false;
                                }
                                catch (Exception ex)
                                {
                                    retry = false;
                                    Debug.WriteLine(ex.Message);
                                }
                            }
                        }
                        Ui.WriteLine("Process has been finished delete useless requests ...");

                        // Only target records with a non-empty basicField are considered, and any
                        // whose value does not occur among the source basicField values is
                        // deleted. For example, source values {X, Y} and target values {X, Z}
                        // delete the record holding Z.
                        CrmManager.DeleteEntityRecords(Config.Server.TargetCrmConnection,
                            (await Task.Run(() => CrmManager.RetrieveAllEntityRecords(Config.Server.TargetCrmConnection,
                            new QueryExpression(Config.EntityLogicalName)
                            {
                                ColumnSet = new ColumnSet(basicField),
                                Criteria = new FilterExpression(LogicalOperator.And)
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression(basicField, ConditionOperator.NotNull),
                                        new ConditionExpression(basicField, ConditionOperator.NotEqual, string.Empty)
                                    }
                                }
                            },
                            cancellationToken))).Where(item => !(from i in repairSource select i[basicField]).Contains(item[basicField])));
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in the ancestor pass, including a source record
                        // missing basicField, is written to debug output and reported as a
                        // warning, and the run continues.
                        Debug.WriteLine(ex.Message);
                        Ui.WriteLine("WARNING: Count not run Ancestors and primary detection!");
                    }
                }

                #endregion Ancestor and basic element detection
            }
            #endregion
        }

        /// <summary>
        /// Builds and runs the target query. This method also removes mappings from the
        /// mappedFields dictionary it is given, and OnRun keeps using that same dictionary
        /// afterwards.
        /// </summary>
        private async Task<List<Entity>> RetrieveTargetData(EntityMetadata sMetadata, EntityMetadata tMetadata, Dictionary<string, string> mappedFields)
        {
            // Drop statecode when not selected or override default statecode
            if (Config.Mode.SessionType != SessionModeType.Preview)
            {
                // With OverrideStates on, the statecode and statuscode mappings are removed, so
                // those fields are neither loaded from the target nor part of its column set.
                if (Config.OverrideStates)
                {
                    Ui.WriteLine(" -> statecode override is on, statecode and statuscode are temporary deleted..");
                    if (mappedFields.ContainsValue("statecode")) mappedFields.Remove(mappedFields.FirstOrDefault(i => i.Value == "statecode").Key);
                    if (mappedFields.ContainsValue("statuscode")) mappedFields.Remove(mappedFields.FirstOrDefault(i => i.Value == "statuscode").Key);
                }
            }
            else
            {
                if (!Config.PreviewSessionOptions.IncludeStatus && sMetadata.IsIntersect != true)
                {

                    if (mappedFields.ContainsValue("statecode")) mappedFields.Remove(mappedFields.FirstOrDefault(i => i.Value == "statecode").Key);
                    if (mappedFields.ContainsValue("statuscode")) mappedFields.Remove(mappedFields.FirstOrDefault(i => i.Value == "statuscode").Key);
                }
                // A preview limited by MaxRecords queries nothing. It marks both trackers as
                // finished and returns that many Guid.Empty placeholders; the source continuation
                // later overwrites the source total with the real count.
                if (Config.PreviewSessionOptions.MaxRecords != 0)
                {
                    _getTargetTracker.Total = Config.PreviewSessionOptions.MaxRecords;
                    _getTargetTracker.Status = ProcessStatus.Finished;
                    _getSourceTracker.Total = Config.PreviewSessionOptions.MaxRecords;
                    _getSourceTracker.Status = ProcessStatus.Finished;
                    var records = new List<Entity>();
                    for (int i = 0; i < Config.PreviewSessionOptions.MaxRecords; i++)
                    {
                        records.Add(new Entity(Config.EntityLogicalName) { Id = Guid.Empty });
                    }
                    return records;
                }
            }
            // The primary id mapping is always removed from here on. A mapping to
            // EntityPrimaryIdField must exist, because removing a null key from the dictionary
            // throws.
            mappedFields.Remove(mappedFields.FirstOrDefault(i => i.Value == Config.EntityPrimaryIdField).Key);


            var tBag = new QueryExpression(Config.EntityLogicalName);

            // With a solution filter set, non-preview runs deactivate plug-in steps and workflows
            // again here, synchronously on the retrieval task.
            if (Config.SolutionFilter != Guid.Empty)
            {
                if (Config.Mode.SessionType != SessionModeType.Preview)
                {
                    Ui.WriteLine(" -> Deactivate Paugins in Target...");
                    CrmManager.DeactivatePlugInSteps(Config.EntityLogicalName);

                    Ui.WriteLine(" -> Deactivate Workflows in Target...");
                    CrmManager.DeactivateWorkflows(Config.EntityLogicalName);
                }
            }
            var allowedStatuses = Config.GetStatusCodeForStatus(Config.StatusSelected);

            // Gathers the attribute names that many-to-many relationships use in this entity's
            // intersect table, taking each name once.
            var relatedElements = (sMetadata.ManyToManyRelationships ?? new ManyToManyRelationshipMetadata[0])
                .Where(r => r.IntersectEntityName == sMetadata.LogicalName)
                .SelectMany(r => new[] { r.Entity1IntersectAttribute, r.Entity2IntersectAttribute })
                .Distinct()
                .ToArray();

            // The primary id column is requested for intersect entities whose primary id is one of
            // those intersect attributes, and for change-detect or solution runs. For
            // non-intersect entities the column set is replaced further down.
            if ((sMetadata.IsIntersect.HasValue && sMetadata.IsIntersect.Value && relatedElements.Contains(sMetadata.PrimaryIdAttribute)) ||
                    Config.Mode.SessionModule == SessionModeModuleType.ChangeDetect || Config.Mode.SessionModule == SessionModeModuleType.Solution)
            {
                tBag.ColumnSet.Columns.Add(sMetadata.PrimaryIdAttribute);
            }
            var targetFields = new List<string>(mappedFields.Select(i => i.Value));
            if (sMetadata.IsIntersect.HasValue && sMetadata.IsIntersect.Value)
            {
                tBag.ColumnSet.Columns.AddRange(relatedElements);
            }
            else
            {
                if (!targetFields.Contains(Config.EntityPrimaryIdField))
                {
                    targetFields.Add(Config.EntityPrimaryIdField);
                }
                if (Config.Mode.SessionModule == SessionModeModuleType.ChangeDetect)
                {
                    // Change detection also needs the source primary id attribute among the target
                    // columns.
                    targetFields.Add(sMetadata.PrimaryIdAttribute);
                }
                tBag.ColumnSet = new ColumnSet(CrmSchema.GetFieldsForRetrieve(targetFields).ToArray());
            }
            if (sMetadata.IsIntersect != true)
            {
                // A left outer link is added as the first link entity, aliased with the primary id
                // attribute name and returning EntityPrimaryIdField. Target rows without a match
                // are kept. Indexing LinkEntities[0] relies on this link being added before the
                // filter below can add more.
                tBag.AddLink(tMetadata.PrimaryIdAttribute, Config.EntityPrimaryIdField, tMetadata.PrimaryIdAttribute);
                tBag.LinkEntities[0].Columns.Columns.Add(Config.EntityPrimaryIdField);
                tBag.LinkEntities[0].EntityAlias = tMetadata.PrimaryIdAttribute;
                tBag.LinkEntities[0].JoinOperator = JoinOperator.LeftOuter;
            }

            if (allowedStatuses.Count != 0)
            {
                // Unlike the source query, this status condition uses the target status field name
                // directly.
                tBag.Criteria.AddCondition(Config.EntityStatusField, ConditionOperator.In, allowedStatuses.Cast<object>().ToArray());
            }
            if (Config.EntityFilter != null)
            {
                // The configured filter is translated to target field names through mappedFields,
                // after the removals made above.
                CrmSchema.AppendFilterUsingMapping(tBag, Config.EntityFilter, mappedFields);
            }

            var loadedTargetRecords = await Task.Run(() => CrmManager.RetrieveAllEntityRecords(Config.Server.TargetCrmConnection, tBag));
            return loadedTargetRecords;

        }
        /// <summary>
        /// Checks the only-selected session against what the source actually returned, and contains
        /// no await. When ValidateSelectedRecords is set, a missing id shows a blocking message
        /// box, calls ProcessReady and returns null so that OnRun stops. Otherwise each missing id
        /// becomes a placeholder entity keyed by its own id and carrying that Guid in
        /// EntityPrimaryIdField. For example, selected {A, B} with source keys {A} adds one
        /// placeholder for B.
        /// </summary>
        async Task<ILookup<Guid, Entity>> CorrectSelectedEntitiesAsync(ILookup<Guid, Entity> sourceRecordsLookup)
        {
            // Validate selected records
            if (Config.Mode.SessionType == SessionModeType.OnlySelectedRecords && Config.SelectedRecords.Count > 0)
            {
                var missingRecords = new List<Guid>();
                var sourceIds = from srcId in sourceRecordsLookup select srcId.Key;
                missingRecords.AddRange(from record in Config.SelectedRecords
                                        where !sourceIds.Contains(record)
                                        select record);
                if (missingRecords.Count > 0)
                {
                    if (Config.ValidateSelectedRecords)
                    {
                        MessageBox.Show("One or more ids given in 'Transfer only selected elements' does not exist in source. Please correct this, to continue!");
                        ProcessReady();
                        return null;
                    }
                    else
                    {
                        var records = new List<Entity>();
                        foreach (var item in missingRecords)
                        {
                            records.Add(new Entity(Config.EntityLogicalName) { Id = item, Attributes = { new KeyValuePair<string, object>(Config.EntityPrimaryIdField, item) } });
                        }
                        // The lookup is rebuilt from (key, record) pairs so that the existing
                        // groups and the placeholders end up in one lookup.
                        sourceRecordsLookup = sourceRecordsLookup
                            .SelectMany(group => group.Select(record => new KeyValuePair<Guid, Entity>(group.Key, record)))
                            .Concat(from record in records
                                    select new KeyValuePair<Guid, Entity>(record.Id, record))
                            .ToLookup(pair => pair.Key, pair => pair.Value);
                    }
                }
            }
            return sourceRecordsLookup;
        }
    }
}
