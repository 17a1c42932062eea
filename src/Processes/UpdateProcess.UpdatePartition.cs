/*
 * Migrates one partition of existing records from the source organization to the target. It
 * fetches the source rows, pairs each with its source and target ChangeInformation, maps it to a
 * target update and queues the result on the shared batcher as one ExecuteTransactionRequest.
 * Before the per-record loop, a switch on the target entity gathers lookup data from the target in
 * bulk: parent status and price lock, entitlement state, inactive customers, contract dates and
 * goals per metric. The loop therefore needs no per-record queries for those. Inside the loop,
 * entity-specific rules add pre-messages that reopen, unlock or reactivate related records and
 * post-messages that restore or attach them, and several rules also add the related record to the
 * ForceUpdate channel. Per-record failures are written to ErrorLog and the record is skipped,
 * while LowDiskSpaceException and BatchFaultedException propagate to the caller.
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace CrmToOnline.Processes
{
    public partial class UpdateProcess : CtoProcess
    {
        /// <summary>
        /// Each tuple in referencePartition holds the source ChangeInformation (Item1) and the
        /// target ChangeInformation (Item2) of one record. Item1.Id is the key used to match
        /// fetched source rows. The target info can be null, and every later use of it goes through
        /// a null check or the ?. operator.
        /// </summary>
        protected async Task UpdatePartition(QueryExpression sourceQuery, List<(ChangeInformation, ChangeInformation)> referencePartition)
        {
            // Random.Next(1000, 9999) yields 1000 to 9998, so an id looks like
            // "account-account_4821". Per-record traces append "_" and the record id to this
            // value, so all trace lines of one partition, and of one record within it, can be
            // filtered together.
            var correlationId = $"{_sourceEntityName}-{_targetEntityName}_{_random.Next(1000,9999)}";

            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

            // Source metadata supplies the primary id attribute that the mapper strips or uses. It
            // also goes to GetUpdateRequest. Target metadata is read only by the string and memo
            // truncation step near the end of the loop.
            EntityMetadata sourceEntityMetadata =
                await _source.MetadataCache.GetEntityMetadata(_sourceEntityName);
            EntityMetadata targetEntityMetadata =
                await _target.MetadataCache.GetEntityMetadata(_targetEntityName);

            Tracing.Trace("sourceQuery", 1, TracingCategory.Values, correlationId, sourceQuery);

            //get source records
            List<Entity> sourceRecords = await _source.RetrieveRecords(
                sourceQuery,
                null,
                HandleRetryExecution,
                lastUpdate: null,
                referencePartition.Select(cr =>
                    cr.Item1.Id) //file guids as fallback for modifiedon query, if source has no modifiedon attribute
            );

            // The partition ids are passed to RetrieveRecords as a fallback filter, as the inline
            // comment says. The result can therefore hold fewer rows than referencePartition when
            // some records no longer exist in the source.
            Tracing.Trace("sourceRecords", 1, TracingCategory.Values, correlationId, sourceRecords);

            // The progress tracker advances by the number of rows actually returned, not by the
            // partition size, so missing source records never count as fetched.
            _getSourceTracker.IncrementCurrent(sourceRecords.Count);

            // Inner join on the record id. A source row with no matching partition entry is
            // dropped. A partition entry whose record was not returned is dropped as well. If an
            // id appears twice in referencePartition, the record is processed twice. Each tuple is
            // (source record, source info, target info) and drives both the preprocessing switch
            // and the update loop.
            var collectionCombination = sourceRecords.Join(referencePartition, sourceRecord => sourceRecord.Id,
                    reference => reference.Item1.Id, (sourceRecord, reference) => (sourceRecord, reference.Item1, reference.Item2))
                .ToList();

            Tracing.Trace("collectionCombination", 1, TracingCategory.Values, correlationId, collectionCombination);

            //preprocessed data
            var parentIndex = new Dictionary<EntityReference, (int, bool)>();
            // Stays null unless the target entity is incident. Only the incident branch of the
            // update loop reads it, and that branch runs only for the same target entity that
            // assigned it.
            Dictionary<Guid, EntityReference> contactAccounts = null;
            List<EntityReference> inactiveCustomers = new List<EntityReference>();
            List<Entity> activeContracts = new List<Entity>();
            // Keyed by target entitlement reference. The loop reads Item1 as the current state
            // passed to SetStateRecord and Item2 as the remaining terms. It is filled only for
            // incident and entitlementchannel targets.
            Dictionary<EntityReference, (int, decimal)> parentEntitlementInfo = new Dictionary<EntityReference, (int, decimal)>();
            // Both dictionaries are keyed by target contract id and filled together in the
            // contractdetail preprocessing. A contract skipped there is absent from both, and the
            // loop then falls back to source dates and applies no state fix.
            var contractDates = new Dictionary<Guid, (DateTime, DateTime)>();
            var contractStatuses = new Dictionary<Guid, int>();
            // Starts as an empty lookup, so the rollupfield branch's Contains check simply fails
            // when no metrics or goals were found, without any null handling.
            ILookup<EntityReference, EntityReference> goalParentLookup = Config.EmptyLookup<EntityReference, EntityReference>.Instance;
            // Fallback value written to an entitlement's remainingterms when it has dropped below
            // 1. For incident targets it is replaced by the attribute's MaxValue when the target
            // metadata defines one.
            decimal maxRemainingTerms = 100000000000;

            // Target entities not listed here get no preprocessing and keep the empty defaults
            // above. Every branch queries the target in bulk for the whole partition rather than
            // per record.
            switch (_targetEntityName)
            {
                case "entitlementchannel":
                    // Collects (state, remaining terms) for the entitlements referenced by the
                    // partition's entitlementid values. The entitlementchannel loop branch uses
                    // this to decide whether a parent entitlement must change state first.
                    parentEntitlementInfo = await GetTargetEntitlementInfo(sourceRecords, "entitlementid", correlationId);
                    break;

                case "incident":
                    //check if entitlement must be deleted

                    EntityMetadata entitlementEntityMetadata = await _target.MetadataCache.GetEntityMetadata("entitlement");

                    // The cast yields null when the attribute is missing or is not a decimal
                    // attribute. In both cases the null-conditional check below keeps the default
                    // maximum.
                    var remainingTermsMetaData = entitlementEntityMetadata.Attributes.FirstOrDefault(attribute => attribute.LogicalName == "remainingterms") as DecimalAttributeMetadata;

                    if (remainingTermsMetaData?.MaxValue != null)
                    {
                        maxRemainingTerms = remainingTermsMetaData.MaxValue.Value;
                    }

                    Tracing.Trace("Checking contact and accounts", 1, TracingCategory.Controllflow, correlationId);

                    // ReverseMapAttribute returns the source attribute name that maps onto the
                    // target's primarycontactid. The source rows are read under that name because
                    // they are still unmapped at this point.
                    string primarycontactidAttributeName = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "primarycontactid");

                    var contactReferences = new List<Guid>();

                    foreach (Entity record in sourceRecords.Where(record => record.Contains(primarycontactidAttributeName) && record.GetAttributeValue<EntityReference>(primarycontactidAttributeName) != null))
                    {
                        // The second argument requests a mapped target reference. A null result
                        // means the contact has no counterpart in the target, so it is left out of
                        // the account query.
                        var targetReference = await Config.Configuration.MapEntityReference(record.GetAttributeValue<EntityReference>(primarycontactidAttributeName), true);

                        if (targetReference == null)
                        {
                            continue;
                        }

                        contactReferences.Add(targetReference.Id);
                    }

                    // One query fetches the parent customer of every distinct target contact found
                    // above. When no contacts were collected, the list is empty and
                    // contactAccounts ends up as an empty dictionary rather than null.
                    var contactAccountRecords = await _target.RetrieveRecords(
                        QueryType.ContactAccount,
                        null,
                        null,
                        null,
                        null,
                        contactReferences.Distinct()
                        );

                    // Maps target contact id to its current parentcustomerid in the target. The
                    // value is null for a contact without a parent, and the loop's comparison
                    // tolerates that with ?.
                    contactAccounts = contactAccountRecords.ToDictionary(
                        item => item.Id,
                        item => item.GetAttributeValue<EntityReference>("parentcustomerid"));

                    Tracing.Trace("contactAccounts", 1, TracingCategory.Values, correlationId, contactAccounts);

                    // Incidents also need entitlement info, because the loop may have to
                    // reactivate a referenced entitlement or top up its remaining terms before the
                    // incident update.
                    parentEntitlementInfo = await GetTargetEntitlementInfo(sourceRecords, "entitlementid", correlationId);

                    break;

                case "campaign":
                    // Campaign preprocessing applies only when campaigns are built from
                    // bulkoperation source records. A plain campaign migration skips it.
                    if (_sourceEntityName == "bulkoperation")
                    {
                        // Collects the ids of regardingobjectid references whose logical name is
                        // "list". The ?. operator drops rows with no regarding value instead of
                        // throwing.
                        List<Guid> hydrationGoalIds = sourceRecords.Select(
                            record => record.GetAttributeValue<EntityReference>("regardingobjectid")).Where(
                            reference => reference?.LogicalName == "list").Select(reference => reference.Id).ToList();

                        // The records returned by the QueryType.Goal query for these ids are kept
                        // in activeContracts. The campaign branch of the loop checks a list's id
                        // against them to decide whether to send a pre-update for that list.
                        activeContracts = await _source.RetrieveRecords(QueryType.Goal, null, null, null, null,
                            hydrationGoalIds);
                    }

                    break;

                case "contract":
                    // Contract preprocessing finds which target customers of the partition are
                    // inactive, so the loop can reactivate them before the contract update. Both
                    // the customer and the billing customer are checked.
                    var customerAttributeName =
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName,
                            "customerid");

                    Tracing.Trace("customerAttributeName", 1, TracingCategory.Values, correlationId, customerAttributeName);

                    var billToCustomerAttributeName =
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName,
                            "billingcustomerid");

                    Tracing.Trace("billToCustomerAttributeName", 1, TracingCategory.Values,
                        correlationId, billToCustomerAttributeName);

                    var customerReferences = new List<EntityReference>();

                    foreach (Entity record in sourceRecords.Where(record =>
                        record.Contains(customerAttributeName) &&
                        record.GetAttributeValue<EntityReference>(customerAttributeName) != null))
                    {
                        // References that cannot be mapped to the target are skipped. Only
                        // customers that exist in the target can be queried for their statecode.
                        var customerReference = await Config.Configuration.MapEntityReference(
                            record.GetAttributeValue<EntityReference>(customerAttributeName), true);

                        if (customerReference == null)
                        {
                            continue;
                        }

                        customerReferences.Add(customerReference);
                    }

                    Tracing.Trace("customerReferences", 1, TracingCategory.Values, correlationId, customerReferences);

                    var billToCustomerReferences = new List<EntityReference>();

                    foreach (Entity record in sourceRecords.Where(record =>
                        record.Contains(billToCustomerAttributeName) &&
                        record.GetAttributeValue<EntityReference>(billToCustomerAttributeName) != null))
                    {
                        // Same mapping as for the customer. The billing customer list is merged
                        // with the customer list below, so an account used in both roles is
                        // queried only once.
                        var billToCustomerReference = await Config.Configuration.MapEntityReference(
                            record.GetAttributeValue<EntityReference>(billToCustomerAttributeName), true);

                        if (billToCustomerReference == null)
                        {
                            continue;
                        }

                        billToCustomerReferences.Add(billToCustomerReference);
                    }

                    // Groups the distinct target references by entity type so each type is queried
                    // once. For example, references account A, contact C and account A again give
                    // the groups account {A} and contact {C}. Distinct relies on EntityReference
                    // equality.
                    ILookup<string, Guid> customerLookup = customerReferences
                        .Concat(billToCustomerReferences)
                        .Distinct()
                        .ToLookup(reference => reference.LogicalName, reference => reference.Id);

                    Tracing.Trace("customerLookup", 1, TracingCategory.Values, correlationId, customerLookup);

                    foreach (var customerGroup in customerLookup)
                    {
                        Tracing.Trace("customerGroup", 1, TracingCategory.Values, correlationId, customerGroup);

                        // For each group, a query returns that entity type with its statecode. The
                        // group's ids are passed as the id filter to RetrieveRecords.
                        QueryExpression customerTargetQuery =
                            await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes,
                                new[] { customerGroup.Key, "statecode" });

                        List<Entity> customerTargetRecords = await _target.RetrieveRecords(customerTargetQuery, null, null, null,
                            customerGroup);

                        // A record counts as inactive when its statecode is present and not 0. A
                        // record returned without statecode is treated as active and is never
                        // reactivated.
                        inactiveCustomers.AddRange(customerTargetRecords.Where(
                                record => record.Contains("statecode") && record.GetAttributeValue<OptionSetValue>("statecode").Value != 0)
                            .Select(record => record.ToEntityReference()));
                    }

                    Tracing.Trace("inactiveCustomers", 1, TracingCategory.Values, correlationId, inactiveCustomers);

                    break;

                case "contractdetail":
                    // Contractdetail preprocessing fetches each parent contract's dates and status
                    // from the target. The loop uses them to copy the contract's activeon and
                    // expireson onto the line and to reopen a contract that is not at status 1.
                    var contractAttribute =
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName,
                            "contractid");

                    Tracing.Trace("contractAttribute", 1, TracingCategory.Values, correlationId, contractAttribute);

                    var contractReferences = new List<EntityReference>();

                    foreach (Entity record in sourceRecords.Where(record =>
                        record.Contains(contractAttribute) &&
                        record.GetAttributeValue<EntityReference>(contractAttribute) != null))
                    {
                        var contractReference = await Config.Configuration.MapEntityReference(
                            record.GetAttributeValue<EntityReference>(contractAttribute), true);

                        if (contractReference == null)
                        {
                            continue;
                        }

                        contractReferences.Add(contractReference);
                    }

                    // Removes duplicate parents, since many lines usually share one contract, so
                    // each contract id appears once in the query filter.
                    contractReferences = contractReferences.Distinct().ToList();
                    Tracing.Trace("contractReferences", 1, TracingCategory.Values, correlationId, contractReferences);

                    QueryExpression contractQuery =
                        await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes,
                            new[] { "contract", "activeon", "expireson", "statuscode" });

                    List<Entity> contractRecords = await _target.RetrieveRecords(
                        contractQuery,
                        null,
                        null,
                        null,
                        contractReferences.Select(item => item.Id));

                    foreach (Entity contract in contractRecords)
                    {
                        Tracing.Trace("contract", 5, TracingCategory.Values, correlationId, contract);

                        // Contracts lacking either date are left out of both dictionaries. The
                        // loop then uses the source line's own dates and treats the contract as
                        // not found for the state fix.
                        if (!contract.Contains("activeon") || !contract.Contains("expireson"))
                        {
                            Tracing.Trace("Contract missing start or end", 3, TracingCategory.Values, correlationId, contract);
                            continue;
                        }

                        // Guards against a contract returned twice, which would otherwise make
                        // Dictionary.Add throw and abort the whole partition's preprocessing.
                        if (contractDates.ContainsKey(contract.Id))
                        {
                            Tracing.Trace("Duplicate contract", 3, TracingCategory.Values, correlationId, contract);
                            continue;
                        }

                        contractDates.Add(contract.Id,
                            (contract.GetAttributeValue<DateTime>("activeon"), contract.GetAttributeValue<DateTime>("expireson")));

                        // A missing statuscode defaults to 1. The contractdetail branch of the
                        // loop needs no reopen for status 1, so such a contract never gets a
                        // SetState.
                        contractStatuses.Add(contract.Id,
                            contract.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 1);
                    }

                    Tracing.Trace("contractDates", 1, TracingCategory.Values, correlationId, contractDates);

                    break;

                // Product line entities share the same preprocessing. For each line, the loop
                // needs its parent's status and price-lock flag to decide whether the parent must
                // be reopened or unlocked.
                case "invoicedetail":
                case "opportunityproduct":
                case "quotedetail":
                case "salesorderdetail":

                    //check for ispricelocked and statecode
                    string[] parentLookupAttributes =
                        {
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "quoteid"),
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "salesorderid"),
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "invoiceid"),
                        Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, "opportunityid"),
                    };

                    // Gathers at most one target parent per record. The source attribute names
                    // come from reverse-mapping the four parent lookups, and a name with no
                    // mapping is simply never found on the record.
                    var targetParentReferences = new List<EntityReference>();

                    foreach (var combination in collectionCombination)
                    {
                        // Item1 of the combination tuple is the unmapped source record, so the
                        // reverse-mapped attribute names apply to it.
                        var record = combination.Item1;

                        //Get any possible parents
                        foreach (var attribute in parentLookupAttributes)
                        {
                            // Attributes are tried in the order quote, sales order, invoice,
                            // opportunity. Absent or null lookups and unmappable references move
                            // on to the next candidate.
                            if (!record.Contains(attribute))
                            {
                                continue;
                            }
                            var parentReference = record.GetAttributeValue<EntityReference>(attribute);

                            if (parentReference == null)
                            {
                                continue;
                            }

                            var targetParentReference = await Config.Configuration.MapEntityReference(parentReference, true);

                            if (targetParentReference == null)
                            {
                                continue;
                            }

                            targetParentReferences.Add(targetParentReference);
                            // Stops at the first parent that maps to the target, so a record
                            // carrying several parent lookups is indexed only under the first one
                            // in the list order.
                            break;
                        }
                    }

                    targetParentReferences = targetParentReferences.Distinct().ToList();
                    Tracing.Trace("targetParentReferences", 1, TracingCategory.Values, correlationId, targetParentReferences);

                    if (targetParentReferences.Any())
                    {
                        // Groups parent ids by entity name so that each parent entity type is
                        // fetched with one query, for example one for salesorder and one for
                        // invoice.
                        var targetParentsLookup = targetParentReferences.ToLookup(item => item.LogicalName, item => item.Id);

                        foreach (var targetParentLookup in targetParentsLookup)
                        {
                            var parentEntityName = targetParentLookup.Key;
                            Tracing.Trace("parentEntityName", 1, TracingCategory.Values, correlationId, parentEntityName);

                            var parentAttributes = new List<string>
                            {
                                parentEntityName,
                                "statuscode"
                            };

                            // ispricelocked is requested only when the target is invoicedetail or
                            // salesorderdetail. For quote and opportunity lines it is never
                            // fetched, and GetAttributeValue<bool> then returns false, so those
                            // parents are never treated as price locked.
                            if (_targetEntityName != "quotedetail" && _targetEntityName != "opportunityproduct")
                            {
                                parentAttributes.Add("ispricelocked");
                            }

                            QueryExpression targetParentQuery =
                                await QueryGenerator.Generator.GetQuery(
                                    QueryType.AllWithAttributes,
                                    parentAttributes.ToArray());

                            Tracing.Trace("targetParentQuery", 2, TracingCategory.Values, correlationId,
                                targetParentQuery);

                            List<Entity> targetParentRecords = await _target.RetrieveRecords(
                                targetParentQuery,
                                null,
                                null,
                                null,
                                targetParentLookup);

                            foreach (Entity targetParentRecord in targetParentRecords)
                            {
                                EntityReference targetParentReference = targetParentRecord.ToEntityReference();
                                Tracing.Trace("targetParentReference", 5, TracingCategory.Values, correlationId,
                                    targetParentReference);

                                // Stays null when the parent has no statuscode. The index then
                                // stores 1, which the loop treats as needing no reopen.
                                int? targetParentStatus =
                                    targetParentRecord
                                        .GetAttributeValue<OptionSetValue>("statuscode")
                                        ?.Value;

                                Tracing.Trace("status", 5, TracingCategory.Values, correlationId, targetParentStatus);

                                // GetAttributeValue<bool> returns false when the attribute is
                                // absent, so parents queried without ispricelocked are stored as
                                // unlocked.
                                bool targetParentIsPriceLocked =
                                    targetParentRecord
                                        .GetAttributeValue<bool>("ispricelocked");

                                Tracing.Trace("isPriceLocked", 5, TracingCategory.Values, correlationId,
                                    targetParentIsPriceLocked);

                                // The first record returned for a parent wins. A repeated
                                // reference is ignored instead of making Dictionary.Add throw.
                                if (!parentIndex.ContainsKey(targetParentReference))
                                {
                                    parentIndex.Add(targetParentReference,
                                        (targetParentStatus ?? 1, targetParentIsPriceLocked));
                                }
                            }
                        }
                    }
                    Tracing.Trace("parentIndex", 1, TracingCategory.Values, correlationId, parentIndex);

                    break;

                // Rollupfield preprocessing builds a map from each target metric to the goals
                // linked to it. The loop can then reactivate those goals before the rollup field
                // is updated.
                case "rollupfield":

                    var targetMetricReferences = new List<EntityReference>();

                    foreach (var tuple in collectionCombination)
                    {
                        var record = tuple.Item1;

                        // Reads metricid directly on the source record, with no reverse mapping,
                        // so this relies on the source and target using the same attribute name.
                        if (!record.Contains("metricid"))
                        {
                            continue;
                        }
                        var metricReference = record.GetAttributeValue<EntityReference>("metricid");

                        if (metricReference == null)
                        {
                            continue;
                        }

                        // Metrics without a target counterpart are skipped. Goals can only be
                        // looked up for metrics that already exist in the target.
                        var targetMetricReference = await Config.Configuration.MapEntityReference(metricReference, true);

                        if (targetMetricReference == null)
                        {
                            continue;
                        }

                        targetMetricReferences.Add(targetMetricReference);
                    }

                    targetMetricReferences = targetMetricReferences.Distinct().ToList();
                    Tracing.Trace("targetMetricReferences", 1, TracingCategory.Values, correlationId, targetMetricReferences);

                    var parentGoalAssociationReferences = new List<(EntityReference, EntityReference)>();

                    if (targetMetricReferences.Any())
                    {
                        // Each returned row is a metric joined to one goal, with the goal id
                        // exposed as the aliased value "Goal.goalid". The query runs only when at
                        // least one metric was mapped.
                        QueryExpression targetGoalInfoQuery = await QueryGenerator.Generator.GetQuery(QueryType.MetricWithInactiveGoals);

                        Tracing.Trace("targetMetricsQuery", 2, TracingCategory.Values, correlationId, targetGoalInfoQuery);

                        List<Entity> targetGoalInfoRecords = await _target.RetrieveRecords(
                            targetGoalInfoQuery,
                            null,
                            null,
                            null,
                            targetMetricReferences.Select(reference => reference.Id)
                        );

                        foreach (Entity targetGoalInfoRecord in targetGoalInfoRecords)
                        {
                            // Skips rows with no joined goal. Without this check, reading the
                            // aliased value below would hit a missing attribute.
                            if (!targetGoalInfoRecord.Contains("Goal.goalid"))
                            {
                                continue;
                            }
                            // The row itself is the metric, so its reference becomes the lookup
                            // key. A metric joined to three goals yields three rows and therefore
                            // three pairs under the same key.
                            var targetMetricReference = targetGoalInfoRecord.ToEntityReference();
                            Tracing.Trace("targetMetricReference", 5, TracingCategory.Values, correlationId, targetMetricReference);

                            var targetGoalReference =
                                new EntityReference(
                                    "goal",
                                    (Guid)targetGoalInfoRecord.GetAttributeValue<AliasedValue>("Goal.goalid")
                                        .Value);
                            Tracing.Trace("targetGoalReference", 5, TracingCategory.Values, correlationId, targetGoalReference);

                            parentGoalAssociationReferences.Add((targetMetricReference, targetGoalReference));
                        }

                        // Replaces the empty default. Indexing the lookup by a metric reference
                        // returns every goal collected for that metric.
                        goalParentLookup =
                            parentGoalAssociationReferences.ToLookup(
                                item => item.Item1,
                                item => item.Item2);
                    }

                    Tracing.Trace("parentIndex", 1, TracingCategory.Values, correlationId, parentIndex);

                    break;
            }

            Tracing.Trace("Updating Records - Start", 1, TracingCategory.Controllflow, correlationId);
            //loop through all records to update
            foreach ((Entity sourceRecord, ChangeInformation sourceChangeInfo, ChangeInformation targetChangeInfo) in collectionCombination)
            {
                Tracing.Trace("sourceRecord", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", sourceRecord);
                Tracing.Trace("sourceInfo", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", sourceChangeInfo);

                // Maps attributes and references of the source record to a target entity, using
                // the source primary id attribute name. A null result means the record cannot be
                // mapped: it is counted as processed and skipped without an error.
                Entity updateRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord,
                    _targetEntityName, sourceEntityMetadata.PrimaryIdAttribute);

                Tracing.Trace("updateRecord", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateRecord);

                if (updateRecord == null)
                {
                    _updateTracker.IncrementCurrent();
                    continue;
                }

                // Fresh per record. preMessages run before the update and postMessages after it
                // inside one transaction. requiredAttributes is a copy of
                // systemRequiredAttributes, so the connection branch can drop entries without
                // affecting later records.
                var preMessages = new List<OrganizationRequest>();
                var postMessages = new List<OrganizationRequest>();
                var requiredAttributes = systemRequiredAttributes.ToList();

                try
                {
                    // Converters change updateRecord in place, using the source record as input.
                    // They run before the id is resolved and before any attribute is filtered out.
                    if (ConverterManager.HasConversions(sourceRecord, updateRecord.LogicalName))
                    {
                        await ConverterManager.ConvertAttributes(sourceRecord, updateRecord, ConverterManager.GetContext(_source, _target), Tracing);
                    }

                    // Copies the target primary id attribute into Entity.Id so ToEntityReference,
                    // SetStateRecord and the campaign requests all address the target record. When
                    // the attribute is absent, the id set by the mapper is kept.
                    string targetIdAttribute = EntityInformationCollection.Target[updateRecord.LogicalName]
                        .PrimaryIdAttributeName;

                    if (updateRecord.Contains(targetIdAttribute))
                    {
                        updateRecord.Id = updateRecord.GetAttributeValue<Guid>(targetIdAttribute);
                    }

                    EntityInformation updateRecordInformation = EntityInformationCollection.Target[_targetEntityName];

                    // Drops attributes the target cannot update. ToList materializes the matches
                    // before Remove is called, so the attribute collection is not modified while
                    // it is being enumerated. The ?. operator skips the step when no
                    // EntityInformation exists.
                    updateRecordInformation?.NotUpdateableAttributes.Where(
                            attribute =>
                                updateRecord.Contains(attribute))
                        .ToList().ForEach(
                            attribute =>
                                updateRecord.Attributes.Remove(attribute)
                        );

                    Tracing.Trace("updateRecord - Post Remove NotUpdateableAttributes", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateRecord);

                    // Entity-specific adjustments. A continue inside this switch skips the whole
                    // record and moves the outer foreach to the next one, while a break only ends
                    // the switch and the record proceeds to the update.
                    switch (_targetEntityName)
                    {
                        case "role":
                            // Roles with a parent role are counted as processed and skipped. Only
                            // root roles are updated.
                            if (updateRecord.Contains("parentroleid"))
                            {
                                //child role -> ignore
                                Tracing.Trace("Role is inherited, skipping", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                _updateTracker.IncrementCurrent();
                                continue;
                            }

                            if (updateRecord.Contains("roletemplateid"))
                            {
                                Guid roleTemplateId = ((EntityReference)updateRecord["roletemplateid"]).Id;

                                // Roles built on the administrator or support user template are
                                // never updated. They are counted as processed and skipped.
                                if (roleTemplateId == EntityInformationCollection.AdminRoleTemplateGuid ||
                                    roleTemplateId == EntityInformationCollection.SupportUserRoleTemplateGuid)
                                {
                                    Tracing.Trace("Role is Support User or Admin, skipping", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                    _updateTracker.IncrementCurrent();
                                    continue;
                                }
                            }

                            break;

                        case "team":
                            // The default team keeps its target name. Only name is removed, and
                            // the other attributes are still updated.
                            if (updateRecord.GetAttributeValue<bool>("isdefault"))
                            {
                                Tracing.Trace($"Record with id {sourceRecord.Id} is default team in target, removing name", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                updateRecord.Attributes.Remove("name");
                            }

                            break;

                        case "transactioncurrency":
                            // The && short-circuits, so the IsBaseCurrency round trip to the
                            // target happens only when an exchange rate is being written.
                            if (updateRecord.Contains("exchangerate") &&
                                await _target.IsBaseCurrency(updateRecord.ToEntityReference(), HandleRetryExecution))
                            {
                                Tracing.Trace($"Record with id  {sourceRecord.Id} is basecurrency in target, removing exchange rate", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                updateRecord.Attributes.Remove("exchangerate");
                            }

                            break;

                        case "businessunit":
                            // A business unit with no parent, or an explicitly null parent, is
                            // treated as the root one, and its isdisabled value is not sent.
                            if (!updateRecord.Contains("parentbusinessunitid") || updateRecord["parentbusinessunitid"] == null)
                            {
                                Tracing.Trace($"Record with id  {sourceRecord.Id} is root businessunit in target, removing isdisabled", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                updateRecord.Attributes.Remove("isdisabled");
                            }

                            break;

                        case "duplicaterulecondition":
                            // A missing operatorcode reads as 0. Only operator codes 1 and 2 keep
                            // operatorparam, so for example code 0 or 5 loses it.
                            int operatorCode = updateRecord.GetAttributeValue<OptionSetValue>("operatorcode")?.Value ?? 0;

                            if (operatorCode != 1 && operatorCode != 2)
                            {
                                Tracing.Trace($"Record with id  {sourceRecord.Id} invalid operatorcode, removing operatorparam", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                updateRecord.Attributes.Remove("operatorparam");
                            }

                            break;

                        case "connection":
                            // Each side of a connection needs either the record id or the role.
                            // Having one relaxes the requirement for the other. For example,
                            // record1id plus record2roleid removes record1roleid and record2id
                            // from the required list, leaving the others in force.
                            if (updateRecord.Contains("record1id"))
                            {
                                requiredAttributes.Remove("record1roleid");
                            }

                            if (updateRecord.Contains("record1roleid"))
                            {
                                requiredAttributes.Remove("record1id");
                            }

                            if (updateRecord.Contains("record2id"))
                            {
                                requiredAttributes.Remove("record2roleid");
                            }

                            if (updateRecord.Contains("record2roleid"))
                            {
                                requiredAttributes.Remove("record2id");
                            }

                            break;

                        case "invoicedetail":
                        case "quotedetail":
                        case "salesorderdetail":
                        case "opportunityproduct":

                            // The XOR is true when exactly one of productid and uomid is present.
                            // Such a record is logged as an error and pushed onto the
                            // RecordNotUpdated channel. It is then counted as processed and
                            // skipped, so nothing is sent for it in this pass.
                            if (updateRecord.Contains("productid") ^ updateRecord.Contains("uomid"))
                            {
                                var errorResponse = new ResponseTupel("Can not update productid without uomid and vice versa.")
                                {
                                    ItemReference = updateRecord.ToEntityReference(),
                                    RequestName = "Update"
                                };

                                EntityProgressTracker.Alert(await errorResponse.ToString(true));

                                Tracing.Trace(await errorResponse.ToString(true), 1, TracingCategory.Error, $"{correlationId}_{sourceRecord.Id}");

                                ErrorLog.AddError(errorResponse);

                                // Marks the run as having update errors; the record itself is
                                // skipped a few lines below.
                                _errorOnUpdate = true;

                                // set record to be updated again in passes after the current one
                                await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotUpdated")).Add(updateRecord.ToEntityReference());

                                _updateTracker.IncrementCurrent();

                                continue;
                            }

                            Tracing.Trace("Checking ispricelocked on parent record", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                            string[] parentIdFields = {
                                "quoteid",
                                "salesorderid",
                                "invoiceid",
                                "opportunityid"
                            };

                            // Takes the first parent lookup present on the mapped record, in
                            // attribute collection order, not in the order of parentIdFields. The
                            // cast requires the value to be an EntityReference, and the result is
                            // null when none is present.
                            EntityReference parentReference = updateRecord.Attributes
                                .Where(item => parentIdFields.Contains(item.Key))
                                .Select(item => (EntityReference)item.Value)
                                .FirstOrDefault();

                            Tracing.Trace("parentReference", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", parentReference);

                            // The parent index holds only parents that exist in the target. A
                            // parent that is not there has no status or lock to undo.
                            if (parentReference == null || !parentIndex.ContainsKey(parentReference))
                            {
                                //Parent not found on target -> must be created -> update possible
                                Tracing.Trace("Parent not found. Newly created record -> no need to unlock pricing or setstate.", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                                break;
                            }

                            (int parentStatus, bool isParentPriceLocked) = parentIndex[parentReference];

                            Tracing.Trace("parentStatus", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", parentStatus);
                            Tracing.Trace("isParentPriceLocked", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", isParentPriceLocked);

                            //not price locked and not closed
                            if (!isParentPriceLocked && parentStatus == 1)
                            {
                                // A parent with status 1 that is not price locked needs neither a
                                // reopen nor an unlock.
                                break;
                            }

                            //Order is not Active and not Stagnant -> SetState needed after plugin run

                            if (parentStatus != 1)
                            {
                                // The ResetState channel is shared across partitions. Only the
                                // first line of a given parent adds the reopen request and
                                // registers the parent there and in ForceUpdate. Later lines of
                                // the same parent skip the reopen.
                                var resetStateChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ResetState");

                                if (!await resetStateChannel.Contains(parentReference))
                                {
                                    //Pre: Order Reopen
                                    preMessages.Add(new SetStateRequest
                                    {
                                        EntityMoniker = parentReference,
                                        Status = new OptionSetValue(1),
                                        State = new OptionSetValue(0)
                                    });

                                    await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                            "ForceUpdate"))
                                        .Add(parentReference);

                                    await resetStateChannel.Add(parentReference);
                                }
                            }

                            if (isParentPriceLocked)
                            {
                                // Follows the same once-per-parent pattern through the
                                // PricingUnlocked channel. When the parent is already registered,
                                // the break leaves the whole case, so the final trace of
                                // preMessages is skipped.
                                var pricingUnlockedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("PricingUnlocked");

                                if (await pricingUnlockedChannel.Contains(parentReference))
                                {
                                    Tracing.Trace("parent pricing has already been unlocked", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                    break;
                                }

                                //Pre: Unlock Pricing
                                string parentReferenceLogicalName = parentReference.LogicalName;

                                // Only salesorder and invoice parents get an unlock request. Any
                                // other logical name adds no request but is still registered in
                                // ForceUpdate and PricingUnlocked below.
                                switch (parentReferenceLogicalName)
                                {
                                    case "salesorder":
                                        preMessages.Add(new UnlockSalesOrderPricingRequest
                                        {
                                            SalesOrderId = parentReference.Id
                                        });

                                        break;

                                    case "invoice":
                                        preMessages.Add(new UnlockInvoicePricingRequest
                                        {
                                            InvoiceId = parentReference.Id
                                        });
                                        break;
                                }


                                await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(parentReference);

                                await pricingUnlockedChannel.Add(parentReference);
                            }

                            Tracing.Trace("preMessages - Post unlock Pricing", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", preMessages);

                            break;

                        case "incident":
                            //if the entitlement is due to be delete -> update must be done -> entitlement is unlocked for that time

                            EntityReference incidentEntitlementReference =
                                updateRecord.GetAttributeValue<EntityReference>("entitlementid");

                            bool entitlementIsDue;
                            if (incidentEntitlementReference != null)
                            {
                                // A null entitlementid never counts as due. Otherwise the
                                // incident's entitlement must have been found among the
                                // partition's entitlements during preprocessing.
                                entitlementIsDue = parentEntitlementInfo.ContainsKey(incidentEntitlementReference);
                            }
                            else
                            {
                                entitlementIsDue = false;
                            }

                            //add change to offset remainingterms
                            if (entitlementIsDue)
                            {
                                (int entitlementState, decimal entitlementRemainingTerms) = parentEntitlementInfo[incidentEntitlementReference];

                                // When the stored state is not 1, SetStateRecord builds the
                                // requests that move the entitlement from that state to 1. They
                                // run before the incident update, and the entitlement is
                                // registered in ForceUpdate.
                                if (entitlementState != 1)
                                {
                                    preMessages.AddRange(await _target.SetStateRecord(new Entity(incidentEntitlementReference.LogicalName, incidentEntitlementReference.Id), entitlementState, 1));

                                    await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                            "ForceUpdate"))
                                        .Add(incidentEntitlementReference);
                                }

                                // Remaining terms below 1 are raised to maxRemainingTerms before
                                // the incident is updated. For example, 0 or 0.5 becomes the
                                // attribute's MaxValue, or 100000000000 when the metadata defines
                                // none.
                                if (entitlementRemainingTerms < 1)
                                {
                                    var entitlementUpdate =
                                        new Entity(incidentEntitlementReference.LogicalName,
                                            incidentEntitlementReference.Id)
                                        {
                                            ["remainingterms"] = maxRemainingTerms
                                        };

                                    // The entitlement update is passed to PreparePluginParameters,
                                    // with remainingterms named as the changed attribute, before
                                    // it is queued as a pre-message.
                                    await _target.PreparePluginParameters(entitlementUpdate,
                                        new[] { "remainingterms" });

                                    preMessages.Add(new UpdateRequest { Target = entitlementUpdate });

                                    await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                            "ForceUpdate"))
                                        .Add(incidentEntitlementReference);
                                }
                            }

                            Tracing.Trace("Checking primarycontact account", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                            EntityReference primaryContactReference =
                                updateRecord.GetAttributeValue<EntityReference>("primarycontactid");

                            Tracing.Trace("primaryContact", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", primaryContactReference);

                            EntityReference incidentCustomerReference =
                                updateRecord.GetAttributeValue<EntityReference>("customerid");

                            Tracing.Trace("incidentCustomer", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", incidentCustomerReference);

                            // The contact-account swap below needs both a primary contact and a
                            // customer on the mapped incident; with either missing the case ends
                            // here.
                            if (primaryContactReference == null || incidentCustomerReference == null)
                            {
                                Tracing.Trace("no contact or no customer", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                break;
                            }

                            // contactAccounts was filled in the incident preprocessing, so it is
                            // not null here. A contact absent from it was not returned by the
                            // target query.
                            if (!contactAccounts.ContainsKey(primaryContactReference.Id))
                            {
                                Tracing.Trace("could not find contact account", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                break;
                            }

                            EntityReference contactAccount = contactAccounts[primaryContactReference.Id];

                            Tracing.Trace("contactAccount", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", contactAccount);

                            // Uses ?. because the contact's parent may be null. In that case the
                            // comparison fails and the swap still runs, and the post-message
                            // restores the null parent.
                            if (incidentCustomerReference.LogicalName == contactAccount?.LogicalName &&
                                incidentCustomerReference.Id == contactAccount?.Id)
                            {
                                Tracing.Trace("Contact account equals customer", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                break;
                            }

                            Tracing.Trace("changing contact account to customer and back again", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                            // Temporarily moves the contact under the incident's customer and
                            // restores it afterwards, inside the same transaction. For example,
                            // contact C under account A with incident customer B gives: pre
                            // C.parent = B, incident update, post C.parent = A.
                            preMessages.Add(new UpdateRequest
                            {
                                Target = new Entity("contact", primaryContactReference.Id)
                                {
                                    ["parentcustomerid"] = incidentCustomerReference
                                }
                            });

                            Tracing.Trace("preMessages - Post primarycontact account Check", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", preMessages);

                            postMessages.Add(new UpdateRequest
                            {
                                Target = new Entity("contact", primaryContactReference.Id)
                                {
                                    ["parentcustomerid"] = contactAccount
                                }
                            });

                            Tracing.Trace("postMessages - Post primarycontact account Check", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", postMessages);

                            break;

                        case "systemuser":

                            Tracing.Trace("Filtering attributes", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                            // These three attributes form the split between stages. The
                            // administration stage sends only them, and every other stage sends
                            // everything except them.
                            string[] allowedAttributes = {"businessunitid", "parentsystemuserid", "positionid"};

                            // In the administration stage, attributes outside the allowed set are
                            // dropped. An allowed reference is also dropped when its id already
                            // equals the target value recorded in targetChangeInfo.
                            if (Stage == CtoStage.Administration)
                            {
                                // Iterates over a copy of the keys because attributes are removed
                                // inside the loop.
                                foreach (var attributeName in updateRecord.Attributes.Keys.ToList())
                                {
                                    Tracing.Trace("attributeName", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", attributeName);

                                    if (!allowedAttributes.Contains(attributeName))
                                    {
                                        updateRecord.Attributes.Remove(attributeName);
                                        Tracing.Trace("attribute removed", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                        continue;
                                    }
                                    var targetValue = targetChangeInfo?.GetExtendedAttribute<EntityReference>(attributeName);

                                    Tracing.Trace("targetValue", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", targetValue);

                                    // When no target value is known, for example because
                                    // targetChangeInfo is null, the attribute is kept and sent.
                                    if (targetValue == null)
                                    {
                                        Tracing.Trace("no target Value -> keep", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                        continue;
                                    }

                                    var updateValue = updateRecord.GetAttributeValue<EntityReference>(attributeName);

                                    Tracing.Trace("updateValue", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateValue);

                                    // Only the ids are compared, not the logical names. A null
                                    // update value never matches, so it is kept.
                                    if (updateValue?.Id == targetValue.Id)
                                    {
                                        Tracing.Trace("update value equals target value -> attribute removed", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                        updateRecord.Attributes.Remove(attributeName);
                                    }
                                }
                            }
                            else
                            {
                                // Outside the administration stage, the three allowed attributes
                                // are removed and all remaining attributes are kept.
                                foreach (var attributeName in allowedAttributes)
                                {
                                    Tracing.Trace("attributeName", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", attributeName);
                                    if (updateRecord.Contains(attributeName))
                                    {
                                        Tracing.Trace("attribute removed", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                        updateRecord.Attributes.Remove(attributeName);
                                    }
                                }
                            }

                            Tracing.Trace("updateRecord - Filtering systemuser attributes", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateRecord);

                            break;

                        // Only campaigns built from bulkoperation records are forced to state 0
                        // and status 3 and get a default name. They are then linked to the list
                        // they were run against.
                        case "campaign":

                            //check if we are in bulkoperation task group
                            if (_sourceEntityName == "bulkoperation")
                            {
                                //bulkoperation campaigns should be active

                                updateRecord["statecode"] = new OptionSetValue(0);
                                updateRecord["statuscode"] = new OptionSetValue(3);

                                if (!updateRecord.Contains("name"))
                                {
                                    updateRecord["name"] = "Quick Campaign";
                                }

                                if (sourceRecord.Contains("regardingobjectid"))
                                {
                                    EntityReference regarding =
                                        (EntityReference)sourceRecord["regardingobjectid"];

                                    if (regarding.LogicalName == "list")
                                    {
                                        //check if reference hydration goal is in list of bulk deleted goals
                                        if (activeContracts.Any(record => record.Id == regarding.Id))
                                        {
                                            // The list is in activeContracts, the records returned
                                            // by the QueryType.Goal query. It therefore gets a
                                            // pre-update to state 0 and status -1, and is
                                            // registered in ForceUpdate.
                                            preMessages.Add(new UpdateRequest
                                            {
                                                Target = new Entity(regarding.LogicalName, regarding.Id)
                                                {
                                                    ["statecode"] = new OptionSetValue(0),
                                                    ["statuscode"] = new OptionSetValue(-1)
                                                }
                                            });

                                            await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                                    "ForceUpdate"))
                                                .Add(regarding);
                                        }

                                        // Added for every list the bulk operation refers to,
                                        // whether or not the pre-update was added. It runs after
                                        // the campaign update, so the campaign addressed by
                                        // updateRecord.Id is already updated when the list is
                                        // attached.
                                        postMessages.Add(new AddItemCampaignRequest
                                        {
                                            CampaignId = updateRecord.Id,
                                            EntityId = regarding.Id,
                                            EntityName = regarding.LogicalName
                                        });
                                    }
                                }
                            }
                            break;

                        case "campaignactivity":

                            //check if we are in bulkoperation task group
                            if (_sourceEntityName == "bulkoperation")
                            {
                                // The activity's regarding reference points to a campaign whose id
                                // is the activity's own id. Its state and status are forced to 1
                                // and 2, and a default subject is set when none is mapped.
                                updateRecord["regardingobjectid"] =
                                    new EntityReference("campaign", updateRecord.Id);

                                updateRecord["statecode"] = new OptionSetValue(1);
                                updateRecord["statuscode"] = new OptionSetValue(2);

                                if (!updateRecord.Contains("subject"))
                                {
                                    updateRecord["subject"] = "Quick Campaign";
                                }
                            }

                            break;

                        case "recurringappointmentmaster":

                            // The helper edits updateRecord in place to drop the recurrence end
                            // attributes before the update is sent.
                            Helpers.AppointmentMasterRemoveEndAttributes(updateRecord);
                            break;

                        // A statuscode of 6 is rewritten to 1, and an alert and an ErrorLog entry
                        // are raised. Unlike the other error paths, the record is still updated
                        // and _errorOnUpdate is not set.
                        case "email":

                            //check status
                            if (updateRecord.GetAttributeValue<OptionSetValue>("statuscode")?.Value == 6)
                            {
                                //Email is in sending state -> should not run over
                                updateRecord["statuscode"] = new OptionSetValue(1);

                                //To prevent forgottens emails and data loss
                                string errorMessage = "E-Mail can not be send during CRM to Online Tansfer. E-Mail will be set to Draft and needs to be sent again.";

                                var response =
                                    new ResponseTupel(new OrganizationServiceFault() { Message = errorMessage }, "Update",
                                        updateRecord.ToEntityReference());

                                EntityProgressTracker.Alert(await response.ToString(true));

                                ErrorLog.AddError(response);
                            }

                            if (updateRecord.Contains("messageid"))
                            {
                                Tracing.Trace($"Email with id {sourceRecord.Id} contains messageid {sourceRecord.GetAttributeValue<string>("messageid")}, adding dupCheck",
                                    1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                                
                                // Whenever messageid is being written, messageiddupcheck gets a
                                // new random Guid, so two updates never send the same value.
                                updateRecord["messageiddupcheck"] = Guid.NewGuid();
                            }

                            break;

                        // For entitlementchannel records, an entitlement found in preprocessing
                        // whose stored state is not 0 is first moved to state 0 by a pre-message
                        // and registered in ForceUpdate.
                        case "entitlementchannel":
                            //if the parent entitlement is due to be delete -> crm will remove to association anyway, best to let it to this when deleting the parent

                            if (updateRecord.Contains("entitlementid"))
                            {
                                var connectionEntitlementReference =
                                    updateRecord.GetAttributeValue<EntityReference>("entitlementid");

                                if (parentEntitlementInfo.ContainsKey(connectionEntitlementReference))
                                {
                                    (int entitlementState, decimal entitlementRemainingTerms) = parentEntitlementInfo[connectionEntitlementReference];

                                    if (entitlementState != 0)
                                    {
                                        preMessages.AddRange(await _target.SetStateRecord(new Entity(connectionEntitlementReference.LogicalName, connectionEntitlementReference.Id), entitlementState, 0));

                                        await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                                "ForceUpdate"))
                                            .Add(connectionEntitlementReference);
                                    }
                                }
                            }

                            break;

                        case "contract":

                            // Customer and billing customer are checked independently against the
                            // inactive set from preprocessing. Each inactive one gets its own
                            // reactivation pre-message and ForceUpdate registration.
                            EntityReference contractCustomerReference =
                                updateRecord.GetAttributeValue<EntityReference>("customerid");

                            Tracing.Trace("customerReference", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", contractCustomerReference);

                            EntityReference contractBillingCustomerReference =
                                updateRecord.GetAttributeValue<EntityReference>("billingcustomerid");

                            Tracing.Trace("billingCustomerReference", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", contractBillingCustomerReference);

                            bool isContractCustomerInactive;
                            if (contractCustomerReference != null)
                            {
                                // List.Contains compares EntityReference instances with Equals
                                // against the references built by ToEntityReference in
                                // preprocessing.
                                isContractCustomerInactive = inactiveCustomers.Contains(contractCustomerReference);
                            }
                            else
                            {
                                isContractCustomerInactive = false;
                            }

                            if (isContractCustomerInactive)
                            {
                                Tracing.Trace("Customer is inactive -> reactivate before update", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                                //Pre: Reactivation
                                // set customer state to active

                                preMessages.Add(new SetStateRequest
                                {
                                    EntityMoniker = contractCustomerReference,
                                    State = new OptionSetValue(0),
                                    Status = new OptionSetValue(-1)
                                });

                                await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(contractCustomerReference);
                            }

                            // A null billing customer counts as active. When the billing customer
                            // equals the customer and is inactive, two identical reactivation
                            // messages are queued.
                            bool isContractBillingCustomerInactive;
                            if (contractBillingCustomerReference != null)
                            {
                                isContractBillingCustomerInactive = inactiveCustomers.Contains(contractBillingCustomerReference);
                            }
                            else
                            {
                                isContractBillingCustomerInactive = false;
                            }

                            if (isContractBillingCustomerInactive)
                            {
                                Tracing.Trace("BillingCustomer is inactive -> reactivate before update", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                                //Pre: Reactivation
                                // set customer state to active

                                preMessages.Add(new SetStateRequest
                                {
                                    EntityMoniker = contractBillingCustomerReference,
                                    State = new OptionSetValue(0),
                                    Status = new OptionSetValue(-1)
                                });

                                await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(contractBillingCustomerReference);
                            }
                            break;

                        // A line without a contract needs no state change. Otherwise the
                        // contract's status from preprocessing decides whether it must be reopened
                        // first.
                        case "contractdetail":

                            //Same as incident -> entitlement bound to a contract can change parent if the new one is closed
                            EntityReference contractdetailContractReference =
                                updateRecord.GetAttributeValue<EntityReference>("contractid");

                            if (contractdetailContractReference == null)
                            {
                                break;
                            }

                            if (!contractStatuses.ContainsKey(contractdetailContractReference.Id) ||
                                contractStatuses[contractdetailContractReference.Id] == 1)
                            {
                                //parent contract is active or not found, i.e. new -> no fix needed
                                break;
                            }

                            // Moves the contract from its stored status to 1 before the line
                            // update, and registers it in ForceUpdate.
                            preMessages.AddRange(await _target.SetStateRecord(
                                new Entity(contractdetailContractReference.LogicalName,
                                    contractdetailContractReference.Id),
                                contractStatuses[contractdetailContractReference.Id], 1));

                            await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
                                    "ForceUpdate"))
                                .Add(contractdetailContractReference);

                            break;

                        case "rollupfield":
                            // For each distinct goal linked to the metric, a SetState pre-message
                            // to state 0 and status -1 is queued and the goal is registered in
                            // ForceUpdate.
                            var metricReference = updateRecord.GetAttributeValue<EntityReference>("metricid");

                            if (goalParentLookup.Contains(metricReference))
                            {
                                var parentGoalReferences = goalParentLookup[metricReference];

                                var forceUpdatePre = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>(
"ForceUpdate");

                                foreach (var parentGoalReference in parentGoalReferences.Distinct())
                                {
                                    preMessages.Add(new SetStateRequest()
                                    {
                                        EntityMoniker = parentGoalReference,
                                        State = new OptionSetValue(0),
                                        Status = new OptionSetValue(-1)
                                    });

                                    await forceUpdatePre.Add(parentGoalReference);
                                }
                            }
                            break;
                    }
                    // Truncation runs only when enabled in configuration. It covers the string and
                    // memo attributes in the target metadata, so for example a 130-character value
                    // for a field with MaxLength 100 keeps its first 100 characters.
                    if (Config.Configuration.TruncateStrings)
                    {
                        //cut off long strings to prevent errors due to length breach
                        foreach (var item in targetEntityMetadata.Attributes)
                        {
                            switch (item)
                            {
                                case StringAttributeMetadata stringAttribute:
                                    {
                                        var attributeName = stringAttribute.LogicalName;
                                        if (updateRecord.Contains(attributeName))
                                        {
                                            var change = updateRecord.GetAttributeValue<string>(attributeName);
                                            // A null MaxLength makes the comparison false, so the
                                            // Substring with its (int) cast runs only when a
                                            // maximum is defined.
                                            if (change != null && change.Length > stringAttribute.MaxLength)
                                            {
                                                updateRecord[attributeName] =
                                                    change.Substring(0, (int)stringAttribute.MaxLength);
                                            }
                                        }

                                        break;
                                    }
                                case MemoAttributeMetadata memoAttribute:
                                    {
                                        var attributeName = memoAttribute.LogicalName;
                                        if (updateRecord.Contains(attributeName))
                                        {
                                            var change = updateRecord.GetAttributeValue<string>(attributeName);
                                            if (change != null && change.Length > memoAttribute.MaxLength)
                                            {
                                                updateRecord[attributeName] =
                                                    change.Substring(0, (int)memoAttribute.MaxLength);
                                            }
                                        }

                                        break;
                                    }
                            }
                        }
                    }
                }
                catch (LowDiskSpaceException)
                {
                    // Low disk space is not a per-record problem. It ends the whole partition
                    // instead of being logged like other errors.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure while preparing the record is logged with the target
                    // reference, flags the run and counts the record as processed. The loop then
                    // moves on.
                    EntityProgressTracker.Alert($"Error trying to Update an Entity: {ex}");

                    Tracing.Trace("Error preparing the Update", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", ex);

                    var error = new CtoError(ex) { RequestName = "Update", ItemReference = updateRecord.ToEntityReference() };

                    ErrorLog.AddError(error);

                    _errorOnUpdate = true;

                    _updateTracker.IncrementCurrent();

                    continue;
                }

                try
                {
                    //check for set state needs after update
                    int postUpdateStatusCode = targetChangeInfo?.Status?.Value ??
                        await _target.GetDefaultStatusCode(_targetEntityName);

                    // Starts from the target record's current status. When there is no target
                    // info, the entity's default status code is used as the assumed status after
                    // the update.
                    Tracing.Trace("postUpdateStatusCode", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", postUpdateStatusCode);

                    // A target record that is not in an open state is reopened by a pre-message,
                    // from its current status to the entity's default status. That default then
                    // becomes the status the record has after the update.
                    if (targetChangeInfo != null && !await _target.IsInOpenState(targetChangeInfo))
                    {
                        Tracing.Trace("Record is not in open state -> SetState needed", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");
                        int reopenStatusCode = await _target.GetDefaultStatusCode(_targetEntityName);

                        //Pre: Business Proces Flow -> Reopen if closed
                        // set record to open state

                        postUpdateStatusCode = reopenStatusCode;

                        Tracing.Trace("postUpdateStatusCode - Post reopen", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", postUpdateStatusCode);

                        preMessages.AddRange(
                            await _target.SetStateRecord(
                                    updateRecord,
                                    targetChangeInfo.Status.Value, postUpdateStatusCode))
                            ;

                        Tracing.Trace("preMessages - Post reopen", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", preMessages);
                    }

                    //Post: Record should be closed
                    if (await _target.IsSetStateNeededAndPossible(updateRecord, targetChangeInfo))
                    {
                        // The post-message moves the record from postUpdateStatusCode to the
                        // status carried on updateRecord. For example, a closed target at status X
                        // is reopened to default D before the update, then moved from D to the
                        // source status S afterwards.
                        Tracing.Trace("Record is not in its right state -> SetState needed", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                        //Post: Closing
                        // set record to the state of the source record
                        postMessages.AddRange(
                            await _target.SetStateRecord(
                                updateRecord, postUpdateStatusCode, updateRecord.GetAttributeValue<OptionSetValue>("statuscode").Value, true));

                        Tracing.Trace("postMessages - Post IsSetStateNeededAndPossible", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", postMessages);

                    }

                    //remove owner if it the same as in target
                    if (targetChangeInfo?.OwnerId != null && sourceChangeInfo?.OwnerId != null &&
                        updateRecord.Contains("ownerid"))
                    {
                        // When the mapped owner's id equals the owner already recorded for the
                        // target, ownerid is removed, so no ownership change is sent for an
                        // unchanged owner. This check runs only when both change infos carry an
                        // owner.
                        Tracing.Trace("Comparing Update Owner to Target Owner", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                        EntityReference updateOwner = updateRecord.GetAttributeValue<EntityReference>("ownerid");

                        if (updateOwner.Id == targetChangeInfo.OwnerId.Id)
                        {
                            Tracing.Trace("owner unchanged -> removing ownerid attribute", 1, TracingCategory.Controllflow, $"{correlationId}_{sourceRecord.Id}");

                            updateRecord.Attributes.Remove("ownerid");
                        }
                    }

                    Tracing.Trace("updateRecord - Post Owner Check", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateRecord);

                    // The returned entity replaces updateRecord, so all later steps, including the
                    // required-attribute check and GetUpdateRequest, work on the filtered record.
                    updateRecord = Helpers.FilterEntityReference(updateRecord, Tracing, $"{correlationId}_{sourceRecord.Id}");

                    Tracing.Trace("updateRecord", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", updateRecord);

                    // Lists the required attribute names that are absent from the final record.
                    // For example, a required name that was removed earlier in processing would
                    // show up here.
                    List<string> missingRequiredAttributes =
                        requiredAttributes.Except(updateRecord.Attributes.Keys)
                            .ToList();

                    Tracing.Trace("missingRequiredAttributes", 3, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", missingRequiredAttributes);

                    // Records with missing required attributes are logged against the source
                    // reference and skipped. No transaction is built for them.
                    if (missingRequiredAttributes.Any())
                    {

                        //skip record all missing attributes when converting

                        string errorMessage =
                            $"Update of record {sourceRecord.LogicalName} - {sourceRecord.Id} will be skipped, since it is missing required attributes";
                        Tracing.Trace(errorMessage, 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}");
                        EntityProgressTracker.Alert(errorMessage);

                        var error = new CtoError(errorMessage)
                        {
                            RequestName = "Update",
                            ItemReference = sourceRecord.ToEntityReference()
                        };

                        ErrorLog.AddError(error);
                        continue;
                    }

                    // Requests run in list order: preMessages, then the main update, then
                    // postMessages. ReturnResponses is set so a response is returned for each
                    // request.
                    var transactionRquest = new ExecuteTransactionRequest
                    {
                        Requests = new OrganizationRequestCollection(),
                        ReturnResponses = true
                    };

                    Tracing.Trace("preMessages", 3, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", preMessages);

                    transactionRquest.Requests.AddRange(preMessages);

                    // GetUpdateRequest turns the filtered record into the main UpdateRequest,
                    // using the source metadata; the contractdetail dates below are set on its
                    // Target.
                    UpdateRequest mainRequest = await _target.GetUpdateRequest(updateRecord, sourceEntityMetadata);

                    // Contract lines take activeon and expireson from their target contract when
                    // its dates were loaded. Otherwise they fall back to the source line's own
                    // values.
                    if (_targetEntityName == "contractdetail")
                    {
                        //Entitlement Fallback
                        var mainRequestContractReference = mainRequest.Target.GetAttributeValue<EntityReference>("contractid");

                        if(contractDates.ContainsKey(mainRequestContractReference.Id))
                        {
                            var (contractStart, contractEnd) = contractDates[mainRequestContractReference.Id];

                            mainRequest.Target["activeon"] = contractStart;
                            mainRequest.Target["expireson"] = contractEnd;
                        }
                        else
                        {
                            //use source values if the contract cannot be found
                            mainRequest.Target["activeon"] = sourceRecord["activeon"];
                            mainRequest.Target["expireson"] = sourceRecord["expireson"];
                        }
                        
                    }

                    transactionRquest.Requests.AddRange(mainRequest);

                    Tracing.Trace("postMessages", 3, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", postMessages);

                    transactionRquest.Requests.AddRange(postMessages);

                    Tracing.Trace("transactionRquest", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", transactionRquest);

                    // The transaction is queued on the shared batcher together with the update
                    // tracker, rather than executed here.
                    await _batcher.AddAsync(transactionRquest, _updateTracker);

                }
                catch (LowDiskSpaceException)
                {
                    throw;
                }
                catch (BatchFaultedException)
                {
                    // A faulted batch is rethrown instead of being logged per record. Like low
                    // disk space, it stops the partition.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors while building or queuing the transaction are logged against
                    // the target reference, flag the run and count the record as processed.
                    EntityProgressTracker.Alert("Exceptions during update of Batcher: " + ex?.ToString());

                    Tracing.Trace("Batcher Error", 1, TracingCategory.Values, $"{correlationId}_{sourceRecord.Id}", ex);

                    var error = new CtoError(ex) { RequestName = "Update", ItemReference = updateRecord.ToEntityReference() };

                    ErrorLog.AddError(error);

                    _errorOnUpdate = true;

                    _updateTracker.IncrementCurrent();
                }
            }
            // Ends the control-flow trace of the update loop; the timing trace that follows closes
            // the "Start" entry traced at the method's beginning.
            Tracing.Trace("Updating Records - End", 1, TracingCategory.Controllflow, correlationId);

            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }
    }
}
