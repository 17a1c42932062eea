/*
 * Copies the user-owned records of one entity type from a source CRM connection to a target one.
 * Process compares source and target change information and drops records that another process
 * reported on the "RecordNotCreated" channel. It then resolves each record's target owner, groups
 * record ids by source and target owner pair, and runs UpdatePartition on every batch-sized slice
 * of every group at the same time. UpdatePartition reads the full source rows with their shares
 * and remaps attributes, owner, fetch and layout data. It filters out disallowed lookups and sends
 * update, assign, set-state and grant-access requests in ExecuteMultiple batches. The counter's
 * last-update stamp moves forward only when nothing needed updating or no error was flagged.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Handles a single entity type per instance, registered as stage Update under the key
    /// entityName + "_personal", while Name reports the bare entity name.
    /// </summary>
    public class UpdateUserEntityProcess : CtoProcess
    {
        public override string Name => _entityName;

        /// <summary>
        /// Set when the instance is built, before any source data is read, and stored as the new
        /// last-update stamp after a clean run, so changes made while the run is going on fall
        /// inside the next run's window.
        /// </summary>
        private readonly DateTime _restartDate = DateTime.UtcNow;

        private readonly ProgressTracker _getSourceTracker;
        private readonly ProgressTracker _updateTracker;
        private readonly ProgressTracker _compareTracker;
        private readonly string _entityName;
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;
        private readonly Counter _counter;
        /// <summary>
        /// Raised by any per-record exception or faulted batch in any partition and never reset, so
        /// one failure anywhere keeps the counter from advancing.
        /// </summary>
        private bool _errorOnUpdate;

        /// <summary>
        /// All three handlers are built once in the constructor and called after every executed
        /// batch in the order error, tracker, statistics.
        /// </summary>
        private readonly BatchHandler.BatchCompletedHandler _trackerHandler;
        private readonly BatchHandler.BatchCompletedHandler _statsHandler;
        private readonly BatchHandler.BatchCompletedHandler _errorHandler;

        public UpdateUserEntityProcess(string entityName, SourceCrmConnection source, TargetCrmConnection target, Counter counter) : base(CtoStage.Update, "Update", entityName + "_personal")
        {
            _entityName = entityName;
            _source = source;
            _target = target;
            _counter = counter;

            var displayName = EntityInformationCollection.GetDisplayName(entityName);

            // The counter key is the entity name joined to itself with a hyphen, for example
            // "template-template"; Process writes the same key back.
            DateTime? lastUpdate = _counter.GetLastUpdate(_entityName + "-" + _entityName);

            // Force update applies when the entity name or the wildcard "*" is listed; the source
            // tracker is then built with a null modifiedOn instead of the stored stamp.
            if (Configuration.ForceUpdateEntities.Contains(_entityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_entityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, _entityName, lastUpdate);
                lastUpdate = null;
            }

            _getSourceTracker = new ProgressTracker("Source - Getting " + displayName, modifiedOn: lastUpdate);
            _compareTracker = new ProgressTracker("Comparing " + displayName + " Records");
            _updateTracker = new ProgressTracker("Target - Updating " + displayName + " Records");

            // The source tracker goes in the first slot, the second slot is left null, and the
            // compare and update trackers follow as the later steps.
            EntityProgressTracker = new EntityProgressTracker(displayName + " [" + entityName + "]",
                _getSourceTracker, null, new[] { _compareTracker, _updateTracker });


            BatchCompletedHandlerFactory batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, entityName);
            // The tracker handler advances _updateTracker from batch responses, so the skip paths
            // below advance it by hand to keep the totals matching.
            _trackerHandler = batchCompletedHandlerFactory.GetTrackerHandler(_updateTracker, entityName, "Update");
            _statsHandler = batchCompletedHandlerFactory.GetStatisticsHandler(entityName, "Update");
            _errorHandler = batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker, entityName);
        }

        public override async Task Process()
        {
            Tracing.EntityName = _entityName;
            Tracing.Trace($"Start", 1, TracingCategory.Timing, _entityName);
            Tracing.Trace($"_entityName", 1, TracingCategory.Parameters, _entityName, _entityName);

            EntityProgressTracker.Status = ProcessStatus.Running;

            // Both sides are read from the connections' change information for this entity and
            // flattened to lists.
            var sourceInformation = _source.ChangeInformation[_entityName].Values.ToList();
            var targetInformation = _target.ChangeInformation[_entityName].Values.ToList();

            // For template and emailsignature, only items whose "ispersonal" extended attribute is
            // true are compared, on both sides.
            if (_entityName == "template" || _entityName == "emailsignature")
            {
                sourceInformation = sourceInformation.Where(item => item.GetExtendedAttribute<bool>("ispersonal")).ToList();
                targetInformation = targetInformation.Where(item => item.GetExtendedAttribute<bool>("ispersonal")).ToList();
            }

            Tracing.Trace($"sourceInformation", 1, TracingCategory.Parameters, _entityName, sourceInformation);
            Tracing.Trace($"targetInformation", 1, TracingCategory.Parameters, _entityName, targetInformation);

            // The exclusion comparer decides which source items already match the target; the
            // check below repeats the constructor's force-update test and swaps in the
            // force-update comparer.
            IEqualityComparer<ChangeInformation> _excludeComparer = new ChangeInformationDateTimeComparer();

            if (Configuration.ForceUpdateEntities.Contains(_entityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_entityName} -> dont compare modifiedon.", 1, TracingCategory.Controllflow, _entityName);

                _excludeComparer = new ChangeInformationForceUpdateComparer();
            }

            // ExceptMatches yields pairs whose first item is the source change information; only
            // that item is used below.
            var recordsToUpdate = (await sourceInformation.ExceptMatches(_entityName, targetInformation, _entityName, _excludeComparer, new ChangeInformationComparer(), _compareTracker, ConverterManager.GetContext(_source, _target))).ToList();
            Tracing.Trace($"recordsToUpdate", 1, TracingCategory.Parameters, _entityName, recordsToUpdate);

            var recordNotCreatedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
            var recordsNotCreated = await recordNotCreatedChannel.GetReferencesByEntity(_entityName);
            Tracing.Trace($"recordsNotCreated", 1, TracingCategory.Values, _entityName, recordsNotCreated);

            // A hash set of the not-created ids makes each exclusion test a constant-time lookup,
            // so records whose creation failed on the target are never updated.
            var notCreatedSet = new HashSet<Guid>(recordsNotCreated.Select(item => item.Id));

            recordsToUpdate = recordsToUpdate.Where(item => !notCreatedSet.Contains(item.Item1.Id)).ToList();
            Tracing.Trace($"recordsToUpdate - Post RecordNotCreated", 1, TracingCategory.Values, _entityName, recordsToUpdate);

            // Both totals equal the number of records left after exclusion, because the source
            // tracker counts rows fetched for exactly those records.
            _updateTracker.Total = recordsToUpdate.Count;
            _getSourceTracker.Total = recordsToUpdate.Count;

            // When there is nothing to update, the run counts as clean, so the stamp advances and
            // every tracker except the compare tracker is closed here.
            if (!recordsToUpdate.Any())
            {
                _counter.SetLastUpdate(_entityName + "-" + _entityName, _restartDate);
                EntityProgressTracker.Status = ProcessStatus.Finished;
                _getSourceTracker.Status = ProcessStatus.Finished;
                _updateTracker.Status = ProcessStatus.Finished;
                Tracing.Trace($"End - nothing to update", 1, TracingCategory.Timing, _entityName);
                return;
            }

            // Target ids must be unique here, because ToDictionary throws on a repeated key.
            var targetOwners = targetInformation.ToDictionary(item => item.Id, item => item.OwnerId);
            Tracing.Trace($"targetOwners", 2, TracingCategory.Values, _entityName, targetOwners);
            var updateInformation = new List<(EntityReference sourceOwner, EntityReference targetOwner, Guid id)>();

            // The mapped source owner is the default, but if the record itself maps to a known
            // target record, that record's current target owner wins. For example, a record owned
            // by user A maps to target id T; if T is owned by team X, the record is grouped under
            // X. Records that end with no owner are dropped without advancing the update tracker.
            foreach (var (sourceInfo, _) in recordsToUpdate)
            {
                var sourceOwner = sourceInfo.ExtendedAttributes["ownerid"] as EntityReference;

                EntityReference targetOwner =
                    await RecordMappingCollection.Mapping.Map(sourceOwner, fallBackToCallingUser: true);

                var mappedSourceReference =
                    await RecordMappingCollection.Mapping.Map(sourceInfo.ItemReference, fallBackToCallingUser: true);

                if (mappedSourceReference != null && targetOwners.TryGetValue(mappedSourceReference.Id, out EntityReference mappedOwner))
                {
                    targetOwner = mappedOwner;
                }

                if (targetOwner == null)
                {
                    continue;
                }

                updateInformation.Add((sourceOwner, targetOwner, sourceInfo.Id));
            }

            _updateTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;

            var updateGroupTasks = new List<Task>();

            // Ids are grouped by their (sourceOwner, targetOwner) pair so every batch of a group
            // can be executed with a single owner id.
            foreach (var updateGroup in updateInformation.ToLookup(item => (item.sourceOwner, item.targetOwner), item => item.id))
            {
                var targetOwner = updateGroup.Key.targetOwner;
                var sourceOwner = updateGroup.Key.sourceOwner;

                // A team owner is replaced by a user that GetUserForTeam returns for it; if none
                // is found, the whole group is counted as processed and skipped.
                if (targetOwner.LogicalName == "team")
                {
                    var userReference = await _target.GetUserForTeam(targetOwner.Id);
                    if (userReference == null)
                    {
                        Tracing.Trace($"No suitable user was found for team {targetOwner.Id}. Skipping all Records associated for update",
                            3, TracingCategory.Error, _entityName);
                        _updateTracker.IncrementCurrent(updateGroup.Count());
                        continue;
                    }
                    targetOwner = userReference;
                }

                Tracing.Trace($"targetOwner - Post TeamCheck", 3, TracingCategory.Values, _entityName, targetOwner);

                // Groups whose resolved owner is a disabled system user are skipped and counted as
                // processed, like the team case above.
                if (targetOwner.LogicalName == "systemuser" && await _target.IsUserDisabled(targetOwner.Id))
                {
                    Tracing.Trace($"User {targetOwner.Id} is disabled and cannot be used for update", 1, TracingCategory.Error, _entityName);
                    _updateTracker.IncrementCurrent(updateGroup.Count());
                    continue;
                }

                // Only source owners listed in UpdateSourceUsers are processed, while template
                // records bypass this check.
                if (!Configuration.UpdateSourceUsers.Contains(sourceOwner.Id) && _entityName != "template")
                {
                    Tracing.Trace($"User with id {sourceOwner.Id} is not is not configured as update source, will be skipped",
                        3, TracingCategory.Error, _entityName);
                    _updateTracker.IncrementCurrent(updateGroup.Count());
                    continue;
                }

                // Each group is cut into BatchSize slices, and all slices of all groups run at the
                // same time; each group's task completes when all of its slices have completed.
                updateGroupTasks.Add(Task.WhenAll(updateGroup.Partition(Configuration.BatchSize).Select(ids => UpdatePartition(ids, sourceOwner, targetOwner))));
            }

            await Task.WhenAll(updateGroupTasks);

            _getSourceTracker.Status = ProcessStatus.Finished;
            _updateTracker.Status = ProcessStatus.Finished;
            // A failure in any partition leaves the stamp in place, so the next run looks again at
            // the same modified-on window.
            if (!_errorOnUpdate) 
            {
                _counter.SetLastUpdate(_entityName + "-" + _entityName, _restartDate);
            }
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace($"End", 1, TracingCategory.Timing, _entityName);
        }

        /// <summary>
        /// Fetches the full source rows for one slice of ids, builds the target requests record by
        /// record, and sends them in ExecuteMultiple batches tagged with the group's target owner
        /// id.
        /// </summary>
        private async Task UpdatePartition(IEnumerable<Guid> partitionIds, EntityReference sourceOwner, EntityReference targetOwner)
        {
            var partition = partitionIds.ToList();

            // The correlation id is the entity name plus the slice's first id in 32-digit "N"
            // format, and record-level ids extend it with the owner and record ids.
            var correlationId = $"{_entityName}_{partition.FirstOrDefault():N}";
            Tracing.Trace($"Start", 2, TracingCategory.Timing, correlationId);

            var recordIds = new HashSet<Guid>(partition);
            Tracing.Trace($"recordIds", 2, TracingCategory.Values, correlationId, recordIds);

            var sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_entityName);
            var targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(_entityName);

            var userRecordsQuery = Helpers.GetUpdateSourceQuery(sourceEntityMetadata, targetEntityMetadata);
            // The left outer join adds the share columns under the alias "Share", so a record with
            // three shares comes back as three rows and an unshared record comes back as one row
            // without Share values.
            userRecordsQuery.LinkEntities.Add(new LinkEntity(_entityName, "principalobjectaccess",
                sourceEntityMetadata.PrimaryIdAttribute, "objectid", JoinOperator.LeftOuter)
            { EntityAlias = "Share", Columns = new ColumnSet("principalid", "accessrightsmask") });

            // The id set limits the query result to this slice, and the retry handler is passed
            // through to the source connection.
            var sourceRecords = await _source.GetUserLevelEntity(userRecordsQuery, _getSourceTracker,
                new RetryExecutionHandler(HandleRetryExecution), recordIds);
            Tracing.Trace($"sourceRecords", 2, TracingCategory.Values, correlationId, sourceRecords);

            // With ContinueOnError set, one failing request does not stop the rest of the batch,
            // and ReturnResponses lets the handlers match each response to its request.
            ExecuteMultipleRequest executeMultipleRequest = new ExecuteMultipleRequest()
            {
                Requests = new OrganizationRequestCollection(),
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                }
            };

            // This is the owner the record should end up with on the target. The fallback user
            // replaces it when the mapping gives nothing, or, for templates only, when it maps to
            // a disabled system user.
            var mappedSourceOwner = await RecordMappingCollection.Mapping.Map(sourceOwner, true);
            if (mappedSourceOwner == null || (mappedSourceOwner.LogicalName == "systemuser" &&
                  await _target.IsUserDisabled(mappedSourceOwner.Id) && _entityName == "template"))
            {
                mappedSourceOwner = new EntityReference("systemuser", await _target.GetFallBackUser());
            }

            // Rows are grouped by id to undo the fan-out from the share join; the first row
            // supplies the record's attributes because the join adds only the share columns.
            foreach (var recordGroup in sourceRecords.ToLookup(record => record.Id, record => record))
            {
                var sourceRecord = recordGroup.First();
                var updateCorrelationId = $"{correlationId}_{targetOwner.Id:N}_{sourceRecord.Id:N}";
                Tracing.Trace($"sourceOwner", 3, TracingCategory.Values, updateCorrelationId, sourceOwner);
                Tracing.Trace($"sourceRecord", 3, TracingCategory.Values, updateCorrelationId, sourceRecord);

                // Each share row gives a (principal, mask) pair, with a missing mask read as 0;
                // pairs with mask 0 are dropped, so rows with masks 1 and 0 give one grant.
                var shares = recordGroup.Where(record => record.Contains("Share.principalid")).Select(record =>
                    (record.GetAttributeValue<AliasedValue>("Share.principalid").Value as EntityReference,
                        (record.GetAttributeValue<AliasedValue>("Share.accessrightsmask")?.Value as Nullable<int>)
                        .GetValueOrDefault())).Where(item => item.Item2 != 0).ToList();

                // The aliased share columns are removed so they are not carried into the attribute
                // mapping and the update.
                sourceRecord.Attributes.Remove("Share.principalid");
                sourceRecord.Attributes.Remove("Share.accessrightsmask");

                // A record that cannot be mapped is counted as processed and sends no request.
                var updateRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _entityName, sourceEntityMetadata.PrimaryIdAttribute);

                if (updateRecord == null)
                {
                    _updateTracker.IncrementCurrent(1);
                    continue;
                }

                UpdateRequest request = null;
                try
                {
                    OrganizationRequest assignRequest = null;

                    // When the final owner differs from the group owner, emailsignature and
                    // template set ownerid on the update, and userquery records with querytype 16
                    // or 256 keep whatever ownerid mapping produced. All other entities get a
                    // separate AssignRequest without ownerid. When the owners match, ownerid is
                    // removed.
                    if (mappedSourceOwner.Id != targetOwner.Id)
                    {
                        switch (_entityName)
                        {
                            case "emailsignature":
                            case "template":
                                updateRecord["ownerid"] = mappedSourceOwner;
                                break;
                            case "userquery" when updateRecord.GetAttributeValue<int>("querytype") == 16 || updateRecord.GetAttributeValue<int>("querytype") == 256:
                                break;
                            default:
                                Tracing.Trace($"Owner will be set in seperate assign request", 3, TracingCategory.Controllflow, $"{_entityName}_{sourceRecord.Id}");
                                assignRequest = new AssignRequest
                                {
                                    Assignee = mappedSourceOwner,
                                    Target = updateRecord.ToEntityReference()
                                };

                                updateRecord.Attributes.Remove("ownerid");
                                break;
                        }
                    }
                    else
                    {
                        updateRecord.Attributes.Remove("ownerid");
                    }

                    // This is the value before FetchAttributeMapping rewrites it, and that earlier
                    // value is what the layout mapping below reads its link aliases from.
                    var fetchXml = updateRecord.GetAttributeValue<string>("fetchxml");
                    if (updateRecord.Contains("fetchxml"))
                    {
                        // An ambiguous entity mapping is logged, added to the error log and raised
                        // as an alert, but the record is still updated with the first mapping
                        // found.
                        if (!Helpers.FetchEntityMappingCheck(fetchXml))
                        {
                            var errorMessage = $"FetchXml contains entities with ambiguous mapping. Using first mapping found.";

                            Tracing.Trace(errorMessage, 3, TracingCategory.Error, $"{correlationId}_{sourceRecord.Id}");
                            ErrorLog.AddError(new CtoError(errorMessage) { ItemReference = sourceRecord.ToEntityReference(), RequestName = "FetchXml Mapping" });
                            EntityProgressTracker.Alert(errorMessage);
                        }

                        updateRecord["fetchxml"] = Helpers.FetchAttributeMapping(fetchXml, Tracing, _entityName);

                        // The layout rewrites need returnedtypecode, whose string value serves as
                        // the main entity name for the attribute lookup.
                        if (updateRecord.Contains("returnedtypecode"))
                        {
                            var returnTypeCode = updateRecord.GetAttributeValue<string>("returnedtypecode");

                            if (updateRecord.Contains("layoutxml"))
                            {
                                var layoutXml = (string)updateRecord["layoutxml"];

                                if (!string.IsNullOrWhiteSpace(layoutXml))
                                {
                                    // The object type code is replaced first, then the cell names
                                    // are remapped on the result.
                                    layoutXml = ReplaceObjectTypeCode(layoutXml);
                                    updateRecord["layoutxml"] = ViewAttributeMapping(returnTypeCode, layoutXml, fetchXml);
                                }
                            }

                            if (updateRecord.Contains("layoutjson"))
                            {
                                updateRecord["layoutjson"] = LayoutJsonAttributeMapping(returnTypeCode, updateRecord.GetAttributeValue<string>("layoutjson"), fetchXml);
                            }
                        }
                    }

                    if (updateRecord.Contains("datadescription"))
                    {
                        updateRecord["datadescription"] = Helpers.DataDefinitionAttributeMapping(
                            updateRecord.GetAttributeValue<string>("datadescription"), Tracing, _entityName);
                    }

                    Tracing.Trace($"updateRecord - Post Owner Mapping and Layout Fix", 3, TracingCategory.Values, updateCorrelationId, updateRecord);

                    // Lookups to entities that are not allowed on the target are removed just
                    // before the request is built, after all other rewrites.
                    updateRecord = FilterEntityReference(updateRecord);
                    Tracing.Trace($"updateRecord", 3, TracingCategory.Values, updateCorrelationId, updateRecord);

                    // Each record's requests go into the batch in a fixed order: update, then
                    // assign, then set state, then grants, so the later requests act on the
                    // updated record.
                    executeMultipleRequest.Requests.Add(await _target.GetUpdateRequest(updateRecord, sourceEntityMetadata));

                    if (assignRequest != null)
                    {
                        executeMultipleRequest.Requests.Add(assignRequest);
                    }

                    // No SetStateRequest is sent for userform, userqueryvisualization or template;
                    // elsewhere a missing statuscode is sent as OptionSetValue(-1).
                    switch (_entityName)
                    {
                        case "userform":
                        case "userqueryvisualization":
                        case "template":
                            break;
                        default:
                            executeMultipleRequest.Requests.Add(new SetStateRequest
                            {
                                EntityMoniker = updateRecord.ToEntityReference(),
                                State = sourceRecord.GetAttributeValue<OptionSetValue>("statecode"),
                                Status = sourceRecord.GetAttributeValue<OptionSetValue>("statuscode") ?? new OptionSetValue(-1)
                            });
                            break;
                    }

                    // Each share collected from the source rows becomes a GrantAccessRequest on
                    // the target record with the same mask.
                    foreach (var (principal, accessMask) in shares)
                    {
                        executeMultipleRequest.Requests.Add(new GrantAccessRequest
                        {
                            PrincipalAccess = new PrincipalAccess
                            {
                                AccessMask = (AccessRights)accessMask,
                                Principal = principal
                            },
                            Target = updateRecord.ToEntityReference()
                        });
                    }

                    assignRequest = null;
                }
                catch (LowDiskSpaceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    if (e is FaultException<OrganizationServiceFault> fe && request != null)
                    {
                        ErrorLog.AddError(new ResponseTupel(fe.Detail, request.RequestName ?? "Update", request.Target.ToEntityReference()));
                    }
                    else
                    {
                        ErrorLog.AddError(new CtoError(e) { RequestName = "Update", ItemReference = updateRecord.ToEntityReference() });
                    }

                    string errorMessage = $"Exceptions during update of Batcher: {e}";

                    Tracing.Trace(errorMessage, 3, TracingCategory.Error, updateCorrelationId, updateRecord);

                    EntityProgressTracker.Alert(errorMessage);
                    _errorOnUpdate = true;
                    _updateTracker.IncrementCurrent(1);
                }

                // The check runs only after a record's requests have all been added, so they stay
                // together and a batch can pass BatchSize; with BatchSize 100, 98 queued plus
                // update, set-state and two grants gives 102, which is then sent.
                if (executeMultipleRequest.Requests.Count >= Configuration.BatchSize)
                {
                    var executeMultipleResponse =
                        (ExecuteMultipleResponse)await _target.Execute(executeMultipleRequest, targetOwner.Id);

                    // No created-record mapping applies to updates, so an empty dictionary is
                    // passed.
                    var responseEventArgs = new BatchCompletedEventArgs(executeMultipleRequest, executeMultipleResponse, new Dictionary<EntityReference, EntityReference>());

                    _errorHandler(null, responseEventArgs);
                    _trackerHandler(null, responseEventArgs);
                    _statsHandler(null, responseEventArgs);

                    // A faulted response in any batch raises the shared flag, and it stays raised.
                    _errorOnUpdate = _errorOnUpdate || responseEventArgs.HasFault;
                    executeMultipleRequest.Requests.Clear();
                }
            }

            // Requests left below the threshold after the last record are sent as one final batch.
            if (executeMultipleRequest.Requests.Any())
            {
                var executeMultipleResponse =
                    (ExecuteMultipleResponse)await _target.Execute(executeMultipleRequest, targetOwner.Id);

                var responseEventArgs = new BatchCompletedEventArgs(executeMultipleRequest, executeMultipleResponse, new Dictionary<EntityReference, EntityReference>());

                _errorHandler(null, responseEventArgs);
                _trackerHandler(null, responseEventArgs);
                _statsHandler(null, responseEventArgs);

                _errorOnUpdate = _errorOnUpdate || responseEventArgs.HasFault; 
            }

            Tracing.Trace($"End", 2, TracingCategory.Timing, correlationId);
        }

        /// <summary>
        /// Rewrites the "object" attribute on the root of a layout XML from the source object type
        /// code to the target code. A missing or non-integer value, or a code below 10000, returns
        /// the input string unchanged. Otherwise the code is resolved to a source entity name, that
        /// name to a target code, and 0 is written when either lookup fails; for example,
        /// object="10050" becomes the target code of the same-named entity. A changed layout is
        /// written back without formatting.
        /// </summary>
        private string ReplaceObjectTypeCode(string layoutxml)
        {
            Tracing.Trace($"Start", 5, TracingCategory.Timing, _entityName);
            Tracing.Trace($"layoutxml", 5, TracingCategory.Parameters, _entityName, layoutxml);

            var layout = XElement.Parse(layoutxml);
            Tracing.Trace($"layout", 5, TracingCategory.Values, _entityName, layout);

            var objectTypeCodeAttribute = layout.Attribute("object");
            Tracing.Trace($"objectTypeCodeAttribute", 5, TracingCategory.Values, _entityName, objectTypeCodeAttribute);

            if (objectTypeCodeAttribute == null ||
                !int.TryParse(objectTypeCodeAttribute.Value, out int objectTypeCode))
            {
                Tracing.Trace($"End - no ObjectTypeCode", 5, TracingCategory.Values, _entityName);
                return layoutxml;
            }

            if (objectTypeCode < 10000)
            {
                Tracing.Trace($"End - no custom entity -> no mapping needed", 5, TracingCategory.Timing, _entityName);
                return layoutxml;
            }

            var targetObjectTypeCode =
                EntityInformationCollection.Target[EntityInformationCollection.Source[objectTypeCode]?.EntityName]?.ObjectTypeCode ?? 0;

            Tracing.Trace($"targetObjectTypeCode", 5, TracingCategory.Values, _entityName, targetObjectTypeCode);

            objectTypeCodeAttribute.Value = targetObjectTypeCode.ToString();

            Tracing.Trace($"layout - Post Fix", 5, TracingCategory.Results, _entityName, layout);
            Tracing.Trace($"End", 5, TracingCategory.Timing, _entityName);
            return layout.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Renames the name attribute of every cell element in the layout using
        /// GetAttributeMappings. Cells without a name, or with a name not in the mapping, are left
        /// alone; for example, a cell "c.old" becomes "c.new" when that pair is mapped. The whole
        /// layout is written back without formatting.
        /// </summary>
        private string ViewAttributeMapping(string entityName, string layoutxml, string fetchXml)
        {
            Tracing.Trace($"Start", 5, TracingCategory.Timing, _entityName);
            Tracing.Trace($"entityName", 5, TracingCategory.Parameters, _entityName, entityName);
            Tracing.Trace($"layoutxml", 5, TracingCategory.Parameters, _entityName, layoutxml);
            Tracing.Trace($"fetchXml", 5, TracingCategory.Parameters, _entityName, fetchXml);

            var mapping = GetAttributeMappings(entityName, fetchXml);

            var layout = XElement.Parse(layoutxml);
            Tracing.Trace($"layout", 5, TracingCategory.Values, _entityName, layout);

            foreach (var cellNode in layout.Descendants("cell"))
            {
                var nameAttribute = cellNode.Attribute("name");
                Tracing.Trace($"nameAttribute", 5, TracingCategory.Parameters, _entityName, nameAttribute);

                if (nameAttribute == null)
                {
                    continue;
                }

                if (mapping.TryGetValue(nameAttribute.Value, out string targetValue))
                {
                    nameAttribute.Value = targetValue;
                }
            }

            Tracing.Trace($"layout - Post Attribute Mapping", 5, TracingCategory.Results, _entityName, layout);
            Tracing.Trace($"End", 5, TracingCategory.Timing, _entityName);
            return layout.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Builds a source-to-target attribute-name map for the main entity plus every aliased
        /// link-entity in the fetch. With a blank entity name, the first entity name in the fetch
        /// is used. For the main entity, the first target per source name wins. Link entries are
        /// prefixed with their alias and never replace an existing key; for example, alias "c"
        /// mapping "old" to "new" adds "c.old" to "c.new". A link without an alias gets a random
        /// key, so its entries match no real cell name.
        /// </summary>
        private Dictionary<string, string> GetAttributeMappings(string sourceEntityName, string fetchXml)
        {
            var linkedMapping = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(fetchXml))
            {
                var fetch = XElement.Parse(fetchXml);

                Tracing.Trace($"fetch", 5, TracingCategory.Values, _entityName, fetch);

                if (string.IsNullOrWhiteSpace(sourceEntityName))
                {
                    sourceEntityName = fetch.Descendants("entity").Attributes("name").FirstOrDefault()?.Value;
                }

                linkedMapping = fetch.Descendants("link-entity")
                    .ToDictionary(node => node.Attribute("alias")?.Value ?? Guid.NewGuid().ToString("N"),
                    node => node.Attribute("name")?.Value);
            }

            var sourceEntityType = Configuration.MapEntity(sourceEntityName).First();
            var lookup = Configuration.AttributeMappings[(sourceEntityName, sourceEntityType)]
                .ToLookup(item => item.SourceAttributeName, item => item.TargetAttributeName);

            var mapping = lookup.ToDictionary(item => item.Key, item => item.First());

            foreach (var alias in linkedMapping.Keys)
            {
                var linkSourceEntityName = linkedMapping[alias];
                var linkSourceEntityType = Configuration.MapEntity(linkSourceEntityName).First();

                // Link entities without configured attribute mappings are skipped, whereas the
                // main entity is looked up directly above.
                if (!Configuration.AttributeMappings.Contains((linkSourceEntityName, linkSourceEntityType)))
                {
                    continue;
                }

                foreach (var attribute in Configuration.AttributeMappings[(linkSourceEntityName, linkSourceEntityType)])
                {
                    var source = alias + "." + attribute.SourceAttributeName;
                    if (mapping.ContainsKey(source))
                    {
                        continue;
                    }

                    mapping.Add(source, alias + "." + attribute.TargetAttributeName);
                }
            }
            Tracing.Trace($"mapping", 5, TracingCategory.Parameters, _entityName, mapping);
            return mapping;
        }

        /// <summary>
        /// Applies the same attribute map to the Name of each cell in the first row of a layout
        /// JSON. A missing Rows or Cells value leaves the data unchanged but still re-serialized.
        /// Parse and other errors, except low disk space, are traced and the original string is
        /// returned. GetAttributeMappings runs outside the try, so its exceptions reach the caller.
        /// </summary>
        private string LayoutJsonAttributeMapping(string entityName, string layoutJson, string fetchXml)
        {
            Tracing.Trace($"Start", 5, TracingCategory.Timing, _entityName);
            Tracing.Trace($"entityName", 5, TracingCategory.Parameters, _entityName, entityName);
            Tracing.Trace($"layoutJson", 5, TracingCategory.Parameters, _entityName, layoutJson);
            Tracing.Trace($"fetchXml", 5, TracingCategory.Parameters, _entityName, fetchXml);

            var mapping = GetAttributeMappings(entityName, fetchXml);
            try
            {
                var layoutData = (JObject)JsonConvert.DeserializeObject(layoutJson);
                var cells = (layoutData?["Rows"] as JArray)?.FirstOrDefault()?["Cells"];
                foreach (var cell in cells as JArray ?? new JArray())
                {
                    if (cell != null && mapping.TryGetValue(cell["Name"]?.ToString() ?? string.Empty, out string targetValue))
                    {
                        cell["Name"] = targetValue;
                    }
                }
                Tracing.Trace($"End", 5, TracingCategory.Timing, _entityName);
                return JsonConvert.SerializeObject(layoutData);
            }
            catch (LowDiskSpaceException)
            {
                throw;
            }
            catch (Exception e)
            {
                Tracing.Trace(e.Message, 3, TracingCategory.Error, _entityName, e);
                Tracing.Trace($"End - Error", 5, TracingCategory.Timing, _entityName);
                return layoutJson;
            }
        }

        /// <summary>
        /// enables filtering of properties that are incompatible in the target environment
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public Entity FilterEntityReference(Entity record)
        {
            // The correlation id uses the record id in 32-digit "N" format so these traces line up
            // with the caller's traces for the same record.
            var correlationId = $"{_entityName}_{record.Id:N}";

            Tracing.Trace($"Start", 5, TracingCategory.Timing, correlationId);
            Tracing.Trace($"record", 5, TracingCategory.Parameters, correlationId, record);

            // autoallowed: entities that are not excluded or marked as allowed in lookup
            var allowedEntities = EntityInformationCollection.Target.Where(e =>
                    !e.IsExcluded ||
                    e.IsAllowedInLookUp).
                Select(e => e.EntityName).ToArray();

            Tracing.Trace($"allowedEntities", 5, TracingCategory.Parameters, correlationId, allowedEntities);

            // Offending keys are collected first and removed after the loop, because removing
            // entries from Attributes while enumerating it would break the enumeration.
            var removeAttributes = new List<string>();
            var removeAttributeTypes = new Dictionary<string, string>();

            foreach (var attribute in record.Attributes)
            {
                var value = attribute.Value;
                switch (value)
                {
                    case EntityReference reference:
                        // A lookup with no logical name, or one pointing at an allowed entity, is
                        // kept.
                        if (reference.LogicalName == null || allowedEntities.Contains(reference.LogicalName)) continue;

                        removeAttributes.Add(attribute.Key);
                        removeAttributeTypes.Add(attribute.Key, reference.LogicalName);
                        break;
                    case EntityCollection collection:
                        // Activity parties whose partyid points at a disallowed entity are found
                        // first, then handled; the ToList snapshot lets the loop remove entries
                        // from the same collection.
                        var activityPartiesToRemove = collection.Entities.Where(e => e.Contains("partyid") && !allowedEntities.Contains(e.GetAttributeValue<EntityReference>("partyid").LogicalName)).ToList();
                        Tracing.Trace($"activityPartiesToRemove", 5, TracingCategory.Parameters, correlationId, activityPartiesToRemove);
                        
                        foreach (var activityParty in activityPartiesToRemove)
                        {
                            Tracing.Trace($"activityParty", 5, TracingCategory.Parameters, correlationId, activityParty);
                            
                            // A party with a non-null addressused keeps the address and only loses
                            // its partyid, while any other such party is removed from the
                            // collection.
                            if (activityParty.Contains("addressused") && activityParty["addressused"] != null)
                            {
                                Tracing.Trace($"addressused", 5, TracingCategory.Parameters, correlationId, activityParty["addressused"]);
                                activityParty.Attributes.Remove("partyid");
                            }
                            else
                            {
                                collection.Entities.Remove(activityParty);
                            }
                            Tracing.Trace($"activityParty - Post Remove", 5, TracingCategory.Parameters, correlationId, activityParty);
                        }

                        break;
                }
            }

            // Each removal is traced with the entity the dropped lookup pointed at, which was
            // recorded under the same key.
            foreach (var removeAttribute in removeAttributes)
            {
                Tracing.Trace($"removed attribute {removeAttribute} of type {removeAttributeTypes[removeAttribute]}", 5,
                    TracingCategory.Timing, correlationId);
                record.Attributes.Remove(removeAttribute);
            }

            Tracing.Trace($"record", 5, TracingCategory.Results, correlationId, record);
            Tracing.Trace($"End", 5, TracingCategory.Timing, correlationId);
            return record;
        }
    }
}
