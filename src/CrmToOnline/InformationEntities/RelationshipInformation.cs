/*
 * Represents one many-to-many link as a pair of entity references plus the relationship schema
 * name. It is built either from an intersect record and its relationship metadata, or directly
 * from two references. When the two sides are different entity types, equality ignores their
 * order, and the hash adds both sides so swapped pairs land in the same bucket. The link becomes
 * one of several SDK requests: a generic associate, a campaign item add, a campaign activity item
 * add or a role privilege add. MapReferences builds a new instance from the mapped references and
 * keeps the name and the extra attributes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Crm;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.InformationEntities
{
    public class RelationshipInformation
    {
        public readonly EntityReference Reference1;
        public readonly EntityReference Reference2;
        public bool Reflexive { get; }

        private readonly string _relationshipName;

        /// <summary>
        /// This is filled from a record only for the role-privilege intersect. There it carries the
        /// depth mask that ToAddPrivilegesRoleRequest reads later; otherwise it is null unless the
        /// second constructor receives it.
        /// </summary>
        public Dictionary<string, object> ExtendedAttributes = null;

        public RelationshipInformation(Entity relationshipEntity, ManyToManyRelationshipMetadata metadata)
        {
            // The record must be the intersect entity of the given relationship, or its attribute
            // names would not line up with the metadata's intersect attribute names.
            if (relationshipEntity.LogicalName != metadata.IntersectEntityName)
            {
                throw new Exception("Entity was not for this Relationship");
            }

            if (relationshipEntity.Contains(metadata.Entity1IntersectAttribute))
            {
                // The intersect attribute may hold an EntityReference or a bare Guid. For a Guid,
                // the entity type is taken from the metadata, and a value of any other type fails
                // the Guid cast.
                Reference1 = (relationshipEntity[metadata.Entity1IntersectAttribute] as EntityReference) ?? new EntityReference(metadata.Entity1LogicalName, (Guid)relationshipEntity[metadata.Entity1IntersectAttribute]);
            }
            else
            {
                throw new Exception("Relationship Entity does not contain appropriate field " +
                                    metadata.Entity1IntersectAttribute);
            }

            if (relationshipEntity.Contains(metadata.Entity2IntersectAttribute))
            {
                Reference2 = (relationshipEntity[metadata.Entity2IntersectAttribute] as EntityReference) ?? new EntityReference(metadata.Entity2LogicalName, (Guid)relationshipEntity[metadata.Entity2IntersectAttribute]);
            }
            else
            {
                throw new Exception("Relationship Entity does not contain appropriate field " +
                                    metadata.Entity2IntersectAttribute);
            }

            if (relationshipEntity.LogicalName == "roleprivileges")
            {
                ExtendedAttributes = new Dictionary<string, object>()
                {
                    {"privilegedepthmask", relationshipEntity.GetAttributeValue<int>("privilegedepthmask")},
                };
            }

            _relationshipName = metadata.SchemaName;
            // Reflexive means both ends are the same entity type; ToRequest needs this to set the
            // role on self-referencing relationships.
            if (metadata.Entity1LogicalName == metadata.Entity2LogicalName)
            {
                Reflexive = true;
            }
        }

        public RelationshipInformation(EntityReference item1, EntityReference item2, string name,
            Dictionary<string, object> extendedAttributes = null)
        {
            Reference1 = item1;
            Reference2 = item2;
            _relationshipName = name;
            ExtendedAttributes = extendedAttributes;
            // Because of the null-conditional operator, two null references also compare equal and
            // mark the pair as reflexive.
            if (item1?.LogicalName == item2?.LogicalName)
            {
                Reflexive = true;
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as RelationshipInformation;
            if (other == null)
            {
                return false;
            }
            // Example: (account A, contact B) equals (contact B, account A) because the types
            // differ. (contact X, contact Y) does not equal (contact Y, contact X), because order
            // is kept when both sides share a type.
            return
                ((Reference1.LogicalName == other.Reference1.LogicalName && Reference1.Id == other.Reference1.Id &&
                  Reference2.LogicalName == other.Reference2.LogicalName && Reference2.Id == other.Reference2.Id) ||
                 (Reference1.LogicalName != Reference2.LogicalName &&
                  Reference1.LogicalName == other.Reference2.LogicalName &&
                  Reference1.Id == other.Reference2.Id &&
                  Reference2.LogicalName == other.Reference1.LogicalName &&
                  Reference2.Id == other.Reference1.Id)
                );
        }

        public override int GetHashCode()
        {
            // Both names and both ids are added, so swapping the sides gives the same hash, which
            // keeps the hash consistent with the unordered match in Equals.
            return (1045181 + (Reference1?.LogicalName.GetHashCode() ?? 0) + (Reference2?.LogicalName.GetHashCode() ?? 0)) * 179 + (Reference1?.Id.GetHashCode() ?? 0) + (Reference2?.Id.GetHashCode() ?? 0);
        }

        public AssociateRequest ToRequest()
        {
            AssociateRequest request = new AssociateRequest()
            {
                Relationship = new Relationship(_relationshipName)
            };
            if (Reflexive)
            {
                // When both records are the same type, the platform needs PrimaryEntityRole to
                // tell which side the Target is; here Reference1 is taken as the referencing side.
                request.Relationship.PrimaryEntityRole = EntityRole.Referencing;
            }
            request.Target = Reference1;
            request.RelatedEntities = new EntityReferenceCollection() {Reference2};

            return request;
        }

        public AddItemCampaignRequest ToCampaignRequest(Guid campaignId = default(Guid))
        {
            AddItemCampaignRequest request = new AddItemCampaignRequest();

            // The campaign is found on whichever side has the campaign type; for a campaign
            // activity link, the campaign id must be passed in. If no branch matches, or that id
            // is empty, the request comes back with its properties left unset.
            if (Reference1.LogicalName == Campaign.EntityLogicalName)
            {
                request.CampaignId = Reference1.Id;
                request.EntityId = Reference2.Id;
                request.EntityName = Reference2.LogicalName;
            }
            else if (Reference2.LogicalName == Campaign.EntityLogicalName)
            {
                request.CampaignId = Reference2.Id;
                request.EntityId = Reference1.Id;
                request.EntityName = Reference1.LogicalName;
            }
            else if (Reference1.LogicalName == "campaignactivity")
            {
                if (campaignId != Guid.Empty)
                {
                    request.CampaignId = campaignId;
                    request.EntityId = Reference2.Id;
                    request.EntityName = Reference2.LogicalName;
                }
            }
            else if (Reference2.LogicalName == "campaignactivity")
            {
                if (campaignId != Guid.Empty)
                {
                    request.CampaignId = campaignId;
                    request.EntityId = Reference1.Id;
                    request.EntityName = Reference1.LogicalName;
                }
            }

            return request;
        }

        public async Task<AddPrivilegesRoleRequest> ToAddPrivilegesRoleRequest(Connection.CrmConnection connection)
        {
            // Returns null instead of a request when either side is missing, so callers must check
            // for null.
            if(Reference1 == null || Reference2 == null) {
                return null;
            }
            Guid roleId;
            Guid privilegeId;
            // Whichever side is not a role is taken to be the privilege.
            if (Reference1.LogicalName == "role")
            {
                roleId = Reference1.Id;
                privilegeId = Reference2.Id;
            }
            else
            {
                roleId = Reference2.Id;
                privilegeId = Reference1.Id;
            }

            // The mask stays 0 when the extra attributes lack it, and the privilege cache turns
            // the mask into the depth used for this privilege.
            int privilegedepthmask = 0;
            if (ExtendedAttributes.ContainsKey("privilegedepthmask"))
            {
                privilegedepthmask = (int) ExtendedAttributes["privilegedepthmask"];

            }
            
            int depth = await connection.PrivilegeCache.GetPrivilegeDepth(privilegeId, privilegedepthmask);

            AddPrivilegesRoleRequest request = new AddPrivilegesRoleRequest()
            {
                RoleId = roleId,
                Privileges = new[]
                {
                    new RolePrivilege(depth, privilegeId)
                }
            };

            return request;
        }

        public AddItemCampaignActivityRequest ToCampaignActivityRequest()
        {
            AddItemCampaignActivityRequest request = new AddItemCampaignActivityRequest();
            // Uses the same side detection as the campaign request; with no campaign activity on
            // either side, the request is returned with nothing set.
            if (Reference1.LogicalName == "campaignactivity")
            {
                request.CampaignActivityId = Reference1.Id;
                request.ItemId = Reference2.Id;
                request.EntityName = Reference2.LogicalName;
            }
            else if (Reference2.LogicalName == "campaignactivity")
            {
                request.CampaignActivityId = Reference2.Id;
                request.ItemId = Reference1.Id;
                request.EntityName = Reference1.LogicalName;
            }

            return request;
        }

        public async Task<RelationshipInformation> MapReferences()
        {
            // MapItems in the collection discards any pair where either mapped reference comes
            // back null.
            return new RelationshipInformation(await RecordMappingCollection.Mapping.Map(Reference1, true), await RecordMappingCollection.Mapping.Map(Reference2, true), _relationshipName, ExtendedAttributes);
        }
    }
}
