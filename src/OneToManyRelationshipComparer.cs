/*
 * Treats one-to-many relationship metadata as equal when schema names match; the hash uses only
 * the schema name, with a null name hashing to a fixed value.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline
{
    public class OneToManyRelationshipComparer : EqualityComparer<OneToManyRelationshipMetadata>
    {
        public override bool Equals(OneToManyRelationshipMetadata x, OneToManyRelationshipMetadata y)
        {
            return x.SchemaName == y.SchemaName;
        }

        public override int GetHashCode(OneToManyRelationshipMetadata obj)
        {
            return 1483 + (obj?.SchemaName?.GetHashCode() ?? 0) * 229;
        }
    }
}
