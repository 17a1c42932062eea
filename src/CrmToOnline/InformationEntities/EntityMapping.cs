using Microsoft.Xrm.Sdk;
using System;

namespace CrmToOnline.InformationEntities
{
    /// <summary>
    /// Holds the Mapping for a single Entity Instance
    /// </summary>
    public class EntityMapping
    {
        /// <summary>
        /// Name of the entity affected
        /// </summary>
        public string EntityName;

        /// <summary>
        /// ID in the Source
        /// </summary>
        public Guid Source;

        /// <summary>
        /// ID in the Target
        /// </summary>
        public Guid Target;

        /// <summary>
        /// Creates a new instance of the Mapping class
        /// </summary>
        public EntityMapping(string entityName, Guid source, Guid target)
        {
            EntityName = entityName;
            Source = source;
            Target = target;
        }

        /// <summary>
        /// Gets a Reference of the entity and usage
        /// </summary>
        /// <param name="usage">Source or Target</param>
        /// <returns>EntityReference</returns>
        public EntityReference ToEntityReference(Direction usage)
        {
            return new EntityReference(EntityName, usage == Direction.Source ? Source : Target);
        }
    }
}
