/*
 * Copies records of one entity from a source organization into a target organization when they
 * have no counterpart there yet. CreateEntity reads both sides concurrently, narrowed to records
 * changed since the last run when such a time is known, then widens each side with the
 * counterparts of the other side's changes so the two collections can be compared. Source records
 * without a target counterpart by id or by record mapping become create candidates. Entities with
 * parent hierarchies have these candidates reordered or grouped, and target-side lookups are
 * filled into the shared fields _contractDates, _parentStatusLookup and _inactiveCustomers. The
 * generated requests pass through _batcher, while the trackers report the retrieval, compare and
 * create phases.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using static CrmToOnline.Counter;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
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
		/// The phases run in a fixed order. Plug-in step registrations are started first but
		/// awaited only just before request generation, so metadata reads, retrievals and
		/// comparisons overlap with them.
		/// </summary>
		private async Task CreateEntity() 
		{
			// The source-target pair name keys the tracing and the counter's per-pair last update,
			// retrieve start and record counts.
			string key = _sourceEntityName + "-" + _targetEntityName;
			Tracing.Trace("Start", 1, TracingCategory.Timing, key, null, "CreateEntity");
			List<Task<PlugInStep>> plugInSteps = new List<Task<PlugInStep>>();
			EntityInformation entityInformation = EntityInformationCollection.Target[_targetEntityName];
			// A null EntityInformation for the target counts as no attribute modification, so no
			// create plug-in steps are registered.
			bool modifiesAttributesInCreate = entityInformation != null && entityInformation.ModifyAttributesInCreate.Any();
			if (modifiesAttributesInCreate)
			{
				// The registration tasks stay unawaited in plugInSteps and are awaited together
				// with any product update steps before the create loop.
				plugInSteps.Add(_plugInSteps.CreateStep(CtoPlugInSteps.CreatePhase10, _targetEntityName, PlugInStepManager.ConfigurationString));
				plugInSteps.Add(_plugInSteps.CreateStep(CtoPlugInSteps.CreatePhase20, _targetEntityName, null));
			}
			_getTargetTracker.Status = ProcessStatus.Running;
			_getSourceTracker.Status = ProcessStatus.Running;
			// A null value means no earlier run is known: both retrievals are then unfiltered and
			// the incremental completion block below is skipped.
			DateTime? lastUpdate = _counter.GetLastUpdate(_sourceEntityName + "-" + _targetEntityName);
			// A "*" entry forces a full comparison for every entity; otherwise only the listed
			// target entities are forced.
			if (Config.Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Config.Configuration.ForceUpdateEntities.Contains("*"))
			{
				Tracing.Trace(string.Format("Force Update of {0} -> resetting lastUpdate from {1}.", _targetEntityName, lastUpdate), 1, TracingCategory.Controllflow, key, lastUpdate, "CreateEntity");
				lastUpdate = null;
			}
			Tracing.Trace("lastUpdate", 1, TracingCategory.Values, key, lastUpdate, "CreateEntity");
			// The retrieve start is stored before any query runs, so it is no later than the
			// moment either side is read.
			_counter.SetRetrieveStart(_sourceEntityName + "-" + _targetEntityName, DateTime.UtcNow);
			EntityMetadata sourceMetadata = await _source.MetadataCache.GetEntityMetadata(_sourceEntityName);
			EntityMetadata targetMetadata = await _target.MetadataCache.GetEntityMetadata(_targetEntityName);
			List<string> optionSetAttributes = new List<string>();
			// The option set attributes with a create default are collected only when empty values
			// are to be transferred. The list feeds the source query and the per-record step that
			// sends missing values as explicit nulls.
			if (Config.Configuration.TransferEmptyOptionSetAttributeValue)
			{
				optionSetAttributes = Helpers.GetOptionSetAttributesWithDefaultForCreate(sourceMetadata, targetMetadata);
			}
			QueryExpression getSourcerecordsQuery = Helpers.GetCreateSourceQuery(sourceMetadata, targetMetadata, optionSetAttributes, null);
			// Personal templates and email signatures are kept out of the source query, and the
			// same query object is reused for the incremental completion fetch.
			if (_sourceEntityName == "template" || _sourceEntityName == "emailsignature")
			{
				getSourcerecordsQuery.Criteria.AddCondition("ispersonal", ConditionOperator.Equal, false);
			}
			Tracing.Trace("getSourcerecordsQuery", 1, TracingCategory.Values, key, getSourcerecordsQuery, "CreateEntity");
			// Both retrievals are started before either is awaited, so the source and target reads
			// run concurrently; each continuation adds the fetched count to its tracker's total.
			// The source side receives lastUpdate as an argument, while the target query gets an
			// explicit modifiedon filter.
			Task<List<Entity>> getSourceRecords = _source.RetrieveRecords(getSourcerecordsQuery, _getSourceTracker, HandleRetryExecution, lastUpdate).ContinueWith(delegate (Task<List<Entity>> task)
			{
				List<Entity> records = task.Result;
				_getSourceTracker.Total += records.Count();
				return records;
			});
			QueryExpression getTargetRecordQuery = Helpers.GetCreateTargetQuery(sourceMetadata, targetMetadata, null);
			Tracing.Trace("getTargetRecordQuery", 1, TracingCategory.Values, key, getTargetRecordQuery, "CreateEntity");
			Task<List<Entity>> getTargetRecords = _target.RetrieveRecords(getTargetRecordQuery.AddModifiedOnFilter(lastUpdate, targetMetadata, "modifiedon"), _getTargetTracker, HandleRetryExecution).ContinueWith(delegate (Task<List<Entity>> task)
			{
				List<Entity> records = task.Result;
				_getTargetTracker.Total += records.Count();
				return records;
			});
			List<Entity> sourceEntityCollection = (await getSourceRecords).AddToChangeInformation(_source, null, null);
			Tracing.Trace("sourceEntityCollection", 2, TracingCategory.Values, key, sourceEntityCollection, "CreateEntity");
			// The target's primary id is reverse-mapped to the source attribute that feeds it.
			// When that attribute is not the source's own primary id, target ids are values of
			// that attribute rather than source record ids, and nameDiffers carries this through
			// the whole comparison.
			string sourcePrimaryIdAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, targetMetadata.PrimaryIdAttribute);
			bool nameDiffers = sourceMetadata.PrimaryIdAttribute != sourcePrimaryIdAttributeName;
			string sourceChangesAreFrom = null;
			// Only a pair with different entity names tags the target change information with the
			// pair name.
			if (_sourceEntityName != _targetEntityName)
			{
				sourceChangesAreFrom = _sourceEntityName + "-" + _targetEntityName;
			}
			string modifiedOnName = null;
			// The modifiedon mapping is looked up only when ids differ; otherwise null is passed.
			if (nameDiffers)
			{
				modifiedOnName = Config.Configuration.MapAttribute(_sourceEntityName, _targetEntityName, "modifiedon", true);
			}
			List<Entity> targetEntityCollection = (await getTargetRecords).CompensateModifiedOnForDemo().AddToChangeInformation(_target, sourceChangesAreFrom, modifiedOnName);
			Tracing.Trace("targetEntityCollection", 2, TracingCategory.Values, key, targetEntityCollection, "CreateEntity");
			// In an incremental run each side holds only changed records, so a record changed on
			// one side alone has no counterpart yet. This block fetches the missing counterparts
			// from the other side before the comparison.
			if (lastUpdate.HasValue)
			{
				HashSet<Guid> sourceElements = new HashSet<Guid>(sourceEntityCollection.Select(e => e.Id));
				// Without nameDiffers, target records reverse-map to source record ids; with it
				// they reverse-map to values of the source id attribute, so those values form the
				// key set instead.
				HashSet<Guid> sourceKeys = sourceElements;
				if (nameDiffers)
				{
					sourceKeys = new HashSet<Guid>(sourceEntityCollection.Select(e => e.GetAttributeValue<Guid>(sourcePrimaryIdAttributeName)));
				}
				HashSet<Guid> targetElements = new HashSet<Guid>(targetEntityCollection.Select(e => e.Id));
				List<Guid> getFromSourceIds = new List<Guid>();
				// Each changed target record is reverse-mapped to its source key, and keys missing
				// from the changed source records are fetched. Example: the changed source records
				// hold A, and the changed target records map back to A and B, so only B is
				// fetched.
				foreach (Entity record in targetEntityCollection)
				{
					Guid referenceTargetId = (await RecordMappingCollection.Mapping.ReverseMap(record.ToEntityReference())).Id;
					if (!sourceKeys.Contains(referenceTargetId))
					{
						getFromSourceIds.Add(referenceTargetId);
					}
				}
				Tracing.Trace("getFromSourceIds", 1, TracingCategory.Values, key, getFromSourceIds, "CreateEntity");
				if (getFromSourceIds.Any())
				{
					// The fetch ignores lastUpdate and matches the ids against
					// sourcePrimaryIdAttributeName; records already present by record id are not
					// appended a second time.
					List<Entity> mappedSourceRecords = (await _source.RetrieveRecords(getSourcerecordsQuery, _getSourceTracker, HandleRetryExecution, null, getFromSourceIds, sourcePrimaryIdAttributeName)).AddToChangeInformation(_source, null, null);
					Tracing.Trace("mappedSourceRecords", 1, TracingCategory.Values, key, mappedSourceRecords, "CreateEntity");
					_getSourceTracker.Total += mappedSourceRecords.Count;
					if (mappedSourceRecords.Any())
					{
						sourceEntityCollection.AddRange(mappedSourceRecords.Where(record => !sourceElements.Contains(record.Id)));
					}
				}
				List<Guid> getFromTargetIds = new List<Guid>();
				// In the reverse direction, every source record, including those just fetched, is
				// turned into its target id. This uses attribute conversion when ids differ and
				// record mapping otherwise. Records whose conversion yields no Guid or whose
				// mapping returns null are skipped.
				foreach (Entity record in sourceEntityCollection)
				{
					Guid targetId;
					if (nameDiffers)
					{
						object convertedTargetId = await ConverterManager.ConvertAttribute(record, _targetEntityName, sourcePrimaryIdAttributeName, ConverterManager.GetContext(_source, _target), Tracing);
						if (!(convertedTargetId is Guid))
						{
							continue;
						}
						targetId = (Guid)convertedTargetId;
					}
					else
					{
						EntityReference mappedReference = await RecordMappingCollection.Mapping.Map(record.ToEntityReference(), true);
						if (mappedReference == null)
						{
							continue;
						}
						targetId = mappedReference.Id;
					}
					if (!targetElements.Contains(targetId))
					{
						getFromTargetIds.Add(targetId);
					}
				}
				Tracing.Trace("getFromTargetIds", 1, TracingCategory.Values, key, getFromTargetIds, "CreateEntity");
				if (getFromTargetIds.Any())
				{
					// Fetched target records get the same modifiedon and change information
					// treatment as the first target retrieval and are appended only when their id
					// is not yet present.
					List<Entity> mappedTargetRecords = (await _target.RetrieveRecords(getTargetRecordQuery, _getTargetTracker, HandleRetryExecution, null, getFromTargetIds)).CompensateModifiedOnForDemo().AddToChangeInformation(_target, sourceChangesAreFrom, modifiedOnName);
					Tracing.Trace("mappedTargetRecords", 1, TracingCategory.Values, key, mappedTargetRecords, "CreateEntity");
					_getTargetTracker.Total += mappedTargetRecords.Count;
					if (mappedTargetRecords.Any())
					{
						targetEntityCollection.AddRange(mappedTargetRecords.Where(record => !targetElements.Contains(record.Id)));
					}
				}
				_getSourceTracker.Status = ProcessStatus.Finished;
				_getTargetTracker.Status = ProcessStatus.Finished;
			}
			// The counters are set after completion, so in an incremental run they include the
			// fetched counterparts.
			_counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Target, targetEntityCollection.Count);
			_counter.SetCounter(_sourceEntityName + "-" + _targetEntityName, CrmHerkunft.Source, sourceEntityCollection.Count);
			List<Entity> sourceRecords = sourceEntityCollection.ToList();
			_compareTracker.Status = ProcessStatus.Running;
			_compareTracker.Total = sourceRecords.Count;
			// Mapping definitions link source records to existing target records whose ids differ.
			// For each definition, the target collection is indexed by a key. Every selected
			// source record that is not yet mapped and whose key is found in that index gets a
			// mapping with the same logical name on both sides. The Map calls in the candidate
			// loop below then see these mappings.
			foreach (var mapping in RecordMappingDefinition.GetMappingDefinition(_sourceEntityName))
			{
				Dictionary<object, EntityReference> targetMatchingRecords = mapping.IndexGenerator(targetEntityCollection, _target);
				foreach (Entity matchingRecord in sourceRecords.Where(mapping.RecordSelector))
				{
					if (!(await RecordMappingCollection.Mapping.Contains(matchingRecord.ToEntityReference())))
					{
						object matchKey = await mapping.KeySelector(matchingRecord);
						if (targetMatchingRecords.TryGetValue(matchKey, out var targetRecord))
						{
							await RecordMappingCollection.Mapping.Add(new RecordMapping(matchingRecord.LogicalName, matchingRecord.LogicalName, matchingRecord.Id, targetRecord.Id));
						}
					}
				}
			}
			HashSet<Guid> targetGuids = new HashSet<Guid>(targetEntityCollection.Select(c => c.Id));
			List<Entity> recordsToCreate = new List<Entity>();
			foreach (Entity sourceRecord in sourceRecords)
			{
				_compareTracker.IncrementCurrent();
				// User and user settings records are never created here. Child roles and
				// appointments with a non-zero instance type are skipped. Field permissions for
				// excluded entities or attributes are posted to the RecordNotCreated channel
				// instead of being created.
				switch (_targetEntityName)
				{
				case "systemuser":
				case "usersettings":
					continue;
				case "role":
					if (sourceRecord.Contains("parentroleid"))
					{
						continue;
					}
					break;
				case "fieldpermission":
				{
					string recordEntityName = sourceRecord.GetAttributeValue<string>("entityname");
					bool excluded = Config.Configuration.ExcludedEntities.Contains(recordEntityName);
					if (!excluded)
					{
						string attributeLogicalName = sourceRecord.GetAttributeValue<string>("attributelogicalname");
						// An attribute exclusion needs both an entry for the record's entity and
						// the attribute name inside that entry.
						excluded = Config.Configuration.ExcludedAttributes.Contains(recordEntityName) && Config.Configuration.ExcludedAttributes[recordEntityName].Contains(attributeLogicalName);
					}
					if (excluded)
					{
						await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated")).Add(sourceRecord.ToEntityReference());
						continue;
					}
					break;
				}
				case "appointment":
				{
					OptionSetValue instanceType = sourceRecord.GetAttributeValue<OptionSetValue>("instancetypecode");
					// A missing instancetypecode is treated like 0, so the appointment stays a
					// candidate.
					if (instanceType != null && instanceType.Value != 0)
					{
						continue;
					}
					break;
				}
				}
				// A target record with the same id means the record already exists.
				if (targetGuids.Contains(sourceRecord.Id))
				{
					continue;
				}
				Guid gid = Guid.Empty;
				// When ids differ, the target id comes from converting the source id attribute,
				// and a converted id already among the target records ends the check.
				if (nameDiffers)
				{
					object systemReferenceId = await ConverterManager.ConvertAttribute(sourceRecord, _targetEntityName, sourcePrimaryIdAttributeName, ConverterManager.GetContext(_source, _target), Tracing);
					if (systemReferenceId is Guid)
					{
						gid = (Guid)systemReferenceId;
					}
					if (targetGuids.Contains(gid))
					{
						continue;
					}
				}
				else
				{
					gid = sourceRecord.Id;
				}
				// A record becomes a candidate only when the mapping yields a reference whose id
				// is not among the target ids; a null mapping result excludes it.
				EntityReference recordReference = await RecordMappingCollection.Mapping.Map(new EntityReference(sourceRecord.LogicalName, gid), true);
				if (recordReference != null && !targetGuids.Contains(recordReference.Id))
				{
					recordsToCreate.Add(sourceRecord);
				}
			}
			Tracing.Trace("recordsToCreate", 1, TracingCategory.Values, key, recordsToCreate, "CreateEntity");
			_compareTracker.Status = ProcessStatus.Finished;
			_createTracker.Status = ProcessStatus.Running;
			_createTracker.Total = recordsToCreate.Count;
			// The error budget is 3 percent of the candidates rounded down: 100 candidates allow 3
			// errors, while 33 allow 0 because 0.99 floors to 0.
			_maxErrors = (int)Math.Floor((double)recordsToCreate.Count * 0.03);
			Tracing.Trace("_maxErrors", 1, TracingCategory.Values, key, _maxErrors, "CreateEntity");
			Dictionary<Guid, Entity> createRecordsById = new Dictionary<Guid, Entity>();
			// For entities without a parent tree the lookup stays empty and parents stays null;
			// both are read only in the tree case.
			ILookup<Guid, Entity> createRecordsByParentId = EmptyLookup<Guid, Entity>.Instance;
			HashSet<Guid> parents = null;
			string parentAttributeName;
			// Only email, product and contract get a parent attribute, taken through the reverse
			// mapping; no other entity reads parentAttributeName.
			switch (_sourceEntityName)
			{
			case "email":
				parentAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "parentactivityid");
				break;
			case "product":
				parentAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "parentproductid");
				break;
			case "contract":
				parentAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "originatingcontract");
				break;
			default:
				parentAttributeName = string.Empty;
				break;
			}
			Dictionary<Guid, int> parentStatusAdjustments = new Dictionary<Guid, int>();
			switch (_targetEntityName)
			{
			case "productassociation":
			{
				// The source records' productid values are used directly as ids for the target
				// product query.
				List<Guid> productIds = (from record in sourceEntityCollection
					where record.Contains("productid")
					select record.GetAttributeValue<EntityReference>("productid").Id).Distinct().ToList();
				List<Entity> targetProducts = await _target.RetrieveRecords(QueryType.ProductState, null, null, null, null, productIds);
				_productStatus = targetProducts.ToDictionary(record => record.Id, record => record.GetAttributeValue<OptionSetValue>("statuscode").Value);
				// Any non-zero product status also registers the product update plug-in steps,
				// which are awaited with the other steps before creation.
				if (_productStatus.Values.Any(status => status != 0))
				{
					plugInSteps.Add(_plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase10, "product", PlugInStepManager.ConfigurationString));
					plugInSteps.Add(_plugInSteps.CreateStep(CtoPlugInSteps.UpdatePhase20, "product", null));
				}
				break;
			}
			case "businessunit":
				// Business units are ordered so that each parent precedes its children. A unit
				// without a parent goes straight in, a unit whose parent is still waiting among
				// the candidates is re-queued, and a unit whose parent is no candidate is
				// accepted. Example: the queue C, B, A, with A as root, B under A and C under B,
				// ends as A, B, C.
				if (_targetEntityName == _sourceEntityName)
				{
					Dictionary<Guid, Entity> sortedRecords = new Dictionary<Guid, Entity>();
					Queue<Entity> unsorted = new Queue<Entity>(recordsToCreate);
					string parentBusinessUnitAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "parentbusinessunitid");
					while (unsorted.Any())
					{
						Entity businessUnit = unsorted.Dequeue();
						if (!businessUnit.Contains(parentBusinessUnitAttributeName))
						{
							// A duplicate id among the candidate units aborts the run with
							// InvalidOperationException.
							if (sortedRecords.ContainsKey(businessUnit.Id))
							{
								throw new InvalidOperationException("Duplicate Business Unit");
							}
							sortedRecords.Add(businessUnit.Id, businessUnit);
							continue;
						}
						EntityReference parentReference = (EntityReference)businessUnit[parentBusinessUnitAttributeName];
						// The All check is true when no candidate carries the parent's id, so a
						// parent that is not being created here does not hold the child back.
						if (!sortedRecords.ContainsKey(parentReference.Id) && !recordsToCreate.All(parent => parent.Id != parentReference.Id))
						{
							unsorted.Enqueue(businessUnit);
							continue;
						}
						if (sortedRecords.ContainsKey(businessUnit.Id))
						{
							throw new InvalidOperationException("Duplicate Business Unit");
						}
						sortedRecords.Add(businessUnit.Id, businessUnit);
					}
					Tracing.Trace("sortedBusinessUnits", 1, TracingCategory.Values, key, sortedRecords.Values, "CreateEntity");
					recordsToCreate = sortedRecords.Values.ToList();
				}
				break;
			case "email" when _targetEntityName == _sourceEntityName:
			case "product" when _targetEntityName == _sourceEntityName:
			case "contract" when _targetEntityName == _sourceEntityName:
			{
				// parents holds every id that some source record names as its parent, so the tree
				// walk below can tell leaves from inner nodes.
				parents = new HashSet<Guid>(sourceEntityCollection.Where(record => record.Contains(parentAttributeName)).Select(record => record.GetAttributeValue<EntityReference>(parentAttributeName).Id).Distinct());
				Tracing.Trace("parents", 1, TracingCategory.Values, key, parents, "CreateEntity");
				// Records without a parent come first, so the create loop usually meets roots
				// before their descendants.
				List<Entity> sortedRecords = recordsToCreate.Where(record => !record.Contains(parentAttributeName)).Concat(recordsToCreate.Where(record => record.Contains(parentAttributeName))).ToList();
				Tracing.Trace("sortedRecords", 1, TracingCategory.Values, key, sortedRecords, "CreateEntity");
				recordsToCreate = sortedRecords;
				// Candidate ids must be unique here, because ToDictionary throws on a duplicate
				// key.
				createRecordsById = recordsToCreate.ToDictionary(item => item.Id, item => item);
				// The lookup maps a parent id to its direct children among the candidates; an
				// unknown key yields an empty sequence.
				createRecordsByParentId = recordsToCreate.Where(item => item.Contains(parentAttributeName)).ToLookup(item => item.GetAttributeValue<EntityReference>(parentAttributeName).Id, item => item);
				Tracing.Trace("createRecordsById", 1, TracingCategory.Values, key, createRecordsById, "CreateEntity");
				Tracing.Trace("createRecordsByParentId", 1, TracingCategory.Values, key, createRecordsByParentId, "CreateEntity");
				break;
			}
			// This case is reached only when the source entity is not contract, because the
			// guarded case above takes the same-name pair.
			case "contract":
			{
				// Customer and bill-to references of all source records are mapped to the target,
				// grouped by entity type and read with their statecode. Each customer whose state
				// is not 0 is added to _inactiveCustomers.
				string customerAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "customerid");
				Tracing.Trace("customerAttributeName", 1, TracingCategory.Values, key, customerAttributeName, "CreateEntity");
				string billToCustomerAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "billingcustomerid");
				Tracing.Trace("billToCustomerAttributeName", 1, TracingCategory.Values, key, billToCustomerAttributeName, "CreateEntity");
				List<EntityReference> customerReferences = new List<EntityReference>();
				foreach (Entity customerRecord in from record in sourceEntityCollection
					where record.Contains(customerAttributeName)
					select record)
				{
					EntityReference customerReference = await Config.Configuration.MapEntityReference(customerRecord.GetAttributeValue<EntityReference>(customerAttributeName));
					if (customerReference != null)
					{
						customerReferences.Add(customerReference);
					}
				}
				Tracing.Trace("customerReferences", 1, TracingCategory.Values, key, customerReferences, "CreateEntity");
				List<EntityReference> billToCustomerReferences = new List<EntityReference>();
				foreach (Entity billToRecord in from record in sourceEntityCollection
					where record.Contains(billToCustomerAttributeName)
					select record)
				{
					EntityReference billToCustomerReference = await Config.Configuration.MapEntityReference(billToRecord.GetAttributeValue<EntityReference>(billToCustomerAttributeName));
					if (billToCustomerReference != null)
					{
						billToCustomerReferences.Add(billToCustomerReference);
					}
				}
				// Grouping by logical name gives one target retrieval per customer entity type.
				ILookup<string, Guid> customerLookup = customerReferences.Concat(billToCustomerReferences).Distinct().ToLookup(reference => reference.LogicalName, reference => reference.Id);
				Tracing.Trace("customerLookup", 1, TracingCategory.Values, key, customerLookup, "CreateEntity");
				foreach (IGrouping<string, Guid> customerGroup in customerLookup)
				{
					Tracing.Trace("customerGroup", 1, TracingCategory.Values, key, customerGroup, "CreateEntity");
					List<Entity> customers = await _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, customerGroup.Key, "statecode"), null, null, null, customerGroup);
					Tracing.Trace("customers", 1, TracingCategory.Values, key, customers, "CreateEntity");
					_inactiveCustomers.AddRange(from record in customers
						where record.Contains("statecode") && record.GetAttributeValue<OptionSetValue>("statecode").Value != 0
						select record.ToEntityReference());
				}
				Tracing.Trace("_inactiveCustomers", 1, TracingCategory.Values, key, _inactiveCustomers, "CreateEntity");
				break;
			}
			case "contractdetail":
			{
				// The mapped contracts' activeon and expireson are read from the target into
				// _contractDates. Contracts lacking either date, or already stored, are only
				// traced.
				string contractAttribute = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "contractid");
				Tracing.Trace("contractAttribute", 1, TracingCategory.Values, key, contractAttribute, "CreateEntity");
				List<EntityReference> contractReferences = new List<EntityReference>();
				foreach (Entity contractDetail in from record in sourceEntityCollection
					where record.Contains(contractAttribute)
					select record)
				{
					EntityReference contractReference = await Config.Configuration.MapEntityReference(contractDetail.GetAttributeValue<EntityReference>(contractAttribute));
					if (contractReference != null && !contractReferences.Contains(contractReference))
					{
						contractReferences.Add(contractReference);
					}
				}
				Tracing.Trace("contractReferences", 1, TracingCategory.Values, key, contractReferences, "CreateEntity");
				foreach (Entity contract in await _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, "contract", "activeon", "expireson"), null, null, null, contractReferences.Select(item => item.Id)))
				{
					Tracing.Trace("contract", 5, TracingCategory.Values, key, contract, "CreateEntity");
					if (!contract.Contains("activeon") || !contract.Contains("expireson"))
					{
						Tracing.Trace("Contract missing start or end", 3, TracingCategory.Values, key, contract, "CreateEntity");
					}
					else if (_contractDates.ContainsKey(contract.Id))
					{
						Tracing.Trace("Duplicate contract", 3, TracingCategory.Values, key, contract, "CreateEntity");
					}
					else
					{
						_contractDates.Add(contract.Id, (contract.GetAttributeValue<DateTime>("activeon"), contract.GetAttributeValue<DateTime>("expireson")));
					}
				}
				Tracing.Trace("_contractDates", 1, TracingCategory.Values, key, _contractDates, "CreateEntity");
				break;
			}
			case "opportunityproduct":
			case "quotedetail":
			case "salesorderdetail":
			case "invoicedetail":
			{
				// A detail line may point to any of four parent types, each under its
				// reverse-mapped name; a record carries only the ones it has.
				string[] parentAttributeNames = new string[4]
				{
					Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "quoteid"),
					Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "salesorderid"),
					Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "invoiceid"),
					Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "opportunityid")
				};
				List<EntityReference> parentReferences = new List<EntityReference>();
				foreach (Entity detailRecord in recordsToCreate)
				{
					foreach (string attributeName in parentAttributeNames)
					{
						if (!detailRecord.Contains(attributeName))
						{
							continue;
						}
						EntityReference parentReference = await Config.Configuration.MapEntityReference(detailRecord.GetAttributeValue<EntityReference>(attributeName));
						if (parentReference != null)
						{
							// Parents known from the target change information take their status
							// from there, with a null status counting as 0. Unknown parents are
							// collected and read from the target with one query per entity type.
							// An existing entry in _parentStatusLookup is never replaced.
							if (_target.ChangeInformation[parentReference.LogicalName].ContainsKey(parentReference.Id))
							{
								ChangeInformation changeInformation = _target.ChangeInformation[parentReference.LogicalName][parentReference.Id];
								int parentStatus = changeInformation.Status?.Value ?? 0;
								if (!_parentStatusLookup.ContainsKey(changeInformation.ItemReference))
								{
									_parentStatusLookup.Add(changeInformation.ItemReference, parentStatus);
								}
							}
							else
							{
								parentReferences.Add(parentReference);
							}
						}
					}
				}
				Tracing.Trace("parentReferences", 1, TracingCategory.Values, key, parentReferences, "CreateEntity");
				if (parentReferences.Any())
				{
					ILookup<string, Guid> parentLookup = parentReferences.ToLookup(item => item.LogicalName, item => item.Id);
					foreach (IGrouping<string, Guid> parentGroup in parentLookup)
					{
						List<Entity> parentRecords = await _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, parentGroup.Key, "statuscode"), null, null, null, parentGroup);
						foreach (Entity parentRecord in parentRecords)
						{
							EntityReference reference = parentRecord.ToEntityReference();
							int parentStatus = parentRecord.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0;
							if (!_parentStatusLookup.ContainsKey(reference))
							{
								_parentStatusLookup.Add(reference, parentStatus);
							}
						}
					}
				}
				Tracing.Trace("_parentStatusLookup", 1, TracingCategory.Values, key, _parentStatusLookup, "CreateEntity");
				break;
			}
			case "activitymimeattachment":
			{
				// Each email that an attachment points to gets its current status. It comes from
				// the target change information when that holds a non-null status; otherwise
				// statuscode is read from the target, and a missing one counts as 0.
				List<Guid> emailIds = recordsToCreate.Where(record => record.Contains("objectid") && record.GetAttributeValue<string>("objecttypecode") == "email").Select(record => record.GetAttributeValue<EntityReference>("objectid").Id).Distinct()
					.ToList();
				List<Guid> targetUnknown = new List<Guid>();
				ChangeInformationCollection targetEmails = _target.ChangeInformation["email"];
				foreach (Guid emailId in emailIds)
				{
					if (targetEmails.TryGetValue(emailId, out var changeInformation) && changeInformation.Status != null)
					{
						parentStatusAdjustments.Add(emailId, changeInformation.Status.Value);
					}
					else
					{
						targetUnknown.Add(emailId);
					}
				}
				List<Entity> targetEmailsRetrieved = await _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, "email", "statuscode"), null, null, null, targetUnknown);
				foreach (Entity email in targetEmailsRetrieved)
				{
					parentStatusAdjustments.Add(email.Id, email.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0);
				}
				break;
			}
			}
			// The system-required attribute names are computed once and passed to every
			// GenerateRequests call.
			string[] systemRequiredAttributeNames = Helpers.GetSystemRequiredAttributeNames(sourceMetadata, targetMetadata).ToArray();
			Tracing.Trace("targetSystemRequiredAttributes", 1, TracingCategory.Values, key, systemRequiredAttributeNames, "CreateEntity");
			// Every plug-in step registration, including the product update steps, must complete
			// before the first request is generated; the resulting steps are kept in _usedSteps.
			_usedSteps = await Task.WhenAll(plugInSteps);
			Tracing.Trace("_usedSteps", 1, TracingCategory.Values, key, _usedSteps, "CreateEntity");
			// processed holds records already emitted inside a tree transaction, so the loop skips
			// them when it reaches them later.
			HashSet<Guid> processed = new HashSet<Guid>();
			foreach (Entity record in recordsToCreate)
			{
				Tracing.Trace("record", 3, TracingCategory.Values, $"{key}_{record.Id}", record, "CreateEntity");
				if (processed.Contains(record.Id))
				{
					Tracing.Trace("record already processed -> skipping", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
					continue;
				}
				// System-required attributes are left alone; other option set attributes missing
				// from the record are set to null so the create carries the empty value.
				foreach (string attribute in optionSetAttributes)
				{
					if (!systemRequiredAttributeNames.Contains(attribute))
					{
						if (record.Contains(attribute))
						{
							record.Attributes.Remove(attribute);
						}
						else
						{
							record[attribute] = null;
						}
					}
				}
				List<OrganizationRequest> createRequests = new List<OrganizationRequest>();
				try
				{
					switch (_targetEntityName)
					{
					case "activitymimeattachment" when record.GetAttributeValue<string>("objecttypecode") == "email":
					{
						Guid? parentId = record.GetAttributeValue<EntityReference>("objectid")?.Id;
						// An attachment on an email whose known status is not 1 is preceded by an
						// update that sets the email to statecode 0 and statuscode 1, and the
						// email is posted to the ForceUpdate channel. An email with no known
						// status gets no update.
						if (parentId.HasValue && parentStatusAdjustments.TryGetValue(parentId.Value, out var parentStatus) && parentStatus != 1)
						{
							createRequests.Add(new UpdateRequest
							{
								Target = new Entity("email", parentId.Value)
								{
									["statuscode"] = new OptionSetValue(1),
									["statecode"] = new OptionSetValue(0)
								}
							});
							EntityReferenceListChannel channel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate");
							await channel.Add(new EntityReference("email", parentId.Value));
						}
						createRequests.AddRange(await GenerateRequests(record, systemRequiredAttributeNames));
						break;
					}
					case "email" when _targetEntityName == _sourceEntityName:
					case "product" when _targetEntityName == _sourceEntityName:
					case "contract" when _targetEntityName == _sourceEntityName:
					{
						// For tree entities, the record's ancestors are walked upward and each
						// parent's requests are prepended so that ancestors come first.
						// Descendants found breadth first are then appended, and all of them go
						// into one transaction. Example: with candidates R, A and C under R, and B
						// under A, reaching R yields R, then A and C, then B.
						Entity currentRecord = record;
						List<OrganizationRequest> currentRequests = await GenerateRequests(currentRecord, systemRequiredAttributeNames);
						processed.Add(currentRecord.Id);
						List<Guid> chainNodes = new List<Guid>
						{
							currentRecord.Id
						};
						Tracing.Trace("traversing tree to root", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
						while (currentRecord.Contains(parentAttributeName))
						{
							Tracing.Trace("currentRecord", 3, TracingCategory.Values, $"{key}_{record.Id}", currentRecord, "CreateEntity");
							Tracing.Trace("currentrequests", 3, TracingCategory.Values, $"{key}_{record.Id}", currentRequests, "CreateEntity");
							EntityReference parent = (EntityReference)currentRecord[parentAttributeName];
							Tracing.Trace("parent", 3, TracingCategory.Values, $"{key}_{record.Id}", parent, "CreateEntity");
							// The upward walk stops at a parent that was already emitted, that
							// exists in the target by id or by mapped id, or that is no candidate,
							// so the transaction starts at the highest ancestor still to be
							// created.
							if (processed.Contains(parent.Id) || targetGuids.Contains(parent.Id) || targetGuids.Contains((await RecordMappingCollection.Mapping.Map(parent, true))?.Id ?? Guid.Empty))
							{
								break;
							}
							if (!createRecordsById.ContainsKey(parent.Id))
							{
								break;
							}
							currentRecord = createRecordsById[parent.Id];
							List<OrganizationRequest> requests = await GenerateRequests(currentRecord, systemRequiredAttributeNames);
							currentRequests = requests.Concat(currentRequests).ToList();
							processed.Add(currentRecord.Id);
							chainNodes.Add(currentRecord.Id);
						}
						OrganizationRequestCollection transactionRequests = new OrganizationRequestCollection();
						transactionRequests.AddRange(currentRequests);
						Tracing.Trace("searching side branches", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
						// The search starts from every node of the upward chain, so siblings of
						// the record under a newly created ancestor join the same transaction.
						Queue<Guid> suchQueue = new Queue<Guid>(chainNodes);
						while (suchQueue.Any())
						{
							Tracing.Trace("transactionRequests", 3, TracingCategory.Values, $"{key}_{record.Id}", transactionRequests, "CreateEntity");
							Tracing.Trace("suchQueue", 3, TracingCategory.Values, $"{key}_{record.Id}", suchQueue, "CreateEntity");
							Guid nodeId = suchQueue.Dequeue();
							Tracing.Trace("nodeId", 3, TracingCategory.Values, $"{key}_{record.Id}", nodeId, "CreateEntity");
							// A node that no record names as parent has no children and is
							// skipped.
							if (parents?.Contains(nodeId) == false)
							{
								Tracing.Trace("leaf node -> skipping", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
								continue;
							}
							Tracing.Trace("processing child nodes - start", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
							foreach (Entity childNode in createRecordsByParentId[nodeId])
							{
								Tracing.Trace("childNode", 3, TracingCategory.Values, $"{key}_{record.Id}", childNode, "CreateEntity");
								// A child is taken only once, and only while it is still a
								// candidate that is not yet present in the target.
								if (processed.Contains(childNode.Id) || targetGuids.Contains(childNode.Id) || targetGuids.Contains((await RecordMappingCollection.Mapping.Map(childNode.ToEntityReference(), true))?.Id ?? Guid.Empty) || !createRecordsById.ContainsKey(childNode.Id))
								{
									Tracing.Trace("record already processed", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
									continue;
								}
								transactionRequests.AddRange(await GenerateRequests(childNode, systemRequiredAttributeNames));
								processed.Add(childNode.Id);
								suchQueue.Enqueue(childNode.Id);
							}
							Tracing.Trace("processing child nodes - end", 3, TracingCategory.Timing, $"{key}_{record.Id}", null, "CreateEntity");
						}
						Tracing.Trace("transactionRequests", 3, TracingCategory.Values, $"{key}_{record.Id}", transactionRequests, "CreateEntity");
						// ExecuteTransactionRequest runs the whole tree as one transaction, so a
						// single failing request undoes every record in it; ReturnResponses asks
						// for each inner response.
						createRequests.Add(new ExecuteTransactionRequest
						{
							Requests = transactionRequests,
							ReturnResponses = true
						});
						break;
					}
					default:
						createRequests = await GenerateRequests(record, systemRequiredAttributeNames);
						break;
					}
				}
				catch (LowDiskSpaceException)
				{
					throw;
				}
				catch (Exception exception)
				{
					// Any other failure while preparing requests is logged as a Create error for
					// this record and counted in _createErrorCount. The tracker is advanced and
					// the record is skipped.
					EntityProgressTracker.Alert($"Error trying to Create a Record: {exception}");
					Tracing.Trace("Error preparing the Create Record", 1, TracingCategory.Values, $"{key}_{record.Id}", exception, "CreateEntity");
					CtoError error = new CtoError(exception)
					{
						RequestName = "Create",
						ItemReference = record.ToEntityReference()
					};
					ErrorLog.AddError(error);
					_createErrorCount++;
					_createTracker.IncrementCurrent();
					continue;
				}
				Tracing.Trace("createRequests", 3, TracingCategory.Values, $"{key}_{record.Id}", createRequests, "CreateEntity");
				// The requests prepared for one record, or for one whole tree, are handed to the
				// batcher together with the create tracker.
				await _batcher.AddRangeAsync(createRequests, _createTracker);
			}
			// Finish is awaited before the trackers and statistics report the entity as finished.
			await _batcher.Finish(_createTracker);
			_createTracker.Status = ProcessStatus.Finished;
			EntityProgressTracker.Status = ProcessStatus.Finished;
			Statistics.Stats.End(_targetEntityName);
			Tracing.Trace("End", 1, TracingCategory.Timing, key, null, "CreateEntity");
		}
	}
}
