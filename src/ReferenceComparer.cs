/*
 * Treats entity references as equal when both are null or when both id and logical name match; the
 * hash uses only the id, so equal references hash alike.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline
{
    public class ReferenceComparer : EqualityComparer<EntityReference>
    {
        public override bool Equals(EntityReference x, EntityReference y)
        {
            if (x == null && y == null) return true;
            if (x == null && y != null || x != null && y == null) return false;
            return x?.Id == y?.Id && x?.LogicalName == y?.LogicalName;
        }

        public override int GetHashCode(EntityReference obj)
        {
            return ((2417 + (obj?.Id.GetHashCode() ?? 0)) * 71 + (obj?.Id.GetHashCode() ?? 0)) * 71;
        }
    }
}
