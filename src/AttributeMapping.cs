/*
 * Holds one mapping from a source entity's attribute to a target entity's attribute as a read-only
 * value, with equality and hashing over all four names so equal mappings compare and hash alike.
 */
namespace CrmToOnline
{
    /// <summary>
    /// The names are set only in the constructor, which keeps the hash code stable once computed.
    /// </summary>
    public class AttributeMapping : System.IEquatable<AttributeMapping>
    {
        public string SourceEntityName { get; }
        public string SourceAttributeName { get; }
        public string TargetEntityName { get; }
        public string TargetAttributeName { get; }

        public AttributeMapping(string sourceEntityName, string sourceAttributeName, string targetEntityName, string targetAttributeName)
        {
            this.SourceEntityName = sourceEntityName;
            this.SourceAttributeName = sourceAttributeName;
            this.TargetEntityName = targetEntityName;
            this.TargetAttributeName = targetAttributeName;
        }

        public override string ToString()
        {
            // Source "a","b" and target "c","d" give "a.b -> c.d".
            return this.SourceEntityName + "." + this.SourceAttributeName + " -> " + this.TargetEntityName + "." +
                   this.TargetAttributeName;
        }

        public bool Equals(AttributeMapping other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // String == compares ordinally and case-sensitively, and two null names count as
            // equal.
            return this.SourceEntityName == other.SourceEntityName && this.SourceAttributeName == other.SourceAttributeName && this.TargetEntityName == other.TargetEntityName && this.TargetAttributeName == other.TargetAttributeName;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The exact type check means a subclass instance never equals a base instance with the
            // same names.
            if (obj.GetType() != this.GetType())
                return false;

            return Equals((AttributeMapping)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null name adds zero; each later name is folded in by multiplying by 397 and
                // XORing, and unchecked lets the overflow wrap.
                var hashCode = (this.SourceEntityName != null ? this.SourceEntityName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.SourceAttributeName != null ? this.SourceAttributeName.GetHashCode(): 0);
                hashCode = (hashCode * 397) ^ (this.TargetEntityName != null ? this.TargetEntityName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.TargetAttributeName != null ? this.TargetAttributeName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
