// Stands in for the metadata of a Dynamics CRM organization (what RetrieveAllEntities and RetrieveEntity answer).
// Built as the real Microsoft.Xrm.Sdk.Metadata classes from the "entities" and "manyToMany" sections of an
// organization file of the CRM stand-in; read-only members are set by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json.Linq;

namespace CrmToOnline.StandIn
{
    /// <summary>
    ///     The entity metadata of one organization of the CRM stand-in.
    /// </summary>
    /// <remarks>
    ///     An entity is declared as <c>"name": { "otc": 1, "name": "fullname", "attributes": { "attr": "Type args" } }</c>.
    ///     Defaults keep the file small: primary id <c>&lt;entity&gt;id</c> (<c>activityid</c> for an activity), primary name <c>name</c> when declared,
    ///     ownership <c>user</c> (<c>org</c> and <c>none</c> too), the stamps createdon/modifiedon/createdby/modifiedby
    ///     (and ownerid/owningbusinessunit for user ownership), statecode/statuscode Active/Inactive (<c>"state"</c> and
    ///     <c>"status"</c> as <c>"value=Label:defaultStatus"</c> / <c>"value=Label:state"</c>, <c>false</c> for none),
    ///     a name with '_' is custom, every flag true, labels in 1033.
    ///     Attribute types are the <see cref="AttributeTypeCode" /> names: <c>String 160</c>, <c>Memo 2000</c>,
    ///     <c>Picklist 1=Hot 2=Cold</c>, <c>Lookup account</c>, <c>Customer account contact</c>, <c>Owner</c>, ...
    ///     1:N relationships follow from the lookups (<c>referenced_referencing_attribute</c>); an N:N relationship is
    ///     <c>"schemaname": "intersectentity entity1 entity2"</c>, its intersect entity holds both primary ids.
    /// </remarks>
    internal sealed class OrganizationMetadata
    {
        /// <summary>The language of every label.</summary>
        public const int LanguageCode = 1033;

        private readonly Dictionary<string, EntityMetadata> _entities = new Dictionary<string, EntityMetadata>();
        private readonly Dictionary<string, Dictionary<string, AttributeMetadata>> _attributes = new Dictionary<string, Dictionary<string, AttributeMetadata>>();
        private readonly Dictionary<string, ManyToManyRelationshipMetadata> _manyToMany = new Dictionary<string, ManyToManyRelationshipMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>All entities, in the order of the file.</summary>
        public EntityMetadata[] Entities => _entities.Values.ToArray();

        /// <summary>The entity's metadata, or null.</summary>
        public EntityMetadata Find(string logicalName) =>
            logicalName != null && _entities.TryGetValue(logicalName, out var metadata) ? metadata : null;

        /// <summary>The attribute's metadata, or null.</summary>
        public AttributeMetadata Attribute(string entityName, string attributeName) =>
            attributeName != null && _attributes.TryGetValue(entityName ?? "", out var attributes) && attributes.TryGetValue(attributeName, out var metadata) ? metadata : null;

        /// <summary>The N:N relationship with this schema name, or null.</summary>
        public ManyToManyRelationshipMetadata ManyToMany(string schemaName) =>
            schemaName != null && _manyToMany.TryGetValue(schemaName, out var metadata) ? metadata : null;

        /// <summary>The logical name of an object type code, or null.</summary>
        public string EntityName(int objectTypeCode) => _entities.Values.FirstOrDefault(e => e.ObjectTypeCode == objectTypeCode)?.LogicalName;

        /// <summary>The id of a privilege: derived from its name, so the same in every organization.</summary>
        public static Guid PrivilegeId(string privilegeName) => NameGuid("privilege:" + privilegeName);

        /// <summary>A Guid derived from a name.</summary>
        public static Guid NameGuid(string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
            }
        }

        /// <summary>A label in <see cref="LanguageCode" />, with its user localized label.</summary>
        public static Label Label(string text)
        {
            var label = new LocalizedLabel(text, LanguageCode);
            // Each label holds a single localized label in 1033. An organization with more
            // languages enabled returns one localized label per language.
            return new Label(label, new[] { label });
        }

