/*
 * Holds one request's outcome for reporting, meaning its response or fault together with the
 * records it touched. The main constructor picks one or two EntityReferences out of a known
 * request type, or guesses one from the request's parameters. It then looks up a related record
 * for the first reference in a caller-supplied map. ToString builds a readable line: the request
 * name and records, any error text, the chain of fault messages, and optional links and server
 * trace text.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Direction = CrmToOnline.InformationEntities.Direction;

namespace CrmToOnline.OrganizationService
{
    public class ResponseTupel
    {
        public ResponseTupel(OrganizationRequest request, ExecuteMultipleResponseItem response, Dictionary<EntityReference, EntityReference> relatedRecordLookup)
        {
            RequestName = request.RequestName;
            // Each case extracts the record the request acts on and, where there is one, a second
            // record it ties to; for close and win requests the first is the closing activity and
            // the second is the parent it points to.
            switch (request)
            {
                case AddItemCampaignActivityRequest aica:
                    ItemReference = new EntityReference(aica.EntityName, aica.ItemId);
                    ItemReference2 = new EntityReference("campaignactivity", aica.CampaignActivityId);
                    break;
                case AddItemCampaignRequest aic:
                    ItemReference = new EntityReference(aic.EntityName, aic.EntityId);
                    ItemReference2 = new EntityReference("campaign", aic.CampaignId);
                    break;
                case AddPrivilegesRoleRequest apr:
                    ItemReference = new EntityReference("role", apr.RoleId);
                    break;
                case RemovePrivilegeRoleRequest rp:
                    ItemReference = new EntityReference("role", rp.RoleId);
                    break;
                case ReplacePrivilegesRoleRequest rp:
                    ItemReference = new EntityReference("role", rp.RoleId);
                    break;
                case AssociateRequest ar:
                    ItemReference = ar.Target;
                    // Only the first related entity is kept, so an association with several
                    // records reports just one of them.
                    ItemReference2 = ar.RelatedEntities.FirstOrDefault();
                    break;
                case PublishDuplicateRuleRequest pdr:
                    ItemReference = new EntityReference("duplicaterule", pdr.DuplicateRuleId);
                    break;
                case UnpublishDuplicateRuleRequest udr:
                    ItemReference = new EntityReference("duplicaterule", udr.DuplicateRuleId);
                    break;
                case AddListMembersListRequest al:
                    ItemReference = new EntityReference("list", al.ListId);
                    break;
                case AddUserToRecordTeamRequest ar:
                    ItemReference = new EntityReference("systemuser", ar.SystemUserId);
                    ItemReference2 = ar.Record;
                    break;
                case AssignRequest a:
                    ItemReference = a.Target;
                    ItemReference2 = a.Assignee;
                    break;
                case UnlockSalesOrderPricingRequest r:
                    ItemReference = new EntityReference("salesorder", r.SalesOrderId);
                    break;
                case UnlockInvoicePricingRequest r:
                    ItemReference = new EntityReference("invoice", r.InvoiceId);
                    break;
                case CloseIncidentRequest r:
                    ItemReference = r.IncidentResolution.ToEntityReference();
                    ItemReference2 = r.IncidentResolution.GetAttributeValue<EntityReference>("incidentid");
                    break;
                case WinOpportunityRequest r:
                    ItemReference = r.OpportunityClose.ToEntityReference();
                    ItemReference2 = r.OpportunityClose.GetAttributeValue<EntityReference>("opportunityid");
                    break;
                case LoseOpportunityRequest r:
                    ItemReference = r.OpportunityClose.ToEntityReference();
                    ItemReference2 = r.OpportunityClose.GetAttributeValue<EntityReference>("opportunityid");
                    break;
                case WinQuoteRequest r:
                    ItemReference = r.QuoteClose.ToEntityReference();
                    ItemReference2 = r.QuoteClose.GetAttributeValue<EntityReference>("quoteid");
                    break;
                case CloseQuoteRequest r:
                    ItemReference = r.QuoteClose.ToEntityReference();
                    ItemReference2 = r.QuoteClose.GetAttributeValue<EntityReference>("quoteid");
                    break;
                case FulfillSalesOrderRequest r:
                    ItemReference = r.OrderClose.ToEntityReference();
                    ItemReference2 = r.OrderClose.GetAttributeValue<EntityReference>("salesorderid");
                    break;
                case CancelSalesOrderRequest r:
                    ItemReference = r.OrderClose.ToEntityReference();
                    ItemReference2 = r.OrderClose.GetAttributeValue<EntityReference>("salesorderid");
                    break;
                default:
                    // Unknown request types fall back in order: the first Entity parameter, then
                    // the first EntityReference parameter, then a reference named "Unknown" built
                    // from the first Guid parameter, or the default Guid if there is none.
                    ItemReference = request.Parameters.Values.OfType<Entity>().FirstOrDefault()?.ToEntityReference()
                               ?? request.Parameters.Values.OfType<EntityReference>().FirstOrDefault()
                               ?? new EntityReference("Unknown", request.Parameters.Values.OfType<Guid>().FirstOrDefault());
                    break;
            }

            // The related record is found by ItemReference alone; ItemReference2 never takes part
            // in the lookup.
            if (relatedRecordLookup.ContainsKey(ItemReference))
            {
                RelatedItemReference = relatedRecordLookup[ItemReference];
            }
            Response = response.Response;
            Fault = response.Fault;
        }

        /// <summary>
        /// Used when only a fault, the request name and the record are known, without the original
        /// request or an ExecuteMultiple item.
        /// </summary>
        public ResponseTupel(OrganizationServiceFault fault, string requestName, EntityReference itemReference)
        {
            Fault = fault;
            RequestName = requestName;
            ItemReference = itemReference;
        }

        /// <summary>
        /// Carries a plain error message only; the request name and references stay null, so
        /// ToString prints empty names and ids for them.
        /// </summary>
        public ResponseTupel(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Set when the instance is constructed, not when the request was sent or answered.
        /// </summary>
        public DateTime TimeStamp { get; } = DateTime.Now;

        public string RequestName;

        public EntityReference ItemReference;

        public EntityReference ItemReference2;

        public EntityReference RelatedItemReference;

        public OrganizationResponse Response;

        public OrganizationServiceFault Fault;

        public string ErrorMessage;

        /// <summary>
        /// Walks the InnerFault chain and keeps the first line of each message. Repeats are
        /// dropped, and deeper entries get one more tab of indent. For example, faults A, B, C
        /// become "A", then "Inner Exception: B", then a tab followed by "Inner Exception: C". A
        /// null fault yields an empty string.
        /// </summary>
        private static string GetErrorMessage(OrganizationServiceFault fault)
        {
            var messages = new List<string>();
            while (fault != null)
            {
                var message = fault.Message;
                if (message.Contains("\n"))
                {
                    message = message.Substring(0, message.IndexOf("\n", StringComparison.Ordinal));
                }
                messages.Add(message);
                fault = fault.InnerFault;
            }

            var stringBuilder = new StringBuilder();
            var padding = string.Empty;

            foreach (var message in messages.Distinct())
            {
                stringBuilder.Append(padding);
                stringBuilder.AppendLine(message);
                // The first message has no prefix, the second gets "Inner Exception: ", and each
                // later one adds a leading tab to the previous prefix.
                padding = padding.Length == 0 ? "Inner Exception: " : "\t" + padding;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Output begins with a header such as "Create of account(id): ". It then adds ErrorMessage
        /// and the fault chain. The includeLinks and includeTrace flags add awaited link output and
        /// the fault's server trace text.
        /// </summary>
        public async Task<string> ToString(bool includeLinks = false, bool includeTrace = false)
        {
            var errorMessage = new StringBuilder();
            errorMessage.Append($"{RequestName} of {ItemReference?.LogicalName}({ItemReference?.Id})");
            if (ItemReference2 != null)
            {
                errorMessage.Append($" and {ItemReference2.LogicalName}({ItemReference2.Id})");
            }
            errorMessage.Append(": ");

            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                errorMessage.AppendLine(ErrorMessage);
            }
            errorMessage.Append(GetErrorMessage(Fault));

            if (includeLinks)
            {
                // Each reference, even a null one, is handed to Helpers.GetLinks, which appends to
                // the same builder; the related record gets its own label.
                await Helpers.GetLinks(ItemReference, Direction.All, errorMessage);
                await Helpers.GetLinks(ItemReference2, Direction.All, errorMessage);
                await Helpers.GetLinks(RelatedItemReference, Direction.All, errorMessage, "Related Record");
            }

            if (includeTrace)
            {
                // TraceText exists only on a fault, so a tuple built from an error message alone
                // adds no trace even when one is asked for.
                if (Fault != null)
                {
                    errorMessage.AppendLine("TraceText:" + Environment.NewLine + Fault.TraceText);
                }
            }
            return errorMessage.ToString();
        }
    }
}
