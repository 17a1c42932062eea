/*
 * Copies user-owned records of one entity from a source organization to a target organization,
 * creating only those whose Ids are not already in the target. CreateUserEntity reads both sides
 * in parallel, optionally limited to records changed since the last run. It can widen either side
 * with mapped counterparts, then compares Ids to pick records to create. Each chosen record has
 * its attributes, FetchXml, returned type and data description mapped, and its owner resolved.
 * Create requests, plus an assign request where needed, are queued on the shared batcher. Progress
 * goes to the get, compare and create trackers, and skipped records are published on the
 * "RecordNotCreated" channel.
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
using System.Xml.Linq;

namespace CrmToOnline.Processes
{
    public partial class CreateProcess : CtoProcess
    {
        /// <summary>
        /// The trackers are driven in stages: both retrieval trackers and the entity tracker start
        /// as Running here, the compare tracker runs after both retrievals finish, and the create
        /// tracker runs last until the batcher is finished.
        /// </summary>
        public async Task CreateUserEntity()
        {
            string correlationId = _sourceEntityName + "-" + _targetEntityName;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            _getTargetTracker.Status = ProcessStatus.Running;
            _getSourceTracker.Status = ProcessStatus.Running;
            EntityProgressTracker.Status = ProcessStatus.Running;

            // The counter key is the source and target entity names joined by a dash, and the same
            // key is used for the retrieve start and both counters below; a null lastUpdate means
            // a full read of both sides rather than an incremental one.
            DateTime? lastUpdate = _counter.GetLastUpdate(_sourceEntityName + "-" + _targetEntityName);
            // Listing the target entity name, or "*" for every entity, in ForceUpdateEntities
            // discards the stored timestamp so both queries read all records.
            if(Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
            {
                Tracing.Trace($"Force Update of {_targetEntityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, correlationId, lastUpdate);
                lastUpdate = null;
            }
            
            Tracing.Trace("lastUpdate", 1, TracingCategory.Values, correlationId, lastUpdate);
            // The retrieve start is stamped before any query is sent, so changes made while this
            // run reads are inside the window of the next run.
            _counter.SetRetrieveStart(_sourceEntityName + "-" + _targetEntityName, DateTime.UtcNow);

            Task< List<Entity>> getTargetRecords;
            Task<List<Entity>> getSourceRecords;
            List<Entity> targetUserLevelEntityCollection;
            List<Entity> sourceUserLevelEntityCollection;

            // Both metadata objects feed the query builders and the later attribute mapping, which
            // needs the source primary id attribute.
            EntityMetadata sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_sourceEntityName);
            EntityMetadata targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(_targetEntityName);

            // Get Target Records
            QueryExpression targetRecordQuery = Helpers.GetCreateTargetQuery(sourceEntityMetadata, targetEntityMetadata, lastUpdate);
            // The target read is started without awaiting, so it runs alongside the source read
            // below; its continuation stores the record count and marks the target tracker
            // finished.
            getTargetRecords = _target.GetUserLevelEntity(targetRecordQuery, _getTargetTracker, HandleRetryExecution).ContinueWith((task) =>
            {
                _counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Target, task.Result.Count);
                _getTargetTracker.Total = task.Result.Count;
                _getTargetTracker.Status = ProcessStatus.Finished;
                return task.Result;
            });


            // Get Source Records
            QueryExpression sourceRecordQuery = Helpers.GetCreateSourceQuery(sourceEntityMetadata, targetEntityMetadata, null, lastUpdate);

            // Besides the source counter and tracker, the continuation sets the compare tracker
            // Total to the number of source records first returned; records added by the widening
            // step below are not counted in it.
            getSourceRecords = _source.GetUserLevelEntity(sourceRecordQuery, _getSourceTracker, HandleRetryExecution).ContinueWith((task) =>
            {
                _counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Source, task.Result.Count);
                _getSourceTracker.Total = task.Result.Count;
                _getSourceTracker.Status = ProcessStatus.Finished;

                _compareTracker.Total = task.Result.Count;
                return task.Result;
            });

            // Both reads are awaited only here, after both have been started, so their time
            // overlaps.
            targetUserLevelEntityCollection = await getTargetRecords;
            Tracing.Trace("targetUserLevelEntityCollection", 1, TracingCategory.Values, correlationId, targetUserLevelEntityCollection);

            sourceUserLevelEntityCollection = await getSourceRecords;
            Tracing.Trace("sourceUserLevelEntityCollection", 1, TracingCategory.Values, correlationId, sourceUserLevelEntityCollection);

            // The widening step runs when the read was incremental or when record mappings exist
            // for this entity pair, since then each side can hold records whose counterpart is
            // absent from the other side's result.
            if (lastUpdate != null || await InformationEntities.RecordMappingCollection.Mapping.ContainsEntity(_sourceEntityName, _targetEntityName))
            {
                // Hash sets of the Ids first returned give constant-time membership checks in the
                // loops below and in the filters that later drop duplicates.
                var sourceElements = new HashSet<Guid>(sourceUserLevelEntityCollection.Select(e => e.Id));
                var targetElements = new HashSet<Guid>(targetUserLevelEntityCollection.Select(e => e.Id));

                var getFromTargetIds = new List<Guid>();

                foreach (var sourceRecord in sourceUserLevelEntityCollection)
                {
                    // Each source record is passed through the record mapping; a null result means
                    // it has no mapped target record, and mapped Ids already in the target result
                    // are not fetched again.
                    EntityReference mappedSourceRecord = await InformationEntities.RecordMappingCollection.Mapping.Map(sourceRecord.ToEntityReference());
                    if (mappedSourceRecord != null && !targetElements.Contains(mappedSourceRecord.Id))
                    {
                        getFromTargetIds.Add(mappedSourceRecord.Id);
                    }
                }

                Tracing.Trace("getFromTargetIds", 1, TracingCategory.Values, correlationId, getFromTargetIds);

                // The by-Id target fetch reuses the target query with an explicit Id list and is
                // started before the reverse-mapping loop, so it runs while that loop awaits each
                // ReverseMap call.
                Task<List<Entity>> getTargetWithIds = _target.GetUserLevelEntity(targetRecordQuery, _getTargetTracker, HandleRetryExecution, getFromTargetIds);


                var getFromSourceIds = new List<Guid>();

                foreach (var targetRecord in targetUserLevelEntityCollection)
                {
                    // Each target record is reverse-mapped to a source Id, and Ids missing from
                    // the source result are collected for a by-Id source fetch.
                    EntityReference mappedTargetRecord = await InformationEntities.RecordMappingCollection.Mapping.ReverseMap(targetRecord.ToEntityReference());
                    if (!sourceElements.Contains(mappedTargetRecord.Id))
                    {
                        getFromSourceIds.Add(mappedTargetRecord.Id);
                    }
                }

                Tracing.Trace("getFromSourceIds", 1, TracingCategory.Values, correlationId, getFromSourceIds);

                Task<List<Entity>> getSourceWithIds = _source.GetUserLevelEntity(sourceRecordQuery, _getSourceTracker, this.HandleRetryExecution, getFromSourceIds);

                var mappedSourceRecords = await getSourceWithIds;
                Tracing.Trace("mappedSourceRecords", 1, TracingCategory.Values, correlationId, mappedSourceRecords);

                if (mappedSourceRecords.Any())
                {
                    // Only records whose Id was not in the first source result are appended, so a
                    // record returned by both reads appears once.
                    sourceUserLevelEntityCollection.AddRange(mappedSourceRecords.Where(e => !sourceElements.Contains(e.Id))); 
                }

                var mappedTargetRecords = await getTargetWithIds;
                Tracing.Trace("mappedTargetRecords", 1, TracingCategory.Values, correlationId, mappedTargetRecords);

                if (mappedTargetRecords.Any())
                {
                    // The same duplicate filter applies to the target side, using the Id set taken
                    // before widening.
                    targetUserLevelEntityCollection.AddRange(mappedTargetRecords.Where(ch => !targetElements.Contains(ch.Id)));
                }
            }

            var recordsToCreate = new List<Entity>();
            // This set includes any target records added by widening; the compare loop checks each
            // source record Id directly against it.
            var targetEntityHashSet = new HashSet<Guid>(targetUserLevelEntityCollection.Select(e => e.Id));
            _compareTracker.Status = ProcessStatus.Running;
            foreach (var sourceRecord in sourceUserLevelEntityCollection)
            {
                // Per-record traces use the correlation id extended with the record Id, so one
                // record can be followed through compare and create.
                Tracing.Trace("sourceRecord", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceRecord);
                _compareTracker.IncrementCurrent(1);

                // Records that carry a fetchxml attribute are checked before compare: the query
                // must name an entity that exists in the target, otherwise the record is skipped.
                string fetchXml = sourceRecord.GetAttributeValue<string>("fetchxml");
                Tracing.Trace("fetchXml", 5, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, fetchXml);

                if (!string.IsNullOrWhiteSpace(fetchXml))
                {
                    try
                    {
                        var fetchDocument = System.Xml.Linq.XElement.Parse(fetchXml);
                        // Only the first entity element found among the descendants is checked;
                        // linked entities deeper in the query are not examined here.
                        string sourceEntityName = fetchDocument.Descendants("entity").Attributes("name").FirstOrDefault()?.Value;
                        string targetEntityName = sourceEntityName;
                        // With exactly one mapping it is used; with several, the source name is
                        // kept if it is among them, else the first is taken. Example: mappings [a,
                        // b] for source a keep a, while [b, c] for source a give b. An empty list
                        // makes First throw, which the general catch below logs while the record
                        // continues to the compare.
                        List<string> mappedEntityNames = Configuration.MapEntity(sourceEntityName).ToList();
                        if (mappedEntityNames.Count == 1)
                            targetEntityName = mappedEntityNames.First();
                        else
                        {
                            if (!mappedEntityNames.Contains(sourceEntityName))
                                targetEntityName = mappedEntityNames.First();
                            Tracing.Trace($"Ambiguos Entity Mapping found. Using first Mapping {sourceEntityName}-{targetEntityName}. Ignoring other Mappings.", 1, TracingCategory.Timing, correlationId);
                        }

                        // An empty or whitespace entity name skips the existence check and lets
                        // the record continue.
                        if(!string.IsNullOrWhiteSpace(targetEntityName)
                            && !await _target.MetadataCache.EntityExists(targetEntityName))
                        {
                            Tracing.Trace($"{sourceRecord.LogicalName} ({sourceRecord.Id}): Invalid EntityName ({targetEntityName}) in FetchXml. Record will be skipped.", 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                            // Records skipped for an unknown entity are reported on the
                            // "RecordNotCreated" channel, where other processes can read them,
                            // before moving to the next source record.
                            var notCreated = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
                            await notCreated.Add(sourceRecord.ToEntityReference());
                            continue;
                        }
                    }
                    catch (LowDiskSpaceException)
                    {
                        // Low disk space is rethrown so it ends the whole run instead of being
                        // logged as a per-record error.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other parse or lookup error is only traced, and the record still
                        // goes on to the compare below.
                        Tracing.Trace("Error checking FetchXml", 1, TracingCategory.Error, correlationId + "_" + sourceRecord.Id, ex);
                    }
                }

                // A source Id already present in the target set means the record exists there, so
                // it is not created again; only missing Ids are queued.
                if (targetEntityHashSet.Contains(sourceRecord.Id))
                {
                    Tracing.Trace("Record exists in target", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                }
                else
                    recordsToCreate.Add(sourceRecord);
            }
            Tracing.Trace("recordsToCreate", 1, TracingCategory.Values, correlationId, recordsToCreate);
            _compareTracker.Status = ProcessStatus.Finished;

            _createTracker.Total = recordsToCreate.Count;
            // The error limit is three percent of the records to create, rounded down: 100 records
            // allow 3 errors, 33 records give floor(0.99) = 0.
            _maxErrors = (int)Math.Floor(recordsToCreate.Count * 0.03); //  maximum of 3% errors
            Tracing.Trace("_maxErrors", 1, TracingCategory.Values, correlationId, _maxErrors);
            _createTracker.Status = ProcessStatus.Running;
            Tracing.Trace("Create records - Start", 1, TracingCategory.Controllflow, correlationId);
            foreach (var sourceRecord in recordsToCreate)
            {
                try
                {
                    Tracing.Trace("sourceRecord", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, sourceRecord);
                    // The mapped record is built for the target entity; a null result is treated
                    // as nothing to create, but it still advances the create tracker.
                    Entity createRecord = await InformationEntities.RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _targetEntityName, sourceEntityMetadata.PrimaryIdAttribute);
                    Tracing.Trace("createRecord", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, createRecord);
                    if (createRecord == null)
                    {
                        _createTracker.IncrementCurrent(1);
                        continue;
                    }

                    // check fetchXml
                    if (createRecord.Contains("fetchxml"))
                    {
                        // The fetchxml checks below only alert and log ambiguous mappings; the
                        // query is mapped in both cases, using the first mapping found.
                        string fetchxml = createRecord.GetAttributeValue<string>("fetchxml");

                        // entitymapping
                        if (!Helpers.FetchEntityMappingCheck(fetchxml))
                        {
                            string errorMessage = $"FetchXml contains entities with ambiguous mapping. Using first mapping found.";
                            Tracing.Trace(errorMessage, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                            ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { ItemReference = sourceRecord.ToEntityReference(), RequestName = "FetchXml Mapping" });
                            EntityProgressTracker.Alert(errorMessage);
                        }
                        // attributemapping
                        if (!Helpers.FetchAttributeMappingCheck(fetchxml, this.Tracing, correlationId))
                        {
                            string errorMessage = $"FetchXml contains ambiguous attribute mappings. Using first mapping found.";
                            Tracing.Trace(errorMessage, 3, TracingCategory.Error, correlationId + "_" + sourceRecord.Id);
                            ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { ItemReference = sourceRecord.ToEntityReference(), RequestName = "FetchXml Mapping" });
                            EntityProgressTracker.Alert(errorMessage);
                        }

                        // map
                        createRecord["fetchxml"] = Helpers.FetchAttributeMapping(fetchxml, this.Tracing, correlationId + "_" + sourceRecord.Id);
                    }

                    // The returnedtypecode entity name is mapped with the same rule as the
                    // FetchXml entity above: one mapping is taken, and with several the source
                    // name is kept if listed, else the first is used.
                    if (createRecord.Contains("returnedtypecode"))
                    {
                        string sourceEntityName = createRecord["returnedtypecode"] as string;
                        string targetEntityName = sourceEntityName;
                        List<string> mappedEntityNames = Configuration.MapEntity(sourceEntityName).ToList();
                        Tracing.Trace("mappedEntityNames", 5, TracingCategory.Parameters, correlationId, mappedEntityNames);
                        if (mappedEntityNames.Count == 1)
                            targetEntityName = mappedEntityNames.First();
                        else
                        {
                            if (!mappedEntityNames.Contains(sourceEntityName))
                                targetEntityName = mappedEntityNames.First();
                            Tracing.Trace($"Ambiguos Entity Mapping found. Using first Mapping {sourceEntityName}-{targetEntityName}. Ignoring other Mappings.", 1, TracingCategory.Timing, correlationId);
                        }
                        createRecord["returnedtypecode"] = targetEntityName;
                    }

                    // check datadescription
                    if (createRecord.Contains("datadescription"))
                    {
                        // The data description is rewritten by the helper so that it fits the
                        // target attribute names.
                        createRecord["datadescription"] = Helpers.DataDefinitionAttributeMapping(createRecord.GetAttributeValue<string>("datadescription"), this.Tracing, correlationId + "_" + sourceRecord.Id);
                    }

                    AssignRequest assignRequest = null;

                    // The owner is read from the unmapped source record for the checks, and from
                    // the mapped record for the value sent to the target.
                    if (createRecord.Contains("ownerid"))
                    {
                        EntityReference owner = sourceRecord.GetAttributeValue<EntityReference>("ownerid");
                        Tracing.Trace("owner", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, owner);

                        EntityReference mappedOwner = createRecord.GetAttributeValue<EntityReference>("ownerid");
                        Tracing.Trace("mappedOwner", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, mappedOwner);

                        // A source owner listed in UpdateSourceUsers is always allowed through; a
                        // system user owner that is not listed skips the record, unless the entity
                        // is template. Team and other non-user owners continue.
                        if (Configuration.UpdateSourceUsers.Contains(owner.Id))
                        {
                            Tracing.Trace($"Owner was found in Entitymapping as Primary -> mapping owner", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                        }
                        else if (owner.LogicalName == "systemuser" && _targetEntityName != "template")
                        {
                            Tracing.Trace($"owner does not belong to Primary User mapping -> skipping record", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                            _createTracker.IncrementCurrent(1);
                            var notCreated = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
                            await notCreated.Add(sourceRecord.ToEntityReference());
                            continue;
                        }
                        // A disabled target user cannot own new records; templates fall back to
                        // the user returned by GetFallBackUser, while other entities are skipped
                        // and reported as not created.
                        if (owner.LogicalName == "systemuser" && await _target.IsUserDisabled(mappedOwner.Id))
                        {
                            if (_targetEntityName == "template")
                            {
                                mappedOwner = new EntityReference("systemuser", await _target.GetFallBackUser());
                            }
                            else
                            {
                                Tracing.Trace($"Owner is disabled and cannot be used for creation -> skipping record", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                                _createTracker.IncrementCurrent(1);
                                var notCreated = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
                                await notCreated.Add(sourceRecord.ToEntityReference());
                                continue;
                            }
                        }

                        // The owner is written either directly into the create or through a
                        // separate AssignRequest, depending on the entity and, for userquery, on
                        // its querytype.
                        switch (_targetEntityName)
                        {
                            case "userquery":
                                // Saved views with querytype 16 or 256 keep the owner on the
                                // create request; other query types are assigned afterwards.
                                if (createRecord.GetAttributeValue<int>("querytype") == 16 || createRecord.GetAttributeValue<int>("querytype") == 256)
                                {
                                    createRecord["ownerid"] = mappedOwner;
                                }
                                else
                                {
                                    Tracing.Trace($"Owner will be set in seperate assign request", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                                    // The assign targets the reference of the record being
                                    // created, and ownerid is removed so the create itself does
                                    // not set it.
                                    assignRequest = new AssignRequest
                                    {
                                        Assignee = mappedOwner,
                                        Target = createRecord.ToEntityReference()
                                    };
                                    createRecord.Attributes.Remove("ownerid");
                                }
                                break;
                            // Email signatures and templates always get the owner set directly on
                            // the create request.
                            case "emailsignature":
                            case "template":
                                createRecord["ownerid"] = mappedOwner;
                                break;
                            default:
                                Tracing.Trace($"Owner will be set in seperate assign request", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                                assignRequest = new AssignRequest
                                {
                                    Assignee = mappedOwner,
                                    Target = createRecord.ToEntityReference()
                                };
                                createRecord.Attributes.Remove("ownerid");
                                break;
                        }
                    }
                    else
                    {
                        Tracing.Trace($"Userlevel entity does not contain owner", 3, TracingCategory.Controllflow, correlationId + "_" + sourceRecord.Id);
                    }

                    // The create request is first in the list and the assign follows it, because
                    // the assign refers to the record the create produces.
                    var requests = new List<OrganizationRequest>
                    {
                        await _target.CreateRecord(createRecord)
                    };
                    if (assignRequest != null)
                    {
                        requests.Add(assignRequest);
                    }
                    Tracing.Trace("requests", 3, TracingCategory.Values, correlationId + "_" + sourceRecord.Id, requests);
                    // Both requests go to the batcher together with the create tracker, so they
                    // stay in that order within the batch queue.
                    await _batcher.AddRangeAsync(requests, _createTracker);
                    assignRequest = null;
                }
                catch (LowDiskSpaceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed record advances the tracker, is traced, raised as an alert and
                    // added to the error log with its reference, and the loop continues with the
                    // next record.
                    _createTracker.IncrementCurrent(1);
                    string errorMessage = $"Error creating record: {ex.Message}";
                    Tracing.Trace(errorMessage, 1, TracingCategory.Error, correlationId + "_" + sourceRecord.Id, ex);
                    EntityProgressTracker.Alert(errorMessage);
                    ErrorLog.AddError(new InformationEntities.CtoError(ex) { ItemReference = sourceRecord.ToEntityReference() });
                }
            }

            // Awaiting the batcher's Finish before the trackers are set to Finished keeps the
            // create stage running while queued requests are still outstanding.
            await _batcher.Finish(_createTracker);

            _createTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
