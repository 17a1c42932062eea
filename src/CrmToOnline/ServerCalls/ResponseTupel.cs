/*
 * Records the outcome of one organization request, either from an item of an ExecuteMultiple
 * response or from a fault alone, together with the record it targeted and, when known, a related
 * record. ToString turns this into a log line and can add form and OData links for the source and
 * target systems plus the chain of fault trace texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static CrmToOnline.Config;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CrmToOnline.ServerCalls
{
    public class ResponseTupel
    {
        public string RequestName;
        public EntityReference ItemReference;
        public EntityReference RelatedItemReference;
        public OrganizationResponse Response;
        public OrganizationServiceFault Fault;
        /// <summary>
        /// Local time when the object is built, not the time of the server's response.
        /// </summary>
        public DateTime TimeStamp;

        public ResponseTupel(OrganizationRequest request, ExecuteMultipleResponseItem response, Dictionary<EntityReference, EntityReference> relatedRecordLookup)
        {
            TimeStamp = DateTime.Now;
            RequestName = request.RequestName;
            // The record comes from the request's parameters: the first Entity, else the first
            // EntityReference, else a reference named "NotGiven" holding the first Guid parameter
            // (Guid.Empty if there is none). A request whose only record parameter is an
            // EntityReference takes the second branch.
            ItemReference = request.Parameters.Values.OfType<Entity>().FirstOrDefault()?.ToEntityReference() ?? request.Parameters.Values.OfType<EntityReference>().FirstOrDefault() ?? new EntityReference("NotGiven", request.Parameters.Values.OfType<Guid>().FirstOrDefault());
            // relatedRecordLookup must not be null; when it has no entry for the item,
            // RelatedItemReference stays null.
            if (relatedRecordLookup.ContainsKey(ItemReference))
            {
                RelatedItemReference = relatedRecordLookup[ItemReference];
            }

            // Both are copied as given; ToString reads only Fault.
            Response = response.Response;
            Fault = response.Fault;
        }

        /// <summary>
        /// Builds an entry from a fault alone; Response and RelatedItemReference stay null, so
        /// ToString prints no related-record links.
        /// </summary>
        public ResponseTupel(OrganizationServiceFault fault, string requestName, EntityReference itemReference)
        {
            Fault = fault;
            RequestName = requestName;
            ItemReference = itemReference;
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Because both parameters are optional, a plain ToString() call still binds to
        /// object.ToString, so pass at least one argument to get this text. With both flags false
        /// the result is one line, such as "Create of account with id &lt;guid&gt;: " followed by
        /// the fault message, with nothing after the colon when Fault is null.
        /// </summary>
        public string ToString(bool includeLinks = false, bool includeTrace = false)
        {
            StringBuilder sb = new StringBuilder($"{RequestName} of {ItemReference.LogicalName} with id {ItemReference.Id}: {Fault?.Message}");
            if (includeLinks)
            {
                // The target reference is mapped back through the entity mapping, so the source
                // links point at the original record.
                var sourceRecordReference = EntityMappingCollection.Mapping.ReverseMap(ItemReference);
                // Ends the summary line, because the StringBuilder was started without a newline.
                sb.AppendLine();
                sb.AppendLine("SourceFormLink: " + Helpers.GetLinkUrl(Configuration.SourceCredentials, sourceRecordReference.LogicalName, sourceRecordReference.Id));
                sb.AppendLine("SourceODataLink: " + Helpers.GetCrmRecordOdataUrl(Configuration.SourceCredentials, Helpers.GetSourceCollectionName(sourceRecordReference.LogicalName), sourceRecordReference.Id));
                sb.AppendLine("TargetFormLink: " + Helpers.GetLinkUrl(Configuration.TargetCredentials, ItemReference.LogicalName, ItemReference.Id));
                sb.AppendLine("TargetODataLink: " + Helpers.GetCrmRecordOdataUrl(Configuration.TargetCredentials, Helpers.GetTargetCollectionName(ItemReference.LogicalName), ItemReference.Id));
                if (RelatedItemReference != null)
                {
                    var sourceRelatedItemRecordReference = EntityMappingCollection.Mapping.ReverseMap(RelatedItemReference);
                    sb.AppendLine("Related Record:");
                    sb.AppendLine("SourceFormLink: " + Helpers.GetLinkUrl(Configuration.SourceCredentials, sourceRelatedItemRecordReference.LogicalName, sourceRelatedItemRecordReference.Id));
                    sb.AppendLine("SourceODataLink: " + Helpers.GetCrmRecordOdataUrl(Configuration.SourceCredentials, Helpers.GetSourceCollectionName(sourceRelatedItemRecordReference.LogicalName), sourceRelatedItemRecordReference.Id));
                    sb.AppendLine("TargetFormLink: " + Helpers.GetLinkUrl(Configuration.TargetCredentials, RelatedItemReference.LogicalName, RelatedItemReference.Id));
                    sb.AppendLine("TargetODataLink: " + Helpers.GetCrmRecordOdataUrl(Configuration.TargetCredentials, Helpers.GetTargetCollectionName(RelatedItemReference.LogicalName), RelatedItemReference.Id));
                }
            }

            if (includeTrace)
            {
                if (Fault != null)
                {
                    sb.AppendLine("\t\t\t\t\tTraceText: " + Fault.TraceText);
                }

                // Follows nested faults until InnerFault is null, writing one line for each; a
                // fault with no inner fault adds nothing here.
                var innerFault = Fault?.InnerFault;
                while (innerFault != null)
                {
                    sb.AppendLine("\t\t\t\t\tInnerfault: " + innerFault.Message + " | TraceText: " + innerFault.TraceText);
                    innerFault = innerFault.InnerFault;
                }
            }
            return sb.ToString();
        }
    }
}
