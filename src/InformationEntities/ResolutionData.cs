/*
 * Captures a resolution's state, status and timestamps, either from a full record or from change
 * information, so the two forms can be compared. Equality covers only state, status, creation time
 * and modification time. The hash uses the same four fields, which keeps it consistent with
 * Equals.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class ResolutionData : IEquatable<ResolutionData>
    {
        /// <summary>
        /// Reference of the Resolution
        /// </summary>
        public EntityReference ResolutionReference { get; }
        /// <summary>
        /// The Record of the resolution
        /// If the resolution data was created from change information
        /// It is null
        /// </summary>
        public Entity ResolutionRecord { get; }

        /// <summary>
        /// State of the resolution
        /// </summary>
        public OptionSetValue State { get; }
        /// <summary>
        /// Status of the resolution
        /// </summary>
        public OptionSetValue Status { get; }
        /// <summary>
        /// The date when the resolution was created
        /// </summary>
        public DateTime CreatedOn { get; }
        /// <summary>
        /// The date when the resolution was modified
        /// </summary>
        public DateTime ModifiedOn { get; }
        /// <summary>
        /// Create Resolution data from a given record
        /// </summary>
        public ResolutionData(Entity record)
        {
            // Attributes missing from the record keep their defaults: null for the option sets and
            // DateTime.MinValue for the dates.
            ResolutionReference = record.ToEntityReference();
            ResolutionRecord = record;
            if (record.Contains("statecode"))
            {
                State = record.GetAttributeValue<OptionSetValue>("statecode");
            }
            if (record.Contains("statuscode"))
            {
                Status = record.GetAttributeValue<OptionSetValue>("statuscode");
            }
            if (record.Contains("createdon"))
            {
                CreatedOn = record.GetAttributeValue<DateTime>("createdon");
            }
            if (record.Contains("modifiedon"))
            {
                ModifiedOn = record.GetAttributeValue<DateTime>("modifiedon");
            }
        }
        /// <summary>
        /// Create Resolution Data from Change Information
        /// </summary>
        public ResolutionData(ChangeInformation changeInformation)
        {
            // No record exists in this form, so ResolutionRecord stays null. State and creation
            // time are set only when the extended attributes contain them.
            ResolutionReference = changeInformation.ItemReference;
            Status = changeInformation.Status;
            if (changeInformation.ModifiedOn != null)
            {
                ModifiedOn = changeInformation.ModifiedOn.Value;
            }

            if (changeInformation.ExtendedAttributes.ContainsKey("statecode"))
            {
                State = changeInformation.GetExtendedAttribute<OptionSetValue>("statecode");
            }
            if (changeInformation.ExtendedAttributes.ContainsKey("createdon"))
            {
                CreatedOn = changeInformation.GetExtendedAttribute<DateTime>("createdon");
            }
        }

        public bool Equals(ResolutionData other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // The reference is not compared, so two different resolutions with the same state,
            // status and timestamps count as equal.
            return Equals(State, other.State) && Equals(Status, other.Status) && CreatedOn.Equals(other.CreatedOn) && ModifiedOn.Equals(other.ModifiedOn);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            return obj.GetType() == GetType() && Equals((ResolutionData)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-and-XOR wrap around on overflow instead of throwing,
                // even in a checked build.
                var hashCode = (State != null ? State.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CreatedOn.GetHashCode();
                hashCode = (hashCode * 397) ^ ModifiedOn.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(ResolutionData left, ResolutionData right)
        {
            // The static object.Equals handles null on either side before it calls the instance
            // Equals.
            return Equals(left, right);
        }

        public static bool operator !=(ResolutionData left, ResolutionData right)
        {
            return !Equals(left, right);
        }
    }
}
