/*
 * Compares access records by access mask, object type code, principal type code, object id and
 * principal id. The hash uses the same five attributes, so records that compare equal get equal
 * hashes in sets and Distinct.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline
{
    public class PrincipalAccessComparer : EqualityComparer<Entity>
    {
        public override bool Equals(Entity x, Entity y)
        {
            // Exactly one null makes them unequal; past this check both are null or both are
            // non-null, and two nulls count as equal.
            if (x == null ^ y == null) return false;
            if (x == null) return true;
            // An attribute missing from an entity reads as the type's default, so a missing mask
            // equals an explicit 0.
            var xAccessRightsMask = x.GetAttributeValue<int>("accessrightsmask");
            var yAccessRightsMask = y.GetAttributeValue<int>("accessrightsmask");
            if (xAccessRightsMask != yAccessRightsMask) return false;
            var xObjectTypeCode = x.GetAttributeValue<string>("objecttypecode");
            var yObjectTypeCode = y.GetAttributeValue<string>("objecttypecode");
            if (xObjectTypeCode != yObjectTypeCode) return false;
            var xPrincipalTypeCode = x.GetAttributeValue<string>("principaltypecode");
            var yPrincipalTypeCode = y.GetAttributeValue<string>("principaltypecode");
            if (xPrincipalTypeCode != yPrincipalTypeCode) return false;
            var xObjectId = x.GetAttributeValue<System.Guid>("objectid");
            var yObjectId = y.GetAttributeValue<System.Guid>("objectid");
            if (xObjectId != yObjectId) return false;
            var xPrincipalId = x.GetAttributeValue<System.Guid>("principalid");
            var yPrincipalId = y.GetAttributeValue<System.Guid>("principalid");
            return xPrincipalId == yPrincipalId;
        }

        public override int GetHashCode(Entity obj)
        {
            if (obj == null) return -43935037;
            int hashCode = -157;
            // ReSharper disable once PossibleNullReferenceException
            hashCode = hashCode + obj.GetAttributeValue<string>("objecttypecode").GetHashCode();
            // Each further attribute is folded in by multiplying the running value by 23 and
            // adding its hash.
            hashCode = hashCode * 23 + obj.GetAttributeValue<string>("principaltypecode").GetHashCode();
            hashCode = hashCode * 23 + obj.GetAttributeValue<System.Guid>("objectid").GetHashCode();
            hashCode = hashCode * 23 + obj.GetAttributeValue<System.Guid>("principalid").GetHashCode();
            hashCode = hashCode * 23 + obj.GetAttributeValue<int>("accessrightsmask").GetHashCode();
            return hashCode;
        }
    }
}
