using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class CloseData : IEquatable<CloseData>
    {
        /// <summary>
        /// Reference of the Case or opportunity
        /// </summary>
        public EntityReference CloseReference { get; }

        /// <summary>
        /// Entity of the Case or Opportunity
        /// If the close data is created from an ChangeInformation
        /// The Record is null
        /// </summary>
        public Entity CloseRecord { get; }

        /// <summary>
        /// List of Resolution that closed the current close data
        /// </summary>
        public List<ResolutionData> Resolutions { get; set; } = new List<ResolutionData>();

        /// <summary>
        /// the statecode attribute
        /// </summary>
        public OptionSetValue State { get; }

        /// <summary>
        /// the statuscode attribute
        /// </summary>
        public OptionSetValue Status { get; }

        /// <summary>
        /// the modifiedon attribute
        /// </summary>
        public DateTime ModifiedOn { get; }

        /// <summary>
        /// Create close data from a record
        /// In most case: it is a case or an opportunity
        /// </summary>
        /// <param name="record">The record</param>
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
        /// Create close data from change information
        /// In most case: it is a case or an opportunity
        /// </summary>
        /// <param name="changeInformation">The change information</param>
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
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Equals(CloseReference, other.CloseReference) && Equals(State, other.State) && Equals(Status, other.Status) && ModifiedOn.Equals(other.ModifiedOn);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return obj.GetType() == GetType() && Equals((CloseData)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = CloseReference != null ? CloseReference.GetHashCode() : 0;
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
