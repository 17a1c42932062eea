using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;
using System;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// For Use with ClosedIncidentObs, ClosedActivities and ClosedErrors
    /// </summary>
    public class ResolutionData : IEquatable<ResolutionData>
    {
        /// <summary>
        /// ID and Logical Name of the Referenced Entity
        /// </summary>
        public EntityReference ResolutionReference { get; }

        /// <summary>
        /// Retrieved Entity
        /// </summary>
        public Entity ResolutionRecord { get; }

        /// <summary>
        /// Retrieved state of the Resolution
        /// </summary>
        public OptionSetValue State { get; }

        /// <summary>
        /// Retrieved Status of the Resolution
        /// </summary>
        public OptionSetValue Status { get; }

        /// <summary>
        /// Retrieved CreatedOn of the Resolution
        /// </summary>
        public DateTime CreatedOn { get; }

        /// <summary>
        /// Retrieved ModifiedOn of the Resolution
        /// </summary>
        public DateTime ModifiedOn { get; }

        /// <summary>
        /// Constructor for Resolutions retrieved from Source based on Entity
        /// </summary>
        /// <param name="record"></param>
        public ResolutionData(Entity record)
        {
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
        /// Constructor for Resolutions retrieved from Target based on Extended Attributes
        /// </summary>
        /// <param name="changeInformation"></param>
        public ResolutionData(ChangeInformation changeInformation)
        {
            ResolutionReference = changeInformation.ItemReference;
            Status = changeInformation.Status;
            if (changeInformation.ModifiedOn.HasValue)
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

        /// <inheritdoc />
        public bool Equals(ResolutionData other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(State, other.State) && Equals(Status, other.Status) && CreatedOn.Equals(other.CreatedOn) && ModifiedOn.Equals(other.ModifiedOn);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == this.GetType() && Equals((ResolutionData) obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (State != null ? State.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CreatedOn.GetHashCode();
                hashCode = (hashCode * 397) ^ ModifiedOn.GetHashCode();
                return hashCode;
            }
        }

        /// <inheritdoc />
        public static bool operator ==(ResolutionData left, ResolutionData right)
        {
            return Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(ResolutionData left, ResolutionData right)
        {
            return !Equals(left, right);
        }
    }
}
