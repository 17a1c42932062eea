/*
 * Describes how one CRM entity should be handled during the copy, built either from an Entity
 * element of an XML description or from live EntityMetadata. Both constructors set EntityName
 * first, because the CloseInformation and excluded-attribute steps read it. Excluded attributes
 * come from the shared Config and can be recomputed later through SetExcludedAttributes.
 * CloseInformation holds the XML-defined settings used when a record of the entity is closed.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmToOnline.InformationEntities
{
    public class EntityInformation
    {
        public string[] VersionDifferentAttributes = Array.Empty<string>();
        public string EntityName;

        public string Schemaname;

        public Label DisplayName;

        public bool IsActivity;

        public bool IsCustom;

        public bool IsAssociation;

        public string[] RequiredAttributes = Array.Empty<string>();

        public List<string> ExtendedAttributes = new List<string>();

        public int? CreateOrder;

        public int? UpdateOrder;

        public int? CloseOrder;

        public bool CanHavePluginSteps = true;

        public bool IsAllowedInLookUp;

        public List<string> ExcludedAttributes = new List<string>();

        public bool IsUserEntity;

        public bool IsExcluded;

        public CloseInformation CloseInformation;

        public bool NotUpdateable;
        public string[] NotUpdateableAttributes = Array.Empty<string>();

        public string[] NotCreatableAttributes = Array.Empty<string>();

        public string[] ModifyAttributesInCreate = Array.Empty<string>();

        public string[] DoNotScramble = Array.Empty<string>();

        public bool IsExperimental;

        public string[] ReducedAttributes = Array.Empty<string>();

        public int? ObjectTypeCode;

        public bool IsBpf;

        public string CollectionName;

        public string PrimaryIdAttributeName;

        public int MinimumCrmVersion = 5;

        public EntityInformation(XElement element, Config configuration)
        {
            // A missing EntityName attribute leaves the name null, so nothing is found in
            // configuration lookups for it.
            EntityName = element.Attributes(nameof(EntityName)).FirstOrDefault()?.Value;
            // Descendants searches the whole subtree and takes the first match, so a missing or
            // non-integer value such as "abc" yields null.
            CreateOrder = int.TryParse(element.Descendants(nameof(CreateOrder)).FirstOrDefault()?.Value, out var createOrder) ? createOrder : (int?)null;
            UpdateOrder = int.TryParse(element.Descendants(nameof(UpdateOrder)).FirstOrDefault()?.Value, out var updateOrder) ? updateOrder : (int?)null;
            CloseOrder = int.TryParse(element.Descendants(nameof(CloseOrder)).FirstOrDefault()?.Value, out var closeOrder) ? closeOrder : (int?)null;
            // These flags depend only on the element being present, so
            // <IsUserEntity>false</IsUserEntity> still sets the flag to true.
            IsAllowedInLookUp = element.Descendants(nameof(IsAllowedInLookUp)).Any();
            IsUserEntity = element.Descendants(nameof(IsUserEntity)).Any();
            // True unless the value parses as false: a missing element, or text such as "no",
            // keeps true, and "False" turns it off.
            CanHavePluginSteps = !bool.TryParse(element.Descendants(nameof(CanHavePluginSteps)).FirstOrDefault()?.Value, out var canHavePluginSteps) || canHavePluginSteps;
            NotUpdateable = element.Descendants(nameof(NotUpdateable)).Any();

            // Each list reads the Attribute children of the first matching container and falls
            // back to empty, so these fields are never null.
            VersionDifferentAttributes = element.Descendants(nameof(VersionDifferentAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            RequiredAttributes = element.Descendants(nameof(RequiredAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            ExtendedAttributes = element.Descendants(nameof(ExtendedAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToList() ?? new List<string>();
            NotCreatableAttributes = element.Descendants(nameof(NotCreatableAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            NotUpdateableAttributes = element.Descendants(nameof(NotUpdateableAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            ModifyAttributesInCreate = element.Descendants(nameof(ModifyAttributesInCreate)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            ReducedAttributes = element.Descendants(nameof(ReducedAttributes)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();
            DoNotScramble = element.Descendants(nameof(DoNotScramble)).FirstOrDefault()?.Descendants("Attribute").Select(e => e.Value).ToArray() ?? Array.Empty<string>();

            // EntityName is already set at this point, and it becomes CloseInformation.Close.
            CloseInformation = element.Descendants("CloseInformation").Any() ? new CloseInformation(EntityName, element.Descendants("CloseInformation").First()) : null;
            // Excluded either by the configured entity list or by an IsExcluded marker element in
            // the XML.
            IsExcluded = configuration.ExcludedEntities.Contains(EntityName) || element.Descendants(nameof(IsExcluded)).Any();
            SetExcludedAttributes(configuration);

            IsExperimental = element.Descendants(nameof(IsExperimental)).Any();

            // Defaults to 5 when the element is missing or not an integer.
            MinimumCrmVersion = int.TryParse(element.Descendants(nameof(MinimumCrmVersion)).FirstOrDefault()?.Value, out var minimumCrmVersion) ? minimumCrmVersion : 5;
        }

        public EntityInformation(EntityMetadata metadata, Config configuration)
        {
            EntityName = metadata.LogicalName;
            Schemaname = metadata.SchemaName;
            CollectionName = metadata.LogicalCollectionName;
            ObjectTypeCode = metadata.ObjectTypeCode;
            IsBpf = metadata.IsBPFEntity ?? false;
            // Custom entities get order 0 for create and update; all others keep null orders here.
            // Flags such as IsActivity stay false until UpdateMetadata fills them.
            if (metadata.IsCustomEntity ?? false)
            {
                CreateOrder = 0;
                UpdateOrder = 0;
            }

            IsExcluded = configuration.ExcludedEntities.Contains(EntityName);
            SetExcludedAttributes(configuration);
        }

        /// <summary>
        /// Clearing first lets this run again after configuration changes without piling up
        /// entries. Wildcard "*" entries come first, then entity-specific ones; nothing removes
        /// duplicates between the two.
        /// </summary>
        public void SetExcludedAttributes(Config configuration)
        {
            ExcludedAttributes.Clear();
            if (configuration.ExcludedAttributes.Contains("*"))
            {
                ExcludedAttributes.AddRange(configuration.ExcludedAttributes["*"]);
            }
            if (EntityName != null && configuration.ExcludedAttributes.Contains(EntityName))
            {
                ExcludedAttributes.AddRange(configuration.ExcludedAttributes[EntityName]);
            }
        }

        public string GetRestCollectionName()
        {
            // Reads the global source credentials, not anything on this entity. When
            // SourceCredentials is null, the lifted comparison is false and the version check is
            // skipped.
            if (Config.Configuration.SourceCredentials?.Version.Major < 8)
            {
                // For example, Schemaname "Account" gives "AccountSet".
                return $"{ Schemaname }Set";
            }

            // Falls back to the logical name when no collection name is known, as for entities
            // built from XML before UpdateMetadata runs.
            return CollectionName ?? EntityName;
        }
    }

    public class CloseInformation
    {
        public string Close;

        public string KeyEntity;

        public string KeyEntityAttributeName;

        public string PlugInParameterName;

        public bool NeedCloseModified;

        public CloseInformation(string entityName, XElement closeInformation)
        {
            Close = entityName;
            KeyEntity = closeInformation.Attribute(nameof(KeyEntity))?.Value;
            PlugInParameterName = closeInformation.Attribute(nameof(PlugInParameterName))?.Value;
            // With KeyEntity "incident" and no explicit attribute, this gives "incidentid". If
            // KeyEntity is missing, it gives just "id".
            KeyEntityAttributeName = closeInformation.Attribute(nameof(KeyEntityAttributeName))?.Value ?? KeyEntity + "id";
            // TryParse writes false on failure, so a missing or unparseable value leaves
            // NeedCloseModified false.
            bool.TryParse(closeInformation.Attribute(nameof(NeedCloseModified))?.Value, out NeedCloseModified);
        }
    }
}
