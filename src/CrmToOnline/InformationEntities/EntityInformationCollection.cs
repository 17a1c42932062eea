/*
 * Keeps a name-keyed set of EntityInformation, seeded from the embedded XML resource and then
 * extended or refreshed with metadata read from CRM. Two shared instances, Source and Target,
 * exist side by side. Add inserts only entities not already known, while UpdateMetadata only
 * refreshes known ones. GetDisplayName looks in Source first, then in Target.
 */
using CrmToOnline.Properties;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmToOnline.InformationEntities
{
    public class EntityInformationCollection : IEnumerable<EntityInformation>
    {
        public static readonly Guid AdminRoleTemplateGuid = new Guid("627090ff-40a3-4053-8790-584edc5be201");
        public static readonly Guid SupportUserRoleTemplateGuid = new Guid("2d101bb3-5ced-4122-83f1-94d5efde4e3b");
        public static readonly Guid SystemCustomizerRoleTemplateId = new Guid("119f245c-3cc8-4b62-b31c-d1a046ced15d");
        public static readonly Guid AdminFieldSecurityProfile = new Guid("572329c1-a042-4e22-be47-367c6374ea45");
        /// <summary>
        /// Static initializers build both instances from Config.Configuration as it is at that
        /// moment, so configuration must be loaded before this type is first used.
        /// </summary>
        public static EntityInformationCollection Source = new EntityInformationCollection();
        public static EntityInformationCollection Target = new EntityInformationCollection();

        private readonly Dictionary<string, EntityInformation> _dictionary;

        public EntityInformationCollection()
        {
            var document = XDocument.Parse(Resources.EntityInformation);
            // ToDictionary throws on a null or duplicate key, so every Entity element needs its
            // own distinct EntityName.
            _dictionary =
                document.Descendants("Entity")
                    .Select(e => new EntityInformation(e, Config.Configuration))
                    .ToDictionary(ei => ei.EntityName, ei => ei);
        }

        /// <summary>
        /// The whitespace check guards ContainsKey, which throws on a null key. Names match
        /// case-sensitively.
        /// </summary>
        public bool Contains(string entityName)
            => !string.IsNullOrWhiteSpace(entityName)
               && _dictionary.ContainsKey(entityName);

        /// <summary>
        /// Returns null for a blank or unknown name instead of throwing.
        /// </summary>
        public EntityInformation this[string name]
            => string.IsNullOrWhiteSpace(name) || !Contains(name) ? null : _dictionary[name];

        /// <summary>
        /// Linear scan returning the first match. Entities whose ObjectTypeCode is still null, such
        /// as XML ones not yet refreshed, never match.
        /// </summary>
        public EntityInformation this[int typeCode] => _dictionary.Values.FirstOrDefault(entity => entity.ObjectTypeCode == typeCode);

        public IEnumerator<EntityInformation> GetEnumerator() => _dictionary.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(EntityMetadata metadata, bool isExperimental = false)
        {
            // An existing entry, including one defined in XML, is kept unchanged and the metadata
            // is ignored.
            if (_dictionary.ContainsKey(metadata.LogicalName))
            {
                return;
            }

            var ei = new EntityInformation(metadata, Config.Configuration);
            if (isExperimental)
            {
                ei.IsExperimental = true;
                // Experimental entities get order 1, which overrides the 0 that custom entities
                // receive in the constructor.
                ei.CreateOrder = 1;
                ei.UpdateOrder = 1;
            }
            _dictionary.Add(metadata.LogicalName, ei);
        }

        public void AddRange(IEnumerable<EntityMetadata> metadata, bool isExperimental = false)
        {
            foreach (var item in metadata)
            {
                Add(item, isExperimental);
            }
        }

        public void UpdateMetadata(IEnumerable<EntityMetadata> metadata)
        {
            foreach (var item in metadata)
            {
                // Metadata for unknown entities is skipped; use Add to insert them.
                if (!_dictionary.ContainsKey(item.LogicalName))
                {
                    continue;
                }

                var entityInformation = _dictionary[item.LogicalName];
                entityInformation.Schemaname = item.SchemaName;
                entityInformation.ObjectTypeCode = item.ObjectTypeCode;
                entityInformation.DisplayName = item.DisplayName;
                entityInformation.IsAssociation = item.IsIntersect ?? false;
                entityInformation.IsActivity = item.IsActivity ?? false;
                entityInformation.IsCustom = item.IsCustomEntity ?? false;
                entityInformation.IsBpf = item.IsBPFEntity ?? false;
                entityInformation.CollectionName = item.LogicalCollectionName;
                // Recomputed from configuration alone, which replaces a true value set by an
                // IsExcluded element in the XML.
                entityInformation.IsExcluded = Config.Configuration.ExcludedEntities.Contains(item.LogicalName);
                entityInformation.SetExcludedAttributes(Config.Configuration);
                entityInformation.PrimaryIdAttributeName = item.PrimaryIdAttribute;
            }
        }

        public static string GetDisplayName(string logicalName)
        {
            string displayName = null;
            if (Source.Contains(logicalName))
            {
                // Source is tried first, then Target. For example, a name missing from both, or
                // present without a label, returns the logical name itself.
                displayName = Source[logicalName]?.DisplayName?.UserLocalizedLabel?.Label;
            }

            if (string.IsNullOrWhiteSpace(displayName) && Target.Contains(logicalName))
            {
                displayName = Target[logicalName]?.DisplayName?.UserLocalizedLabel?.Label;
            }

            return string.IsNullOrWhiteSpace(displayName) ? logicalName : displayName;
        }

        public bool HasCloseEntity(string entityName)
        {
            // True when any entity's close settings name entityName as their KeyEntity.
            return _dictionary.Values.Any(item => item.CloseInformation?.KeyEntity == entityName);
        }
    }
}
