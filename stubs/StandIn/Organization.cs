// Stands in for a Dynamics CRM organization, the server behind a CrmServiceClient, which can't be had here:
// an in-memory store of records loaded from an organization file (JSON), answering the requests of the program
// from that data. One organization per file, shared by every client of its Url; nothing is written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmToOnline.StandIn
{
    /// <summary>
    ///     An in-memory CRM organization of the CRM stand-in.
    /// </summary>
    /// <remarks>
    ///     The organization file holds <c>version</c>, <c>dataEncryption</c>, <c>user</c> (the calling user),
    ///     <c>entities</c> and <c>manyToMany</c> (see <see cref="OrganizationMetadata" />) or <c>metadataFrom</c> (the file
    ///     whose metadata this one shares, its own <c>entities</c> merged into it), and <c>records</c> per entity, typed by
    ///     the metadata: a lookup is <c>"id"</c> (first target) or <c>"entity:id"</c>, an option set an int, a date an ISO
    ///     string; a privilege's name stands for its id. Records get the stamps, owner and default state of a create at
    ///     <c>created</c> (default 2020-01-01). The privilege records and the message filters of the SDK messages follow
    ///     from the metadata, and a role with the System Administrator template holds every privilege at global depth.
    /// </remarks>
    internal sealed partial class Organization
    {
        /// <summary>The role template of the System Administrator role.</summary>
        public static readonly Guid AdminRoleTemplateId = new Guid("627090ff-40a3-4053-8790-584edc5be201");

        /// <summary>The systemuser id that carries the CrmToOnline plug-in parameters in a create or update.</summary>
        public static readonly Guid PlugInParameterRecordId = new Guid("5770C8EC-725C-E511-8A02-00155D001B38");

        private const int InvalidArgument = unchecked((int)0x80040203);
        private const int ObjectDoesNotExist = unchecked((int)0x80040217);
        private const int DuplicateRecord = unchecked((int)0x80040237);
        private const int EntityDoesNotExist = unchecked((int)0x80041102);

        private static readonly Dictionary<string, Organization> Opened = new Dictionary<string, Organization>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private Dictionary<string, Dictionary<Guid, Entity>> _tables = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>The metadata of the organization.</summary>
        public OrganizationMetadata Metadata { get; }

        /// <summary>The CRM version that RetrieveVersion answers.</summary>
        public string Version { get; }

        /// <summary>Whether data encryption is active.</summary>
        public bool DataEncryption { get; }

        /// <summary>The calling user of every login.</summary>
        public Guid UserId { get; }

        /// <summary>
        ///     The organization file of a Url: in the folder named by CRM_STANDIN_ORGS, else <c>orgs</c> beside this assembly;
        ///     named by the Url's host and path, lowercased, '/' turned into '_' (http://localhost/source -> localhost_source.json).
        /// </summary>
        public static string FilePath(Uri url)
        {
            var folder = Environment.GetEnvironmentVariable("CRM_STANDIN_ORGS");
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Path.GetDirectoryName(typeof(Organization).Assembly.Location) ?? ".", "orgs");
            }
            var name = (url.Host + url.AbsolutePath).TrimEnd('/').Replace('/', '_').ToLowerInvariant() + ".json";
            return Path.GetFullPath(Path.Combine(folder, name));
        }

        /// <summary>The organization of a Url, loaded at its first use.</summary>
        /// <exception cref="FileNotFoundException">No organization file for the Url.</exception>
        public static Organization Open(Uri url)
        {
            var path = FilePath(url);
            lock (Opened)
            {
                if (!Opened.TryGetValue(path, out var organization))
                {
                    Opened[path] = organization = new Organization(path);
                }
                return organization;
            }
        }

        private Organization(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"No CRM organization answers at this address (no organization file {path}).", path);
            }
            var file = Read(path);
            var metadataFile = file;
            if (file["metadataFrom"] != null)
            {
                metadataFile = Read(Path.Combine(Path.GetDirectoryName(path) ?? ".", (string)file["metadataFrom"]));
                metadataFile.Merge(new JObject { ["entities"] = file["entities"] ?? new JObject() });
            }
            Metadata = OrganizationMetadata.Build((JObject)metadataFile["entities"], (JObject)metadataFile["manyToMany"]);
            Version = (string)file["version"] ?? "9.2.0.0";
            DataEncryption = (bool?)file["dataEncryption"] ?? false;
            UserId = Guid.Parse((string)file["user"]);
            var created = ReadDate((string)file["created"] ?? "2020-01-01T00:00:00Z");

            foreach (var table in ((JObject)file["records"] ?? new JObject()).Properties())
            {
                var metadata = Metadata.Find(table.Name) ?? throw new InvalidDataException($"{path}: records of entity {table.Name}, which the metadata lacks.");
                foreach (var json in table.Value.Children<JObject>())
                {
                    var record = new Entity(table.Name);
                    foreach (var property in json.Properties())
                    {
                        record[property.Name] = ReadValue(path, table.Name, property.Name, property.Value);
                    }
                    record.Id = record.GetAttributeValue<Guid?>(metadata.PrimaryIdAttribute) ?? Guid.NewGuid();
                    record[metadata.PrimaryIdAttribute] = record.Id;
                    Stamp(record, UserId, created, true);
                    Table(table.Name)[record.Id] = record;
                }
            }
            AddSystemRecords();
        }

        private static JObject Read(string path)
        {
            using (var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private static DateTime ReadDate(string text) =>
            DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        private object ReadValue(string path, string entityName, string attributeName, JToken token)
        {
            var attribute = Metadata.Attribute(entityName, attributeName)
                            ?? throw new InvalidDataException($"{path}: {entityName}.{attributeName} is not in the metadata.");
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            switch (attribute.AttributeType)
            {
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.PartyList:
                    var text = (string)token;
                    var colon = text.IndexOf(':');
                    return new EntityReference(colon > 0 ? text.Substring(0, colon) : ((LookupAttributeMetadata)attribute).Targets[0], ReadId(text.Substring(colon + 1)));
                case AttributeTypeCode.Uniqueidentifier:
                    return ReadId((string)token);
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    return new OptionSetValue((int)token);
                case AttributeTypeCode.Money:
                    return new Money((decimal)token);
                case AttributeTypeCode.Integer:
                    return (int)token;
                case AttributeTypeCode.BigInt:
                    return (long)token;
                case AttributeTypeCode.Decimal:
                    return (decimal)token;
                case AttributeTypeCode.Double:
                    return (double)token;
                case AttributeTypeCode.Boolean:
                    return (bool)token;
                case AttributeTypeCode.DateTime:
                    return ReadDate((string)token);
                default:
                    return (string)token;
            }
        }

        private static Guid ReadId(string text) => Guid.TryParse(text, out var id) ? id : OrganizationMetadata.PrivilegeId(text);

        /// <summary>
        ///     The records that follow from the metadata: a message filter of each SDK message for each entity, the
        ///     privileges, and every privilege at global depth for the System Administrator roles.
        /// </summary>
        private void AddSystemRecords()
        {
            // Every SDK message gets a filter for every entity that is not an intersect, whereas
            // in Dynamics CRM a message has filters only for the entities that support it.
            foreach (var message in Metadata.Find("sdkmessagefilter") == null ? new Entity[0] : Table("sdkmessage").Values.ToArray())
            {
                foreach (var entity in Metadata.Entities.Where(entity => entity.IsIntersect != true))
                {
                    var filter = NewRecord("sdkmessagefilter", OrganizationMetadata.NameGuid($"{message.Id}.{entity.LogicalName}"));
                    filter["primaryobjecttypecode"] = entity.LogicalName;
                    filter["sdkmessageid"] = message.ToEntityReference();
                    Put(filter);
                }
            }
            if (Metadata.Find("privilege") == null)
            {
                return;
            }
            var privileges = Metadata.Entities.SelectMany(entity => entity.Privileges).ToList();
            foreach (var privilege in privileges)
            {
                var record = NewRecord("privilege", privilege.PrivilegeId);
                record["name"] = privilege.Name;
                record["canbebasic"] = privilege.CanBeBasic;
                record["canbelocal"] = privilege.CanBeLocal;
                record["canbedeep"] = privilege.CanBeDeep;
                record["canbeglobal"] = privilege.CanBeGlobal;
                Put(record);
            }
            var adminRoles = Table("role").Values.Where(role => role.GetAttributeValue<EntityReference>("roletemplateid")?.Id == AdminRoleTemplateId).ToList();
            if (Metadata.Find("roleprivileges") == null)
            {
                return;
            }
            foreach (var role in adminRoles)
            {
                foreach (var privilege in privileges)
                {
                    var record = NewRecord("roleprivileges", OrganizationMetadata.NameGuid($"{role.Id}.{privilege.PrivilegeId}"));
                    record["roleid"] = role.Id;
                    record["privilegeid"] = privilege.PrivilegeId;
                    record["privilegedepthmask"] = 8;
                    Put(record);
                }
            }
        }

        #region Store

        private Dictionary<Guid, Entity> Table(string entityName)
        {
            if (!_tables.TryGetValue(entityName, out var table))
            {
                _tables[entityName] = table = new Dictionary<Guid, Entity>();
            }
            return table;
        }

        /// <summary>The stored record, or null. Stored records are never changed, only replaced.</summary>
        private Entity Find(string entityName, Guid id) =>
            entityName != null && _tables.TryGetValue(entityName, out var table) && table.TryGetValue(id, out var record) ? record : null;

        private Entity Find(EntityReference reference) =>
            Find(reference?.LogicalName, reference?.Id ?? Guid.Empty)
            ?? throw Fault($"{reference?.LogicalName} With Id = {reference?.Id} Does Not Exist", ObjectDoesNotExist);

        private void Put(Entity record) => Table(record.LogicalName)[record.Id] = record;

        /// <summary>A new record with its primary id set.</summary>
        private Entity NewRecord(string entityName, Guid? id = null)
        {
            var record = new Entity(entityName, id ?? Guid.NewGuid());
            record[Metadata.Find(entityName)?.PrimaryIdAttribute ?? entityName + "id"] = record.Id;
            return record;
        }

        /// <summary>A copy of a record, whose values can be changed without touching the stored one.</summary>
        private static Entity CopyOf(Entity record)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
            {
                copy[attribute.Key] = Copy(attribute.Value);
            }
            return copy;
        }

        private static object Copy(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
                case OptionSetValue option:
                    return new OptionSetValue(option.Value);
                case Money money:
                    return new Money(money.Value);
                case OptionSetValueCollection options:
                    return new OptionSetValueCollection(options.Select(option => new OptionSetValue(option.Value)).ToList());
                case EntityCollection collection:
                    return new EntityCollection(collection.Entities.Select(CopyOf).ToList()) { EntityName = collection.EntityName };
                case DateTime date:
                    return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
                default:
                    return value;
            }
        }

        private Dictionary<string, Dictionary<Guid, Entity>> Snapshot() =>
            _tables.ToDictionary(table => table.Key, table => new Dictionary<Guid, Entity>(table.Value));

        /// <summary>
        ///     Sets the create stamps that <paramref name="record" /> lacks (createdon, createdby, ownerid, owningbusinessunit,
        ///     default state and status, a role's root role) and modifiedon/modifiedby.
        /// </summary>
        private void Stamp(Entity record, Guid callerId, DateTime now, bool create, ICollection<string> given = null)
        {
            var user = new EntityReference("systemuser", callerId);
            void Fill(string attributeName, object value)
            {
                if (Metadata.Attribute(record.LogicalName, attributeName) != null && !(given ?? record.Attributes.Keys).Contains(attributeName) && value != null)
                {
                    record[attributeName] = value;
                }
            }
            if (create)
            {
                Fill("createdon", now);
                Fill("createdby", user);
                Fill("ownerid", user);
                Fill("owningbusinessunit", Copy(Find("systemuser", callerId)?.GetAttributeValue<EntityReference>("businessunitid")));
                Fill("parentrootroleid", record.LogicalName == "role" ? new EntityReference("role", record.Id) : null);
                Fill("statecode", DefaultState(record.LogicalName));
                var state = record.GetAttributeValue<OptionSetValue>("statecode");
                Fill("statuscode", state == null ? null : DefaultStatus(record.LogicalName, state.Value));
            }
            Fill("modifiedon", create ? record.GetAttributeValue<DateTime?>("createdon") ?? now : now);
            Fill("modifiedby", user);
        }

        private OptionSetValue DefaultState(string entityName) =>
            Metadata.Attribute(entityName, "statecode") is StateAttributeMetadata state ? new OptionSetValue(state.DefaultFormValue ?? 0) : null;

        private OptionSetValue DefaultStatus(string entityName, int state) =>
            (Metadata.Attribute(entityName, "statecode") as StateAttributeMetadata)?.OptionSet.Options.OfType<StateOptionMetadata>()
            .Where(option => option.Value == state && option.DefaultStatus.HasValue)
            .Select(option => new OptionSetValue(option.DefaultStatus.Value))
            .FirstOrDefault();

        #endregion

        /// <summary>A fault as the organization service sends it.</summary>
        public static FaultException<OrganizationServiceFault> Fault(string message, int errorCode = InvalidArgument) =>
            Fault(new OrganizationServiceFault { ErrorCode = errorCode, Message = message });

        private static FaultException<OrganizationServiceFault> Fault(OrganizationServiceFault fault)
        {
            fault.Timestamp = DateTime.UtcNow;
            fault.TraceText = fault.TraceText ?? "CRM stand-in: " + fault.Message;
            return new FaultException<OrganizationServiceFault>(fault, new FaultReason(fault.Message));
        }
    }
}
