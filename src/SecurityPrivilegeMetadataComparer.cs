/*
 * Matches privilege metadata by name with an ordinal comparison; a null argument never equals
 * anything, and a null hashes to a fixed value.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline
{
    public class SecurityPrivilegeMetadataComparer : EqualityComparer<SecurityPrivilegeMetadata>
    {
        public override bool Equals(SecurityPrivilegeMetadata x, SecurityPrivilegeMetadata y)
        {
            return x != null && y != null && x.Name.Equals(y.Name);
        }

        public override int GetHashCode(SecurityPrivilegeMetadata obj)
        {
            return obj == null ? string.Empty.GetHashCode() : obj.Name.GetHashCode();
        }
    }
}
