/*
 * Supplies equality comparers that decide when two records count as the same item in hashed
 * collections and deduplication, for role privileges, many-to-many relationship metadata, change
 * records, relationship records and privileges. Change records get three rules: match by Id, match
 * by reference Id plus modified time and status, or never match.
 */
using CrmToOnline.InformationEntities;
using static CrmToOnline.InformationEntities.RolePrivileges;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;

namespace CrmToOnline
{
    public class RolePrivilegeComparer : EqualityComparer<RolePrivilege>
    {
        public override bool Equals(RolePrivilege x, RolePrivilege y)
        {
            // Two nulls compare unequal here, unlike ChangeInformationComparer, where two nulls
            // are equal.
            return x != null && y != null && x.PrivilegeId == y.PrivilegeId;
        }

        public override int GetHashCode(RolePrivilege obj)
        {
            return obj.PrivilegeId.GetHashCode();
        }
    }

    public class RelationshipComparer : EqualityComparer<ManyToManyRelationshipMetadata>
    {
        public override bool Equals(ManyToManyRelationshipMetadata x, ManyToManyRelationshipMetadata y)
        {
            return x?.RelationshipType == y?.RelationshipType && x?.SchemaName == y?.SchemaName;
        }

        public override int GetHashCode(ManyToManyRelationshipMetadata obj)
        {
            // Mixes the same two fields that Equals checks, so matching metadata hashes alike; a
            // null SchemaName throws here.
            return ((1483 + obj.RelationshipType.GetHashCode()) * 229 + obj.SchemaName.GetHashCode()) * 229;
        }
    }

    public class ChangeInformationComparer : EqualityComparer<ChangeInformation>
    {
        public override bool Equals(ChangeInformation x, ChangeInformation y)
        {
            if (x == null) return y == null;
            if (y == null) return false;
            return x.Id == y.Id;
        }

        public override int GetHashCode(ChangeInformation obj) => obj.Id.GetHashCode();

    }

    public class ChangeInformationForceUpdateComparer : EqualityComparer<ChangeInformation>
    {
        /// <summary>
        /// Every pair compares unequal, so a set keeps each added record even when all its fields
        /// repeat; the hash still buckets by reference Id, status and modified time.
        /// </summary>
        public override bool Equals(ChangeInformation x, ChangeInformation y) => false;

        public override int GetHashCode(ChangeInformation obj) => ((((653 + (obj.ItemReference?.Id.GetHashCode() ?? 0)) * 41 + (obj.Status?.GetHashCode() ?? 569)) * 41 + obj.ModifiedOn.GetHashCode()) * 41);
    }

    public class ChangeInformationDateTimeComparer : EqualityComparer<ChangeInformation>
    {
        public override bool Equals(ChangeInformation x, ChangeInformation y)
        {
            if (x == null) return y == null;
            if (y == null) return false;

            if (x.ItemReference.Id != y.ItemReference.Id) return false;
            // Modified times must both be null or both hold the same value, and the status checks
            // below follow the same rule; for example, x with no time and y with a time fail the
            // XOR check on the next line.
            if (x.ModifiedOn != null && y.ModifiedOn != null && x.ModifiedOn.GetValueOrDefault() != y.ModifiedOn.GetValueOrDefault()) return false;
            if (x.ModifiedOn == null ^ y.ModifiedOn == null) return false;
            if (x.Status != null && y.Status != null && x.Status.Value != y.Status.Value) return false;
            if (x.Status == null ^ y.Status == null) return false;
            return true;
        }

        public override int GetHashCode(ChangeInformation obj) => ((((653 + (obj.ItemReference?.Id.GetHashCode() ?? 0)) * 41 + (obj.Status?.GetHashCode() ?? 569)) * 41 + obj.ModifiedOn.GetHashCode()) * 41);
    }

    public class RelationshipInformationComparer : EqualityComparer<RelationshipInformation>
    {
        public override bool Equals(RelationshipInformation x, RelationshipInformation y)
        {
            // A record missing either reference is unequal to everything, itself included.
            return x?.Reference1 != null && x.Reference2 != null
                   && y?.Reference1 != null && y.Reference2 != null
                   && x.Equals(y);
        }

        public override int GetHashCode(RelationshipInformation obj) => obj.GetHashCode();
    }

    public class ConnectionRelationshipInformationComparer : EqualityComparer<RelationshipInformation>
    {
        public override bool Equals(RelationshipInformation x, RelationshipInformation y)
        {
            if (x?.Reference1 == null || x.Reference2 == null || y?.Reference1 == null || y.Reference2 == null) return false;

            if (x.Equals(y)) return true;

            // A reflexive link also matches its reversed form: x referencing (1, 2) equals y
            // referencing (2, 1) when both are flagged reflexive.
            if (x.Reflexive && y.Reflexive
                          && x.Reference1.Id == y.Reference2.Id
                          && x.Reference2.Id == y.Reference1.Id)
                return true;

            return false;
        }

        /// <summary>
        /// Only the first reference's logical name feeds the hash, 19 when absent, so reversed
        /// reflexive pairs whose references share that name land in one bucket and many records
        /// share buckets.
        /// </summary>
        public override int GetHashCode(RelationshipInformation obj) => obj.Reference1?.LogicalName?.GetHashCode() ?? 19;
    }

    public class PrivilegeComparer : EqualityComparer<Privilege>
    {
        /// <summary>
        /// Null equals only null; otherwise the result comes from Privilege's own Equals.
        /// </summary>
        public override bool Equals(Privilege x, Privilege y) => x != null ? x.Equals(y) : y == null;

        public override int GetHashCode(Privilege obj) => obj.GetHashCode();
    }
}
