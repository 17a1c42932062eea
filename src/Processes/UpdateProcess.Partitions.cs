/*
 * Splits pairs of source and matched change records into batches no larger than _partitionSize and
 * reads entitlement status and remaining terms from the target system. For quote, order, invoice
 * and opportunity line items copied to the same entity type, GetPartitions keeps lines of one
 * parent in a single batch. GetTargetEntitlementInfo maps the source records' entitlement
 * references into the target, then retrieves those entitlements in one query.
 */
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{

    public partial class UpdateProcess : CtoProcess
    {
        /// <summary>
        /// Lazily yields batches; each list is a fresh instance, so callers may keep earlier
        /// batches while iterating.
        /// </summary>
        private IEnumerable<IEnumerable<(ChangeInformation source, ChangeInformation match)>> GetPartitions(
            List<(ChangeInformation source, ChangeInformation match)> updateGroup)
        {
            var currentPartition = new List<(ChangeInformation source, ChangeInformation match)>();
            switch (_targetEntityName)
            {
                // The guards send line items to parent grouping only when source and target entity
                // names match; otherwise they fall to the default branch.
                case "quotedetail" when _targetEntityName == _sourceEntityName:
                case "salesorderdetail" when _targetEntityName == _sourceEntityName:
                case "invoicedetail" when _targetEntityName == _sourceEntityName:
                case "opportunityproduct" when _targetEntityName == _sourceEntityName:
                    string parentAttributeName;
                    switch (_targetEntityName)
                    {
                        case "quotedetail":
                            parentAttributeName = "quoteid";
                            break;

                        case "salesorderdetail":
                            parentAttributeName = "salesorderid";
                            break;

                        case "invoicedetail":
                            parentAttributeName = "invoiceid";
                            break;

                        case "opportunityproduct":
                            parentAttributeName = "opportunityid";
                            break;

                        // Only the four outer case labels reach this switch.
                        default:
                            throw new InvalidOperationException();
                    }

                    // Keys each pair by the parent reference on its source record, so lines of one
                    // parent share a group; pairs lacking a parent share the null key.
                    var groups = updateGroup.ToLookup((item) =>
                        item.source.GetExtendedAttribute<EntityReference>(parentAttributeName), (item) => item);
                    foreach (var group in groups)
                    {
                        // Closes the batch when adding the group would reach the limit. With a
                        // size of 5 and 3 items held, a group of 2 gives 5, so the 3 are yielded
                        // and the group starts a new batch. A group that alone reaches the limit
                        // still stays whole.
                        if (currentPartition.Count + group.Count() >= _partitionSize)
                        {
                            yield return currentPartition;
                            currentPartition = new List<(ChangeInformation source, ChangeInformation match)>();
                        }

                        currentPartition.AddRange(group);
                    }
                    break;

                default:
                    foreach (var item in updateGroup)
                    {
                        currentPartition.Add(item);
                        // Yields once a batch reaches the size exactly; with a size of 3, seven
                        // items give batches of 3, 3 and 1.
                        if (currentPartition.Count < _partitionSize)
                        {
                            continue;
                        }

                        yield return currentPartition;
                        currentPartition = new List<(ChangeInformation source, ChangeInformation match)>();
                    }
                    break;
            }

            // Emits the remaining items that did not fill a batch.
            if (currentPartition.Any())
            {
                yield return currentPartition;
            }
        }

        /// <summary>
        /// Returns target entitlement references mapped to their status code value and remaining
        /// terms.
        /// </summary>
        private async Task<Dictionary<EntityReference, (int, decimal)>> GetTargetEntitlementInfo(IEnumerable<Entity> sourceRecords, string targetEntitlementAttribute, string correlationId)
        {
            // Finds the source attribute that maps onto the given target attribute.
            string sourceEntitlementAttribute = Config.Configuration.ReverseMapAttribute(_sourceEntityName, _targetEntityName, targetEntitlementAttribute);
            Tracing.Trace(nameof(sourceEntitlementAttribute), 1, TracingCategory.Values, correlationId, sourceEntitlementAttribute, nameof(GetTargetEntitlementInfo));
            var entitlementReferences = new List<EntityReference>();
            foreach (var record in sourceRecords.Where(record => record.Contains(sourceEntitlementAttribute)))
            {
                // References that cannot be mapped into the target are skipped.
                var mappedReference = await Config.Configuration.MapEntityReference(record.GetAttributeValue<EntityReference>(sourceEntitlementAttribute), true);
                if (mappedReference == null)
                {
                    continue;
                }

                entitlementReferences.Add(mappedReference);
            }

            // Removes duplicates so each entitlement is requested once.
            entitlementReferences = entitlementReferences.Distinct().ToList();
            Tracing.Trace(nameof(entitlementReferences), 1, TracingCategory.Values, correlationId, entitlementReferences, nameof(GetTargetEntitlementInfo));
            var entitlements = await _target.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AllWithAttributes, new[] { "entitlement", "statuscode", "remainingterms" }), null, null, null, entitlementReferences.Select((item) => item.Id));
            // A missing status code becomes 0, and a missing remainingterms gives the decimal
            // default of 0.
            return entitlements.ToDictionary((record) => record.ToEntityReference(),
                (record) => (record.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0, record.GetAttributeValue<decimal>("remainingterms")));
        }
    }

}