        /// <summary>Sets a property, whatever its setter's access.</summary>
        public static T Set<T>(T target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target, value);
            return target;
        }

        /// <summary>Builds the metadata from the "entities" and "manyToMany" sections of an organization file.</summary>
        public static OrganizationMetadata Build(JObject entities, JObject manyToMany)
        {
            var specs = (entities ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (JObject)p.Value.DeepClone());
            var relationships = (manyToMany ?? new JObject()).Properties()
                .Select(p => (schema: p.Name, parts: ((string)p.Value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                .ToList();
            foreach (var (_, parts) in relationships)
            {
                // The intersect entity: both primary ids, merged into what the file declares of it.
                if (!specs.TryGetValue(parts[0], out var intersect))
                {
                    specs[parts[0]] = intersect = new JObject();
                }
                intersect["own"] = "none";
                intersect["state"] = false;
                intersect["intersect"] = true;
                var attributes = (JObject)(intersect["attributes"] ?? (intersect["attributes"] = new JObject()));
                attributes[PrimaryId(parts[1], specs)] = "Uniqueidentifier";
                attributes[PrimaryId(parts[2], specs)] = "Uniqueidentifier";
            }

            var result = new OrganizationMetadata();
            var nextTypeCode = 20000;
            foreach (var spec in specs)
            {
                result.AddEntity(spec.Key, spec.Value, specs, ref nextTypeCode);
            }
            result.AddOneToManyRelationships();
            foreach (var (schema, parts) in relationships)
            {
                var relationship = new ManyToManyRelationshipMetadata
                {
                    SchemaName = schema,
                    IntersectEntityName = parts[0],
                    Entity1LogicalName = parts[1],
                    Entity1IntersectAttribute = PrimaryId(parts[1], specs),
                    Entity2LogicalName = parts[2],
                    Entity2IntersectAttribute = PrimaryId(parts[2], specs),
                    IsCustomRelationship = schema.Contains('_') && !schema.EndsWith("_association"),
                    IsCustomizable = new BooleanManagedProperty(true),
                    IsValidForAdvancedFind = true,
                    MetadataId = NameGuid("relationship:" + schema)
                };
                result._manyToMany[schema] = relationship;
                foreach (var entityName in parts.Skip(1).Distinct())
                {
                    var entity = result.Find(entityName);
                    if (entity != null)
                    {
                        Set(entity, nameof(EntityMetadata.ManyToManyRelationships), entity.ManyToManyRelationships.Concat(new[] { relationship }).ToArray());
                    }
                }
            }
            return result;
        }

        private static string PrimaryId(string entityName, Dictionary<string, JObject> specs) =>
            !specs.TryGetValue(entityName, out var spec) ? entityName + "id"
            : (string)spec["id"] ?? ((bool?)spec["activity"] == true ? "activityid" : entityName + "id");

        private void AddEntity(string name, JObject spec, Dictionary<string, JObject> specs, ref int nextTypeCode)
        {
            var ownership = (string)spec["own"] ?? "user";
            var isCustom = (bool?)spec["custom"] ?? name.Contains('_');
            var primaryId = PrimaryId(name, specs);
            var declared = ((JObject)spec["attributes"] ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            var primaryName = (string)spec["name"] ?? (declared.ContainsKey("name") ? "name" : null);

            var specifications = new Dictionary<string, string> { [primaryId] = "Uniqueidentifier" };
            if (ownership != "none")
            {
                specifications["createdon"] = specifications["modifiedon"] = "DateTime";
                specifications["createdby"] = specifications["modifiedby"] = "Lookup systemuser";
            }
            if (ownership == "user")
            {
                specifications["ownerid"] = "Owner";
                specifications["owningbusinessunit"] = "Lookup businessunit";
            }
            foreach (var attribute in declared)
            {
                specifications[attribute.Key] = attribute.Value;
            }

            var attributes = specifications.Select(a => NewAttribute(name, a.Key, a.Value, isCustom && a.Key == primaryId || a.Key.Contains('_'))).ToList();
            if (spec["state"]?.Type != JTokenType.Boolean || (bool)spec["state"])
            {
                attributes.Add(StateAttribute(name, (string)spec["state"] ?? "0=Active:1 1=Inactive:2"));
                attributes.Add(StatusAttribute(name, (string)spec["status"] ?? "1=Active:0 2=Inactive:1"));
            }
            foreach (var attribute in attributes)
            {
                Set(attribute, nameof(AttributeMetadata.IsPrimaryId), attribute.LogicalName == primaryId);
                Set(attribute, nameof(AttributeMetadata.IsPrimaryName), attribute.LogicalName == primaryName);
            }

            var entity = new EntityMetadata
            {
                LogicalName = name,
                SchemaName = (string)spec["schema"] ?? name,
                LogicalCollectionName = name + "s",
                EntitySetName = name + "s",
                DisplayName = Label((string)spec["label"] ?? name),
                DisplayCollectionName = Label((string)spec["label"] ?? name),
                OwnershipType = ownership == "user" ? OwnershipTypes.UserOwned : ownership == "org" ? OwnershipTypes.OrganizationOwned : OwnershipTypes.None,
                IsActivity = (bool?)spec["activity"] ?? false,
                IsBPFEntity = (bool?)spec["bpf"] ?? false,
                AutoCreateAccessTeams = (bool?)spec["accessTeams"] ?? false,
                IsCustomizable = new BooleanManagedProperty(true),
                IsAuditEnabled = new BooleanManagedProperty(true),
                MetadataId = NameGuid("entity:" + name)
            };
            // An entity without "otc" gets the next code from 20000 upward, in the order of the
            // file. The Dynamics service numbers custom entities from 10000.
            Set(entity, nameof(EntityMetadata.ObjectTypeCode), (int?)spec["otc"] ?? nextTypeCode++);
            Set(entity, nameof(EntityMetadata.PrimaryIdAttribute), primaryId);
            Set(entity, nameof(EntityMetadata.PrimaryNameAttribute), primaryName);
            Set(entity, nameof(EntityMetadata.IsCustomEntity), isCustom);
            Set(entity, nameof(EntityMetadata.IsIntersect), (bool?)spec["intersect"] ?? false);
            Set(entity, nameof(EntityMetadata.Attributes), attributes.ToArray());
            Set(entity, nameof(EntityMetadata.Privileges), ownership == "none" ? new SecurityPrivilegeMetadata[0] : Privileges(entity.SchemaName, ownership == "user"));
            Set(entity, nameof(EntityMetadata.OneToManyRelationships), new OneToManyRelationshipMetadata[0]);
            Set(entity, nameof(EntityMetadata.ManyToOneRelationships), new OneToManyRelationshipMetadata[0]);
            Set(entity, nameof(EntityMetadata.ManyToManyRelationships), new ManyToManyRelationshipMetadata[0]);
            _entities[name] = entity;
            _attributes[name] = attributes.ToDictionary(a => a.LogicalName, a => a);
        }

        private static SecurityPrivilegeMetadata[] Privileges(string schemaName, bool userOwned) =>
            Enum.GetValues(typeof(PrivilegeType)).Cast<PrivilegeType>()
                .Where(type => type != PrivilegeType.None && (userOwned || type != PrivilegeType.Assign && type != PrivilegeType.Share))
                .Select(type =>
                {
                    var privilege = (SecurityPrivilegeMetadata)Activator.CreateInstance(typeof(SecurityPrivilegeMetadata), true);
                    var name = $"prv{type}{schemaName}";
                    Set(privilege, nameof(SecurityPrivilegeMetadata.Name), name);
                    Set(privilege, nameof(SecurityPrivilegeMetadata.PrivilegeId), PrivilegeId(name));
                    Set(privilege, nameof(SecurityPrivilegeMetadata.PrivilegeType), type);
                    Set(privilege, nameof(SecurityPrivilegeMetadata.CanBeBasic), userOwned);
                    Set(privilege, nameof(SecurityPrivilegeMetadata.CanBeLocal), userOwned);
                    Set(privilege, nameof(SecurityPrivilegeMetadata.CanBeDeep), userOwned);
                    Set(privilege, nameof(SecurityPrivilegeMetadata.CanBeGlobal), true);
                    return privilege;
                })
                .ToArray();

        private static AttributeMetadata NewAttribute(string entityName, string name, string specification, bool isCustom)
        {
            var args = specification.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var type = (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), args[0], true);
            int Length(int fallback) => args.Length > 1 ? int.Parse(args[1]) : fallback;
            AttributeMetadata attribute;
            switch (type)
            {
                case AttributeTypeCode.String:
                    attribute = new StringAttributeMetadata { MaxLength = Length(100), Format = StringFormat.Text };
                    break;
                case AttributeTypeCode.Memo:
                    attribute = new MemoAttributeMetadata { MaxLength = Length(2000), Format = StringFormat.TextArea };
                    break;
                case AttributeTypeCode.Integer:
                    attribute = new IntegerAttributeMetadata { MinValue = int.MinValue, MaxValue = int.MaxValue, Format = IntegerFormat.None };
                    break;
                case AttributeTypeCode.BigInt:
                    attribute = Set(Set(new BigIntAttributeMetadata(), "MinValue", (long?)long.MinValue), "MaxValue", (long?)long.MaxValue);
                    break;
                case AttributeTypeCode.Decimal:
                    attribute = new DecimalAttributeMetadata { MinValue = -100000000000m, MaxValue = 100000000000m, Precision = 2 };
                    break;
                case AttributeTypeCode.Double:
                    attribute = new DoubleAttributeMetadata { MinValue = -100000000000d, MaxValue = 100000000000d, Precision = 2 };
                    break;
                case AttributeTypeCode.Money:
                    attribute = new MoneyAttributeMetadata { MinValue = -922337203685477d, MaxValue = 922337203685477d, Precision = 2 };
                    break;
                case AttributeTypeCode.Boolean:
                    attribute = new BooleanAttributeMetadata(new BooleanOptionSetMetadata(
                        new OptionMetadata(Label("Yes"), 1), new OptionMetadata(Label("No"), 0))) { DefaultValue = false };
                    break;
                case AttributeTypeCode.DateTime:
                    attribute = new DateTimeAttributeMetadata(DateTimeFormat.DateAndTime) { DateTimeBehavior = DateTimeBehavior.UserLocal };
                    break;
                case AttributeTypeCode.Picklist:
                    attribute = new PicklistAttributeMetadata { OptionSet = OptionSet(entityName + "_" + name, args.Skip(1).Select(option => Option(option, out _))) };
                    break;
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.PartyList:
                    attribute = new LookupAttributeMetadata { Targets = type == AttributeTypeCode.Owner ? new[] { "systemuser", "team" } : args.Skip(1).ToArray() };
                    break;
                case AttributeTypeCode.Uniqueidentifier:
                    attribute = new UniqueIdentifierAttributeMetadata();
                    break;
                case AttributeTypeCode.EntityName:
                    attribute = new EntityNameAttributeMetadata();
                    break;
                default:
                    attribute = new AttributeMetadata();
                    break;
            }
            return Describe(attribute, entityName, name, type, isCustom);
        }

        private static AttributeMetadata Describe(AttributeMetadata attribute, string entityName, string name, AttributeTypeCode type, bool isCustom)
        {
            attribute.LogicalName = attribute.SchemaName = name;
            attribute.DisplayName = Label(name);
            attribute.Description = Label(name);
            // Every attribute here is valid for create and update, and none is required. In the
            // Dynamics service, some attributes are not valid for update, for example the primary
            // id, createdon and modifiedon.
            attribute.IsValidForCreate = attribute.IsValidForUpdate = true;
            attribute.IsCustomizable = new BooleanManagedProperty(true);
            attribute.IsValidForAdvancedFind = new BooleanManagedProperty(true);
            attribute.RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None);
            attribute.MetadataId = NameGuid($"attribute:{entityName}.{name}");
            Set(attribute, nameof(AttributeMetadata.AttributeType), type);
            Set(attribute, nameof(AttributeMetadata.EntityLogicalName), entityName);
            Set(attribute, nameof(AttributeMetadata.IsValidForRead), true);
            Set(attribute, nameof(AttributeMetadata.IsCustomAttribute), isCustom);
            return attribute;
        }

        /// <summary>Parses <c>value[=Label][:number]</c>.</summary>
        private static OptionMetadata Option(string text, out int? number)
        {
            var parts = text.Split(':');
            number = parts.Length > 1 ? int.Parse(parts[1]) : (int?)null;
            var valueAndLabel = parts[0].Split('=');
            return new OptionMetadata(Label(valueAndLabel.Length > 1 ? valueAndLabel[1] : valueAndLabel[0]), int.Parse(valueAndLabel[0]));
        }

        private static OptionSetMetadata OptionSet(string name, IEnumerable<OptionMetadata> options)
        {
            var collection = new OptionMetadataCollection();
            collection.AddRange(options);
            return new OptionSetMetadata(collection) { Name = name, OptionSetType = OptionSetType.Picklist, IsGlobal = false, DisplayName = Label(name) };
        }

        private static AttributeMetadata StateAttribute(string entityName, string specification)
        {
            var options = specification.Split(' ').Select(text =>
            {
                var option = Option(text, out var defaultStatus);
                return (OptionMetadata)new StateOptionMetadata { Value = option.Value, Label = option.Label, DefaultStatus = defaultStatus };
            }).ToList();
            var attribute = new StateAttributeMetadata { OptionSet = OptionSet(entityName + "_statecode", options), DefaultFormValue = options[0].Value };
            attribute.OptionSet.OptionSetType = OptionSetType.State;
            return Describe(attribute, entityName, "statecode", AttributeTypeCode.State, false);
        }

        private static AttributeMetadata StatusAttribute(string entityName, string specification)
        {
            var options = specification.Split(' ').Select(text =>
            {
                var option = Option(text, out var state);
                return (OptionMetadata)new StatusOptionMetadata(option.Value.Value, state) { Label = option.Label };
            }).ToList();
            var attribute = new StatusAttributeMetadata { OptionSet = OptionSet(entityName + "_statuscode", options), DefaultFormValue = options[0].Value };
            attribute.OptionSet.OptionSetType = OptionSetType.Status;
            return Describe(attribute, entityName, "statuscode", AttributeTypeCode.Status, false);
        }

        private void AddOneToManyRelationships()
        {
            foreach (var entity in _entities.Values)
            {
                foreach (var lookup in entity.Attributes.OfType<LookupAttributeMetadata>())
                {
                    foreach (var target in lookup.Targets)
                    {
                        var referenced = Find(target);
                        var relationship = new OneToManyRelationshipMetadata
                        {
                            SchemaName = $"{target}_{entity.LogicalName}_{lookup.LogicalName}",
                            ReferencedEntity = target,
                            ReferencedAttribute = referenced?.PrimaryIdAttribute ?? target + "id",
                            ReferencingEntity = entity.LogicalName,
                            ReferencingAttribute = lookup.LogicalName,
                            IsCustomRelationship = lookup.IsCustomAttribute,
                            IsCustomizable = new BooleanManagedProperty(true),
                            IsValidForAdvancedFind = true,
                            MetadataId = NameGuid($"relationship:{target}.{entity.LogicalName}.{lookup.LogicalName}")
                        };
                        Set(entity, nameof(EntityMetadata.ManyToOneRelationships), entity.ManyToOneRelationships.Concat(new[] { relationship }).ToArray());
                        if (referenced != null)
                        {
                            Set(referenced, nameof(EntityMetadata.OneToManyRelationships), referenced.OneToManyRelationships.Concat(new[] { relationship }).ToArray());
                        }
                    }
                }
            }
        }
    }
}
