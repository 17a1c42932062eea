/*
 * Captures the identity, state, status and modification time of a record being closed, built
 * either from a retrieved Entity or from a ChangeInformation entry, and compares instances by
 * value. Equality and hashing use only CloseReference, State, Status and ModifiedOn, so
 * CloseRecord and Resolutions never affect whether two instances match.
 */
using System;
using System.Collections.Generic;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.Processes
{
    public class CloseData : IEquatable<CloseData>

    {
        public EntityReference CloseReference { get; }
        public Entity CloseRecord { get; }
        public OptionSetValue State { get; }
        public OptionSetValue Status { get; }
        public DateTime ModifiedOn { get; }
        public List<ResolutionData> Resolutions { get; set; }

        /// <summary>
        /// Attributes missing from the record leave State and Status null and ModifiedOn at
        /// default(DateTime), so a sparse record still yields a usable instance.
        /// </summary>
        public CloseData(Entity record)
        {
            CloseReference = record.ToEntityReference();
            CloseRecord = record;
            if (record.Contains("statecode"))
            {
                State = record.GetAttributeValue<OptionSetValue>("statecode");
            }

            if (record.Contains("statuscode"))
            {
                Status = record.GetAttributeValue<OptionSetValue>("statuscode");
            }

            if (record.Contains("modifiedon"))
            {
                ModifiedOn = record.GetAttributeValue<DateTime>("modifiedon");
            }
        }

        /// <summary>
        /// This path leaves CloseRecord null; statecode is read only when the extended attributes
        /// contain it, and a null ModifiedOn leaves the default DateTime.
        /// </summary>
        public CloseData(ChangeInformation changeInformation)
        {
            CloseReference = changeInformation.ItemReference;
            Status = changeInformation.Status;
            if (changeInformation.ModifiedOn != null)
            {
                ModifiedOn = changeInformation.ModifiedOn.Value;
            }

            if (changeInformation.ExtendedAttributes.ContainsKey("statecode"))
            {
                State = changeInformation.GetExtendedAttribute<OptionSetValue>("statecode");
            }

        }

        public bool Equals(CloseData other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(CloseReference, other.CloseReference) && Equals(State, other.State) && Equals(Status, other.Status) && ModifiedOn.Equals(other.ModifiedOn);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so an instance of a derived type is never
            // equal to a plain CloseData even with matching values.
            return obj.GetType() == GetType() && Equals((CloseData)obj);
        }

        /// <summary>
        /// Folds the four compared members with multiply-by-397 and XOR, wrapping on overflow; null
        /// members add 0, so with all three references null the result is just
        /// ModifiedOn.GetHashCode().
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (CloseReference != null ? CloseReference.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (State != null ? State.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ ModifiedOn.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(CloseData left, CloseData right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(CloseData left, CloseData right)
        {
            return !Equals(left, right);
        }
    }
}
