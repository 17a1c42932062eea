/*
 * Finds the source records of one entity type that are missing from the target and queues the
 * requests that create them there. CreateEntity loads both entities' metadata and derives the list
 * of required attributes. It then fetches target and source ids at the same time, either all of
 * them or only those created since the last recorded run. Each source id not found among the
 * target ids goes to GenerateRequests. That method maps the record and applies per-entity rules,
 * returning null to skip it or a list of upsert, create, update and assign requests. CreateEntity
 * hands these to _batcher and flushes it at the end; along the way both methods update the shared
 * trackers, _counter and _maxErrors.
 */
using static CrmToOnline.Config;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using CrmToOnline.OrganizationService;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public partial class CreateProcess : CtoProcess
    {

        /// <summary>
        /// dependend on target-state. (CreateUserEntity should be rerun in case of updating tha upgrade user)
        /// </summary>
        /// <returns></returns>
        public async Task CreateEntity()
        {
            // The source and target entity names joined by a dash form the trace correlation key,
            // and the same pair string keys every _counter entry read and written below.
            string correlationId = _sourceEntityName + "-" + _targetEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            _getTargetTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;
            EntityProgressTracker.Status = ProcessStatus.Running;

            // A null lastUpdate means a full load; otherwise both queries only ask for records
            // created on or after this point.
            DateTime? lastUpdate = _counter.GetLastUpdate(_sourceEntityName + "-" + _targetEntityName);
            // Listing the target entity or "*" in ForceUpdateEntities discards the stored
            // timestamp, so every record is fetched and compared again.
            if (Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_targetEntityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, correlationId, lastUpdate);
                lastUpdate = null;
            }
            
            // The new retrieval start is stored before either query is issued, using UtcNow.
            this._counter.SetRetrieveStart(_sourceEntityName + "-" + _targetEntityName, DateTime.UtcNow);
            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, correlationId, lastUpdate);

            Task<List<Entity>> getTargetRecords;
            Task<List<Entity>> getSourceRecords;
            List<Entity> targetEntityCollection;
            List<Entity> sourceEntityCollection;
            List<string> systemRequiredAttributes = new List<string>();
            List<string> sourcePrimaryIdAttributes = new List<string>();
            Task<string> sourcePrimaryIdAttributeNameTask;

            // Both metadata calls are started before either is awaited, so the two retrievals run
            // at the same time.
            var sourceMetaDataTask = this._source.GetEntityMetadata(_sourceEntityName);
            var targetMetaDataTask = this._target.GetEntityMetadata(_targetEntityName);

            var sourceEntityMetadata = await sourceMetaDataTask;
            var targetEntityMetadata = await targetMetaDataTask;

            // Prepare SystemRequired Attributes
            if (targetEntityMetadata.Attributes != null)
                foreach (var foundSystemRequiredAttribute in targetEntityMetadata.Attributes.Where(a => a.IsValidForCreate ?? false)
                          .Where(a => a.RequiredLevel.Value == AttributeRequiredLevel.SystemRequired || a.RequiredLevel.Value == AttributeRequiredLevel.ApplicationRequired))
                {
                    // Collects attributes that are valid for create and are system- or
                    // application-required; a null IsValidForCreate counts as not valid. This list
                    // is passed on to GenerateRequests with every record.
                    systemRequiredAttributes.Add(foundSystemRequiredAttribute.LogicalName);
                }

            var excludeAttributes = new List<string>();
            // Exclusion is on when ExcludeNonUpdateable names the target entity or contains "*".
            var excludeNonUpgradeableAttributes = Configuration.ExcludeNonUpdateable.Contains(_targetEntityName) || Configuration.ExcludeNonUpdateable.Contains("*");
            if(excludeNonUpgradeableAttributes)
            {
                // Attributes that can be updated but not created are recorded as excluded and
                // dropped from the required list, so they are neither requested nor treated as
                // required later.
                foreach (var foundExcludeAttribute in targetEntityMetadata.Attributes.Where(a => a.IsValidForCreate == false && a.IsValidForUpdate == true))
                {
                    excludeAttributes.Add(foundExcludeAttribute.LogicalName);
                    systemRequiredAttributes.Remove(foundExcludeAttribute.LogicalName);
                }
                Tracing.Trace("excludeAttributes", 1, TracingCategory.Values, correlationId + "_" + _sourceEntityName + "-" + _targetEntityName, excludeAttributes);
            }

            #region GetTargetRecords

            //Retrieve Target
            string targetQueryXML = null;

                // The target query always returns the primary id, and returns createdon as well
                // only in incremental mode, where the filter below needs it.
                string query = @"<fetch distinct='true'>
                  <entity name='" + _targetEntityName + @"'>
                    <attribute name='" + targetEntityMetadata.PrimaryIdAttribute + @"' />" +
                             (lastUpdate != null ? @"<attribute name='createdon' />" : "");
                // Exclude non-Upgradeable Attributes
                if (excludeNonUpgradeableAttributes)
                {
                    // With exclusion on, the remaining required attributes are fetched too, one
                    // attribute element each.
                    query += string.Join("", systemRequiredAttributes.Select(a => @"<attribute name='" + a + @"' />"));
                }
                // Only the date part of lastUpdate goes into the condition. A lastUpdate at 14:30
                // therefore matches everything created from the start of that day, so records from
                // earlier that same day are fetched again.
                if (lastUpdate != null)
                {
                    query += @"    
                    <order attribute='createdon' descending='true' />
                    <filter>
                    <condition attribute = 'createdon' operator= 'on-or-after' value= '" + ((DateTime)lastUpdate).ToString("yyyy-MM-dd") + @"' />
                </filter>" +
                  @"</entity>
                </fetch>";
                }
                else
                {
                    // A full load orders the target records by primary id, ascending.
                    query += @"<order attribute = '" + targetEntityMetadata.PrimaryIdAttribute + @"' descending= 'false' /></entity></fetch>";
                }
                // The branches above both finish the entity and fetch elements, so the string is
                // complete here.
                targetQueryXML = query;
           
            FetchExpression fetchTargetRecords = new FetchExpression(targetQueryXML);

            // The continuation runs once the retrieval ends. It stores the target count under the
            // pair key and marks the target tracker finished. Reading task.Result rethrows a
            // failed retrieval as an AggregateException when the task is awaited below.
            getTargetRecords = _target.GetUserLevelEntity(fetchTargetRecords, _getTargetTracker, HandleRetryExecution).ContinueWith((task) =>
            {
                _counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Target, task.Result.Count);
                _getTargetTracker.Total = task.Result.Count;
                _getTargetTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });
            #endregion GetTargetRecords

            // Get Source Records
            sourcePrimaryIdAttributeNameTask = _source.GetPrimaryIdAttribute(_sourceEntityName);
            // The source primary id name must be known before the source query can be built.
            string sourcePrimaryIdAttributeName = await sourcePrimaryIdAttributeNameTask;

            #region GetSourceRecords
            // The source query mirrors the target one, built on the source entity and the source
            // primary id name.
            string sourceQuery = @"<fetch distinct='true'>
              <entity name='" + _sourceEntityName + @"'>
                <attribute name='" + sourcePrimaryIdAttributeName + @"' />" +
                                 (!sourcePrimaryIdAttributes.Exists(a => a == sourcePrimaryIdAttributeName) ? @"<attribute name='" + sourcePrimaryIdAttributeName + @"' />" : "") +
                                 (lastUpdate != null ? @"<attribute name='createdon' />" : "");
                // The same required attributes, taken from target metadata, are requested from the
                // source when exclusion is on.
                if (excludeNonUpgradeableAttributes)
                {
                    sourceQuery += string.Join("", systemRequiredAttributes.Select(a => @"<attribute name='" + a + @"' />"));
                }

                // Incremental source results come oldest first, while the target ones come newest
                // first. A full source load has no order element.
                if (lastUpdate != null)
                {
                    sourceQuery += @"	 
	              <order attribute='createdon' descending='false' />
                  <filter>
                    <condition attribute = 'createdon' operator= 'on-or-after' value= '" + ((DateTime)lastUpdate).ToString("yyyy-MM-dd") + @"' />
                  </filter>";
                }
                // Closes the entity and fetch elements for both the incremental and the full
                // branch.
                sourceQuery += @"
              </entity>
            </fetch>";
            // The source fetch is wrapped in a FetchExpression for GetUserLevelEntity.
            FetchExpression getSourceUserLevelEntityTypes = new FetchExpression(sourceQuery);

            // Besides the source counter and tracker, this continuation sets the compare total,
            // because each source record is checked exactly once in the loop below.
            getSourceRecords = _source.GetUserLevelEntity(getSourceUserLevelEntityTypes, _getSourceTracker, HandleRetryExecution).ContinueWith((task) =>
            {
                _counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Source, task.Result.Count);
                _getSourceTracker.Total = task.Result.Count;
                _getSourceTracker.Status = ProcessStatus.Finished;
                _compareTracker.Total = task.Result.Count;
                return task.Result;
            });
            #endregion GetSourceRecords

            // Both retrievals are already running, so awaiting the target first does not hold up
            // the source query.
            targetEntityCollection = await getTargetRecords;
            Tracing.Trace("targetEntityCollection", 1, TracingCategory.Values, correlationId, targetEntityCollection);
            // Awaiting the source task makes the source count and the compare total available
            // before the comparison starts.
            sourceEntityCollection = await getSourceRecords;
            Tracing.Trace("sourceEntityCollection", 1, TracingCategory.Values, correlationId, sourceEntityCollection);

            var recordsToCreate = new List<Entity>();
            _createTracker.Status = ProcessStatus.Running;
            // A hash set of target ids makes each membership test constant time. A record only
            // counts as present when the target holds the very same Guid.
            var targetEntityHashSet = new HashSet<Guid>(targetEntityCollection.Select(c => c.Id));

            #region CheckRecordsToCreate
            // The compare tracker starts here and advances once per source record.
            _compareTracker.Status = ProcessStatus.Running;
            // Every source record is classified as already present, created through its parent, or
            // to be created.
            foreach (var sourceRecord in sourceEntityCollection)
            {
                Tracing.Trace("sourceRecord", 1, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceRecord);

                _compareTracker.IncrementCurrent(1);

                // Records whose id already exists in the target are only traced and not touched.
                if (targetEntityHashSet.Contains(sourceRecord.Id))
                {
                    Tracing.Trace($"Record exists in target", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                }
                else if (_sourceEntityName == "sharepointdocumentlocation" && sourceRecord.GetAttributeValue<EntityReference>("regardingobjectid") != null)
                {
                    // A SharePoint document location with a regarding record is left out here.
                    Tracing.Trace($"Record will be imported automatically by parent", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                }
                else
                    recordsToCreate.Add(sourceRecord);
            }
            // The full list of records to create is traced before any request is built.
            Tracing.Trace("recordsToCreate", 1, TracingCategory.Values, correlationId, recordsToCreate);
            #endregion CheckRecordsToCreate

            // The create tracker total is the number of missing records, not the number of source
            // records.
            _createTracker.Total = recordsToCreate.Count;
            // The error budget rounds down: 250 records give 7.5, so 7 errors; fewer than 34
            // records give 0.
            _maxErrors = (int)Math.Floor(recordsToCreate.Count * 0.03); //  maximum of 3% errors
            Tracing.Trace("_maxErrors", 1, TracingCategory.Values, correlationId, _maxErrors);
            // Creation starts only after the whole comparison is done.
            _createTracker.Status = ProcessStatus.Running;

            #region CreateRecords

            // Every failure except LowDiskSpaceException is caught per record, so one bad record
            // does not stop the rest.
            foreach (var sourceRecord in recordsToCreate)
            {
                // The record id is appended to the pair key so that traces can be filtered per
                // record.
                string correlationIdRecord = correlationId + "_" + sourceRecord.Id;

                try
                {
                    Tracing.Trace("sourceRecord", 3, TracingCategory.Values, correlationIdRecord, sourceRecord);
                    // GenerateRequests returns null for records it skips.
                    var requests = await GenerateRequests(sourceRecord, systemRequiredAttributes);
                    Tracing.Trace("requests", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, requests);

                    // Requests are queued in _batcher rather than sent one by one, so a failure
                    // may surface for a later record or at Finish.
                    await _batcher.AddRangeAsync(requests, _createTracker);
                }
                catch(LowDiskSpaceException)
                {
                    // Low disk space is rethrown so that the whole run stops instead of the record
                    // being logged as failed.
                    throw;
                }
                catch (System.ServiceModel.FaultException ex)
                {
                    // A service fault still counts this record as processed before it is handled.
                    _createTracker.IncrementCurrent(1);
                    string errorMessage = $"Error upserting {sourceRecord.LogicalName}_{sourceRecord.Id} : {ex.Message}";
                    Tracing.Trace(errorMessage, 1, TracingCategory.Error, correlationIdRecord, ex);

                    // Check if FaultException is UpsertDuplicateDetected
                    if (ex.Message == "There is a duplicate Detected.")
                    {
                        // Duplicate handling applies only when the fault message matches this
                        // exact text.
                        try
                        {
                            // When the fault is not a DuplicateRequestException, the existing
                            // target record is looked up with FindDuplicate instead. Otherwise it
                            // is retrieved from DuplicationInfo with only its primary id.
                            var duplicateException = ex as DuplicateRequestException;
                            Entity targetRecord = null;
                            if (duplicateException == null)
                            {
                                Tracing.Trace("DuplicateRequestException is null for: " + sourceRecord.LogicalName + "_" + sourceRecord.Id, 1, TracingCategory.Error, correlationIdRecord);
                                targetRecord = await _target.FindDuplicate(sourceRecord);
                            }
                            else
                            {
                                targetRecord = await _target.RetrieveRecord(
                                    duplicateException.DuplicationInfo.Entity.LogicalName,
                                    duplicateException.DuplicationInfo.Entity.Id,
                                    new ColumnSet(targetEntityMetadata.PrimaryIdAttribute)
                                    );
                            }

                            // The copy takes the found target record's id and every source
                            // attribute except the source primary id. The update therefore
                            // overwrites the existing record's values without changing its id.
                            Entity copy = new Entity(sourceRecord.LogicalName, targetRecord.Id);
                            foreach (var attr in sourceRecord.Attributes)
                            {
                                if (attr.Key != sourcePrimaryIdAttributeName)
                                    copy[attr.Key] = attr.Value;
                            }

                            // After a successful update the fault is still logged and alerted, and
                            // continue skips the generic handling below.
                            await _target.UpdateRecord(copy, _createTracker);
                            _createTracker.IncrementCurrent(1);
                            EntityProgressTracker.Alert(errorMessage);
                            ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                            continue;
                        }
                        catch (LowDiskSpaceException)
                        {
                            // Low disk space during duplicate handling also stops the whole run.
                            throw;
                        }
                        catch (Exception ex2)
                        {
                            // If duplicate handling itself fails, the record falls through to the
                            // generic fault handling below.
                            Tracing.Trace("Error duplicate exception handling", 1, TracingCategory.Error, correlationIdRecord, ex2);
                        }
                    }

                    // A plugintype whose fault contains "Cannot Delete" gets its own trace and
                    // skips the generic lines, so it is not logged twice.
                    switch (_sourceEntityName)
                    {
                        case "plugintype":
                            if (sourceRecord.LogicalName == "plugintype" && ex.Message.Contains("Cannot Delete"))
                            {
                                Tracing.Trace($"plugintype cannot be deleted. This type is probably part of a managed soution -> skipping record", 3, TracingCategory.Controllflow, correlationIdRecord);

                                ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                                EntityProgressTracker.Alert(errorMessage);
                                continue;
                            }
                            break;
                        default:
                            break;
                    }

                    // Every other fault is logged with a reference to the source record and raised
                    // as an alert.
                    ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                    EntityProgressTracker.Alert(errorMessage);
                }
                catch (Exception ex)
                {
                    // Non-service exceptions, such as a MappingException or an empty First(), also
                    // count the record as processed.
                    _createTracker.IncrementCurrent(1);
                    string errorMessage = $"Error creating {sourceRecord.LogicalName}_ {sourceRecord.Id}: {ex.Message}";
                    Tracing.Trace(errorMessage, 1, TracingCategory.Error, correlationId + "_" + sourceRecord.Id, ex);

                    switch (_sourceEntityName)
                    {
                        #region BusinessUnit
                        // The root business unit error is logged but, unlike the other cases,
                        // raises no alert.
                        case "businessunit":
                            if (sourceRecord.LogicalName == "businessunit" && ex.Message.Contains("Cannot Delete Root Organization"))
                            {
                                Tracing.Trace($"Rootbusinessunit cannot be deleted. This is not needed on this environment -> skipping record", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);

                                ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                                continue;
                            }
                            break;
                        #endregion BusinessUnit
                        // Same plugintype handling as in the fault branch above.
                        case "plugintype":
                            if (sourceRecord.LogicalName == "plugintype" && ex.Message.Contains("Cannot Delete"))
                            {
                                Tracing.Trace($"plugintype cannot be deleted. This type is probably part of a managed soution -> skipping record", 3, TracingCategory.Controllflow, correlationIdRecord);

                                ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                                EntityProgressTracker.Alert(errorMessage);
                                continue;
                            }
                            break;
                        default:
                            break;
                    }
                    // The generic path for any other exception: log and alert.
                    ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                    EntityProgressTracker.Alert(errorMessage);
                }
            }

            // Finish flushes whatever is still queued, so it must run after the loop and before
            // the trackers are marked finished.
            await _batcher.Finish(_createTracker);
            #endregion CreateRecords

            // Marks creation and the whole entity run as finished once the batcher is flushed.
            _createTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }

        /// <summary>
        /// Builds the requests for one missing source record. Null means nothing is sent; some null
        /// paths also advance the create tracker.
        /// </summary>
        private async Task<List<OrganizationRequest>> GenerateRequests(Entity sourceRecord, List<string> systemRequiredAttributes)
        {
            // This key also includes the record's logical name, so it differs from the one
            // CreateEntity uses.
            var correlationIdRecord = _sourceEntityName + "-" + _targetEntityName + "_" + sourceRecord.LogicalName + "-" + sourceRecord.Id;
            string sourcePrimaryIdAttributeName;
            EntityReference systemUser = null;

            // The source primary id name is fetched again for each record, and it is passed to the
            // mapping.
            sourcePrimaryIdAttributeName = await _source.GetPrimaryIdAttribute(_sourceEntityName);

            // The mapping returns the target-shaped record. A null result counts as processed and
            // the record is skipped.
            Entity createRecord = await InformationEntities.RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _targetEntityName, sourcePrimaryIdAttributeName);
            Tracing.Trace("createRecord", 3, TracingCategory.Values, correlationIdRecord, createRecord);

            if (createRecord == null)
            {
                _createTracker.IncrementCurrent(1);
                return null;
            }

            #region XRM
            // Each case either returns its own request list early, or breaks to the shared upsert
            // and assign steps below.
            switch (_targetEntityName)
            {
                #region ActivityMimeAttachment
                case "activitymimeattachment":

                    #region .eml attachment
                    // An attachment without a filename throws, and CreateEntity's generic handler
                    // logs it.
                    if (!createRecord.Contains("filename"))
                        throw new MappingException("Attachments without filename are not supported.");
                    break;
                #endregion ActivityMimeAttachment
                #endregion XRM
                #endregion eml attachment

                case "systemuser":
                    // A user listed in UpdateSourceUsers loses ownerid. systemUser is set instead,
                    // so an assign to the user itself is appended at the end.
                    if (Configuration.UpdateSourceUsers.Contains(sourceRecord.Id))
                    {
                        systemUser = sourceRecord.ToEntityReference();
                        createRecord.Attributes.Remove("ownerid");
                    }
                    // CRM Online User
                    else if (sourceRecord.Contains("accessmode")
                        && sourceRecord.GetAttributeValue<OptionSetValue>("accessmode").Value == 4
                        && Configuration.DataMigration
                        && Configuration.OfflineusersMapping == "ignore")
                    {
                        // With data migration on and offline users set to "ignore", a user whose
                        // accessmode is 4 is skipped without advancing the tracker.
                        return null;
                    }
                    else if (sourceRecord.Contains("accessmode")
                        && sourceRecord.GetAttributeValue<OptionSetValue>("accessmode").Value != 4
                        && Configuration.DataMigration
                        && Configuration.OfflineusersMapping == "ignore")
                    {
                        // Users with any other accessmode go on to the shared upsert, as every
                        // remaining user does.
                        break;
                    }
                    break;
                case "contact":
                    // A contact with no fullname is only traced and is still created.
                    if (sourceRecord.GetAttributeValue<string>("fullname") == null)
                    {
                        Tracing.Trace($"Contact with empty value for fullname", 3, TracingCategory.Controllflow, correlationIdRecord);
                    }
                    break;
                case "opportunityproduct":
                    break;
                #region plugintype
                case "plugintype":
                    // Plugin steps are looked up in the source by the mapped record id. A type
                    // without steps is skipped.
                    List<Entity> pluginSteps = await _source.GetPluginSteps(createRecord.Id);
                    if (pluginSteps == null || pluginSteps.Count == 0)
                    {
                        // filter orphaned custom workflow actions.
                        Tracing.Trace($"Plugintype without Step", 3, TracingCategory.Controllflow, correlationIdRecord);
                        return null;
                    }
                    else
                    {
                        string friendlyname = sourceRecord.Attributes["friendlyname"] as string;
                        Tracing.Trace($"Plugintype is {friendlyname}", 3, TracingCategory.Values, correlationIdRecord, friendlyname);

                        // Instances named ConvertToActivity are skipped.
                        if (friendlyname == "ConvertToActivity")
                        {
                            // filter plugins from dependency system_list
                            Tracing.Trace($"Plugin is a convertToActivity instance (created automatically for Email-Appointment-Conversion by OnPrem)", 3, TracingCategory.Controllflow, correlationIdRecord);
                            return null;
                        }
                        // lorsalia_infolevel only affects tracing.
                        if (createRecord.Attributes.Contains("lorsalia_infolevel"))
                        {
                            Tracing.Trace($"Plugintype has lorsalia_infolevel {createRecord.GetAttributeValue<OptionSetValue>("lorsalia_infolevel").Value}", 3, TracingCategory.Values, correlationIdRecord);
                        }
                    }
                    // A plugintype that passes these checks gets the list from
                    // Helpers.ClearMultipleRequest, never an upsert or assign.
                    List<OrganizationRequest> requestsPlugintype = Helpers.ClearMultipleRequest();
                    return requestsPlugintype;
                #endregion plugintype
                case "pluginassembly":
                    break;
                // Email returns its own list of create and update requests, so the shared upsert
                // and owner assign below are never added for it.
                case "email":
                    var requests = new List<OrganizationRequest>();

                    if (createRecord.Contains("cc"))
                    {
                        string cc = createRecord.GetAttributeValue<string>("cc");
                        // cc is cut to its first 2000 characters.
                        if (cc != null && cc.Length > 2000)
                            createRecord["cc"] = cc.Substring(0, 2000);
                    }

                    // With an empty attachments collection the ccc attribute is removed before the
                    // record is created.
                    if (createRecord.Contains("attachments")
                        && createRecord.GetAttributeValue<ActivityMimeAttachmentCollection>("attachments").Count == 0)
                    {
                        Tracing.Trace($"removing particationtype ccc for {sourceRecord.LogicalName}_{sourceRecord.Id} - manual mapping already correct (FROM->SENDER)", 1, TracingCategory.Controllflow, correlationIdRecord);
                        createRecord.Attributes.Remove("ccc");
                    }

                    // The create request is built first, and the update carrying the shortened
                    // description follows it in the same list.
                    requests.Add(await _target.CreateRecord(createRecord));

                    // description needs to be updated separately due to sharepoint guidance
                    if (createRecord.Contains("description"))
                    {
                        string description = createRecord.GetAttributeValue<string>("description");
                        // description is cut to its first 4000 characters before the update
                        // request is built.
                        if (description != null && description.Length > 4000)
                            createRecord["description"] = description.Substring(0, 4000);
                    }

                    requests.Add(await _target.UpdateRecord(createRecord));

                    return requests;
                case "workflow":
                    #region GenerateRequests
                    // A workflow without parentworkflowid is skipped.
                    if (!sourceRecord.Contains("parentworkflowid"))
                    {
                        // remove root-solution-content
                        Tracing.Trace($"Skipping workflow without parent, which will be rebuild by SystemSolution-creation", 3, TracingCategory.Controllflow, correlationIdRecord);

                        return null;
                    }

                    // First() throws when the source holds no solution component for this
                    // workflow, which ends up in the generic error handling.
                    Entity oldWorkflowAssociation = (await _source.GetSolutionComponents(_targetEntityName, createRecord.Id.ToString())).First();
                    // The source component is mapped so that the matching target components, and
                    // from them the target solution, can be found.
                    var targetOldWorkflowAssociation = await InformationEntities.RecordMappingCollection.Mapping.MapAttributesAndReferences(oldWorkflowAssociation, "solutioncomponent", "solutioncomponentid");
                    Tracing.Trace("targetOldWorkflowAssociation", 3, TracingCategory.Values, correlationIdRecord, targetOldWorkflowAssociation);

                    var targetAssociations = await _target.GetSolutionComponents(_targetEntityName, targetOldWorkflowAssociation.Id.ToString());
                    Tracing.Trace("targetAssociations", 3, TracingCategory.Values, correlationIdRecord, targetAssociations);

                    var newWorkflowAssociation = new Entity("solutioncomponent");
                    // The new component joins the solution of the first target association, points
                    // at the workflow's mapped id, and takes its type from the category.
                    var newSolutionId = targetAssociations.First().GetAttributeValue<EntityReference>("solutionid");
                    Tracing.Trace("newSolutionId", 3, TracingCategory.Values, correlationIdRecord, newSolutionId);

                    newWorkflowAssociation.Attributes.Add("solutionid", newSolutionId);
                    var newWorkflowReference = new EntityReference("workflow", createRecord.Id);
                    Tracing.Trace("newWorkflowReference", 3, TracingCategory.Values, correlationIdRecord, newWorkflowReference);

                    newWorkflowAssociation.Attributes.Add("objectid", newWorkflowReference);

                    var newComponentTypeReference = GetRequiredValue(sourceRecord.GetAttributeValue<OptionSetValue>("category")) as OptionSetValue;
                    Tracing.Trace("newComponentTypeReference", 3, TracingCategory.Values, correlationIdRecord, newComponentTypeReference);

                    newWorkflowAssociation.Attributes.Add("componenttype", newComponentTypeReference);
                    CreateRequest associationRequest = new CreateRequest
                    {
                        Target = newWorkflowAssociation
                    };
                    // Only the solution component create is returned for workflows.
                    return Helpers.AddMultipleRequest(associationRequest);
                #endregion GenerateRequests
                default:
                    // A record owned by a disabled target user is counted as processed and
                    // skipped.
                    if (createRecord.Contains("ownerid"))
                    {
                        EntityReference owner = createRecord.GetAttributeValue<EntityReference>("ownerid");
                        Tracing.Trace("owner", 1, TracingCategory.Values, correlationIdRecord, owner);

                        if (owner.LogicalName == "systemuser" && await _target.IsUserDisabled(owner.Id))
                        {
                            Tracing.Trace("Owner is disabled and cannot be used for creation", 3, TracingCategory.Controllflow, correlationIdRecord);
                            _createTracker.IncrementCurrent(1);
                            return null;
                        }
                    }
                    break;
            }

            // The shared path: every case that breaks ends up here with an upsert of the mapped
            // record.
            UpsertRequest upsertRequest = new UpsertRequest
            {
                Target = createRecord
            };
            List<OrganizationRequest> requests2 = Helpers.AddMultipleRequest(upsertRequest);

            // If ccc or pcc is present, both are removed from the record and a second upsert is
            // appended.
            if (createRecord.Contains("ccc") || createRecord.Contains("pcc"))
            {
                Tracing.Trace($"removing particationtype ccc for {sourceRecord.LogicalName}_{sourceRecord.Id} - manual mapping already correct (CC->BCC)", 1, TracingCategory.Controllflow, correlationIdRecord);
                createRecord.Attributes.Remove("ccc");
                createRecord.Attributes.Remove("pcc");

                upsertRequest = new UpsertRequest
                {
                    Target = createRecord
                };

                requests2.AddRange(Helpers.AddMultipleRequest(upsertRequest));
            }

            // assign request
            if (createRecord.Contains("ownerid"))
            {
                // An owner on the mapped record produces an assign request after the upserts.
                EntityReference owner = createRecord.GetAttributeValue<EntityReference>("ownerid");
                Tracing.Trace("owner", 3, TracingCategory.Values, correlationIdRecord, owner);

                switch (_targetEntityName)
                {
                    case "userquery":
                        // Saved views with querytype 16 or 256 get no assign; every other entity
                        // does.
                        if (!(createRecord.GetAttributeValue<int>("querytype") == 16 || createRecord.GetAttributeValue<int>("querytype") == 256))
                        {
                            AssignRequest assignRequest = new AssignRequest
                            {
                                Assignee = owner,
                                Target = new EntityReference(createRecord.LogicalName, createRecord.Id)
                            };
                            requests2.AddRange(Helpers.AddMultipleRequest(assignRequest));
                        }
                        break;
                    default:
                        AssignRequest assignRequest2 = new AssignRequest
                        {
                            Assignee = owner,
                            Target = new EntityReference(createRecord.LogicalName, createRecord.Id)
                        };
                        requests2.AddRange(Helpers.AddMultipleRequest(assignRequest2));
                        break;
                }
            }

            // The update-source user is assigned to itself, after any owner assign.
            if (systemUser != null)
            {
                AssignRequest assignRequest = new AssignRequest
                {
                    Assignee = systemUser,
                    Target = new EntityReference(createRecord.LogicalName, createRecord.Id)
                };
                requests2.AddRange(Helpers.AddMultipleRequest(assignRequest));
            }
            // The list holds the upserts first, then any assigns.
            return requests2;
        }
    }
}
