/*
 * Keeps a shared, lock-guarded list of pairs that link records in a source CRM organization to
 * their copies in a target organization, and uses it to rewrite entity references while records
 * are copied. The static Mapping instance loads saved pairs from the mapping XML file, plus the
 * user pairs, when it is built. Callers add pairs through Add as target records are created, and
 * SaveMapping writes every pair except the user pairs back to the file. Map and ReverseMap
 * translate references in either direction, and MapAttributesAndReferences builds a target record
 * from a source one. SetCallingUser must run before Map can fall back to a target user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Threading;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class RecordMappingCollection
    {
        /// <summary>
        /// Relative paths resolve against the process's current directory, not the executable's
        /// folder.
        /// </summary>
        private const string MappingFilePath = ".\\Configuration\\mapping.xml";
        private const string CounterFilePath = ".\\Configuration\\counter.xml";

        /// <summary>
        /// Shared instance that the reference-mapping methods also call into; building it loads the
        /// file synchronously through Reset.
        /// </summary>
        public static RecordMappingCollection Mapping = new RecordMappingCollection();
        /// <summary>
        /// Null until SetCallingUser runs, so before that Map turns unmapped systemuser references
        /// into null.
        /// </summary>
        private EntityReference _callingUser;

        /// <summary>
        /// Add and Reset take the write lock; Map, ReverseMap, the Contains methods and SaveMapping
        /// take the read lock.
        /// </summary>
        private readonly AsyncReaderWriterLock _mappingLock = new AsyncReaderWriterLock();
        public readonly List<RecordMapping> Mappings = new List<RecordMapping>();

        public UserMappingCollection UserMapping;

        public RecordMappingCollection()
        {
            // Blocks on Reset because a constructor cannot await.
            Reset().Wait();
        }

        public async Task Reset()
        {
            UserMapping = new UserMappingCollection();

            // The file is read before the lock is taken, so file access never holds up readers.
            List<RecordMapping> recordMappings = ReadMapping();
            using (await _mappingLock.WriteLockAsync())
            {
                // Pairs are appended to whatever Mappings already holds; Map then uses the first
                // match it finds.
                Mappings.AddRange(recordMappings);
                // User pairs share the list so Map and Contains see them, and SaveMapping filters
                // them out again.
                Mappings.AddRange(UserMapping.Mappings);
            }
        }

        public List<RecordMapping> ReadMapping()
        {
            var mappings = new List<RecordMapping>();

            // If there is no mapping file but a counter file exists, the counter file is renamed
            // to counter_yyyy-MM-ddTHHmmss.xml. In either case a missing mapping file yields an
            // empty list.
            if (File.Exists(MappingFilePath))
                using (FileStream fs = File.OpenRead(MappingFilePath))
                {
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    // Decoded as UTF-8, the same encoding SaveMapping writes.
                    XDocument fetch = XDocument.Parse(Encoding.UTF8.GetString(buffer));

                    foreach (XElement element in fetch.Descendants("EntityMapping"))
                    {
                        // A missing attribute yields null, which the whitespace check below then
                        // skips.
                        var sourceEntityName = element.Attribute("SourceEntityName")?.Value.ToLowerInvariant();
                        var targetEntityName = element.Attribute("TargetEntityName")?.Value.ToLowerInvariant();
                        // systemuser pairs come from UserMappingCollection, so any in the file are
                        // ignored.
                        if (sourceEntityName == "systemuser" || targetEntityName == "systemuser") continue;
                        if (string.IsNullOrWhiteSpace(sourceEntityName) || string.IsNullOrWhiteSpace(targetEntityName))
                            continue;

                        // Elements with a missing or unparsable id are skipped instead of failing
                        // the load.
                        if (!Guid.TryParse(element.Attribute("SourceId")?.Value, out Guid sourceId) ||
                            !Guid.TryParse(element.Attribute("TargetId")?.Value, out Guid targetId)) continue;

                        mappings.Add(new RecordMapping(sourceEntityName, targetEntityName, sourceId, targetId));
                    }
                }
            else if (File.Exists(CounterFilePath))
                File.Move(CounterFilePath, CounterFilePath.Replace(".xml", $"_{DateTime.Now:yyyy-MM-ddTHHmmss}.xml"));

            return mappings;
        }

        [CanBeNull]
        public async Task<EntityReference> Map(EntityReference reference, bool fallBackToCallingUser = true)
        {
            if (reference == null)
                return null;

            RecordMapping mapping;
            using (await _mappingLock.ReadLockAsync())
            {
                // Matches on the source logical name and id; the name comparison is ordinal and
                // case-sensitive.
                mapping = Mappings.Find(m => m.SourceEntityName == reference.LogicalName && m.SourceId == reference.Id);
            }

            // A pair whose target id is Guid.Empty yields null, and MapAttributesAndReferences
            // then drops that record.
            if (mapping?.ToEntityReference(Direction.Target) is EntityReference mappedReference)
                return mappedReference.Id == Guid.Empty ? null : mappedReference;

            // An unmapped systemuser goes to the calling user when fallBackToCallingUser is true;
            // any other unmapped reference comes back unchanged.
            return reference.LogicalName == "systemuser" & fallBackToCallingUser ? _callingUser : reference;
        }


        [NotNull]
        public async Task<EntityReference> ReverseMap(EntityReference reference)
        {
            RecordMapping mapping;
            using (await _mappingLock.ReadLockAsync())
            {
                // Takes the first pair whose target side matches; with no match the input is
                // returned as is.
                mapping = Mappings.FirstOrDefault(m => m.TargetEntityName == reference.LogicalName &&
                                                       m.TargetId == reference.Id);
            }

            return mapping?.ToEntityReference(Direction.Source) ?? reference;
        }

        [ItemCanBeNull]
        public async Task<bool> Contains(Guid id)
        {
            using (await _mappingLock.ReadLockAsync())
            {
                // Matches the id on either side of a pair, whatever its entity name.
                return Mappings.Any(m => m.SourceId == id || m.TargetId == id);
            }
        }

        [ItemCanBeNull]
        public async Task<bool> Contains(EntityReference reference)
        {
            using (await _mappingLock.ReadLockAsync())
            {
                // The entity name is checked only against the source side, but the id may match
                // either side.
                return Mappings.Any(m =>
                    m.SourceEntityName == reference.LogicalName && (m.SourceId == reference.Id || m.TargetId == reference.Id));
            }
        }


        [ItemCanBeNull]
        public async Task<bool> ContainsEntity(params string[] entityNames)
        {
            using (await _mappingLock.ReadLockAsync())
            {
                // An empty entityNames array gives false.
                return Mappings.Any(item => entityNames.Contains(item.SourceEntityName));
            }
        }

        public async Task Add(RecordMapping mapping)
        {
            using (await _mappingLock.WriteLockAsync())
            {
                // Removing first leaves one pair per source record, so a newer target id replaces
                // an older one.
                Mappings.RemoveAll(m => m.SourceId == mapping.SourceId && m.SourceEntityName == mapping.SourceEntityName);
                Mappings.Add(mapping);
            }
        }

        public async Task SaveMapping()
        {
            IEnumerable<RecordMapping> recordMappings;

            using (await _mappingLock.ReadLockAsync())
            {
                // ToList takes a snapshot, so the file is written after the lock is released.
                // Except also drops duplicate pairs under the four-field comparer.
                recordMappings = Mappings.Except(UserMapping.Mappings, new RecordMappingComparer()).ToList();
            }

            // The root records both organization addresses without a trailing slash; ReadMapping
            // does not read them back.
            var doc = new XDocument(
                new XElement("EntityMappings",
                    new XAttribute("source", Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    new XAttribute("target", Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    recordMappings.Select(mapping =>
                        new XElement("EntityMapping",
                            new XAttribute("SourceEntityName", mapping.SourceEntityName),
                            new XAttribute("TargetEntityName", mapping.TargetEntityName),
                            new XAttribute("SourceId", mapping.SourceId),
                            new XAttribute("TargetId", mapping.TargetId))
                    )
                ));

            // File.Create truncates an existing file before writing.
            using (FileStream fs = File.Create(MappingFilePath))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(doc.ToString());
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        [NotNull]
        public List<UserMapping> GetDisabledUser(Direction direction)
        {
            // Any shared flag counts here, while IsUserDisabled's HasFlag needs every flag in
            // direction. So for Source|Target, this lists users disabled in either direction, but
            // IsUserDisabled is true only if both flags are set.
            return UserMapping.Mappings.Where(m => (m.IsDisabled & direction) != 0).ToList();
        }

        public bool IsUserDisabled(Guid userId, Direction direction)
        {
            // An unknown user id gives false.
            return UserMapping[userId] is UserMapping user && user.IsDisabled.HasFlag(direction);
        }

        public async Task SetDisabledUser(CrmConnection source, CrmConnection target)
        {
            await UserMapping.SetDisabledUserMappings(source, target);
        }

        public async Task SetCallingUser(CrmConnection targetConnection)
        {
            _callingUser = new EntityReference("systemuser", await targetConnection.GetFallBackUser());
        }

        [ItemNotNull]
        public async Task<Entity> MapReferencesInRecordAttributes(Entity record)
        {
            // Changes are gathered first and applied after the loops, because assigning to record
            // while enumerating its Attributes would change the collection being enumerated.
            var changedReferences = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> attribute in record.Attributes.Where(a => a.Value is EntityCollection))
            {
                if (!(attribute.Value is EntityCollection collection))
                    continue;

                // Goes through the static Mapping instance, not this one.
                changedReferences[attribute.Key] = await Mapping.MapReferencesInCollectionRecordsAttributes(collection);
            }

            foreach (KeyValuePair<string, object> attribute in record.Attributes.Where(a =>
                a.Value is EntityReference))
            {
                if (!(attribute.Value is EntityReference reference))
                    continue;
                
                // References go through Configuration.MapEntityReference, not Map directly.
                changedReferences[attribute.Key] =
                    await Configuration.MapEntityReference(reference, true);
            }

            foreach (KeyValuePair<string, object> changedReference in changedReferences)
            {
                record[changedReference.Key] = changedReference.Value;
            }

            // The same record object is changed in place and returned.
            return record;
        }

        [ItemNotNull]
        public async Task<EntityCollection> MapReferencesInCollectionRecordsAttributes(EntityCollection collection)
        {
            // Every entity is mapped at once; each task changes only its own entity.
            Task<Entity>[] results = collection.Entities.Select(MapReferencesInRecordAttributes).ToArray();
            // WhenAll keeps the input order, so the new collection lists the entities in their
            // original order.
            return new EntityCollection(await Task.WhenAll(results));
        }

        [ItemCanBeNull]
        public async Task<Entity> MapAttributesAndReferences(Entity record, string targetEntityName,
            string sourcePrimaryAttributeName)
        {
            // Without a stored pair, Map returns the reference unchanged, so the target record
            // reuses the source id.
            EntityReference mappedReference = await Map(record.ToEntityReference());
            if (mappedReference == null)
                return null;

            var mappedRecord = new Entity(targetEntityName, mappedReference.Id);

            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                // Aliased values from linked entities are not copied.
                if (attribute.Value is AliasedValue)
                    continue;

                if (attribute.Key == sourcePrimaryAttributeName)
                    continue;

                // With fallBack false, a null name means the attribute has no target counterpart
                // and is dropped.
                string attributeName =
                    Configuration.MapAttribute(record.LogicalName, targetEntityName, attribute.Key, fallBack: false);
                if (attributeName == null)
                    continue;

                switch (attribute.Value)
                {
                    case EntityReference sourceReference:
                        mappedRecord[attributeName] = await Configuration.MapEntityReference(sourceReference, true);
                        break;
                    case EntityCollection sourceEntityCollection:
                        mappedRecord[attributeName] = await MapReferencesInCollectionRecordsAttributes(sourceEntityCollection);
                        break;
                    default:
                        mappedRecord[attributeName] = attribute.Value;
                        break;
                }
            }

            return mappedRecord;
        }
    }

    /// <summary>
    /// One source-to-target record pair, identified on each side by logical name and id.
    /// </summary>
    public class RecordMapping
    {
        public string SourceEntityName;
        public string TargetEntityName;
        public Guid SourceId;
        public Guid TargetId;

        public RecordMapping(string sourceEntityName, string targetEntityName, Guid sourceId,
            Guid targetId)
        {
            SourceEntityName = sourceEntityName;
            TargetEntityName = targetEntityName;
            SourceId = sourceId;
            TargetId = targetId;
        }

        [NotNull]
        public EntityReference ToEntityReference(Direction usage)
        {
            // Direction.Source selects the source side; any other value, including a combined
            // flag, selects the target side.
            return new EntityReference(usage == Direction.Source ? SourceEntityName : TargetEntityName,
                usage == Direction.Source ? SourceId : TargetId);
        }
    }

    /// <summary>
    /// Treats two pairs as equal when all four fields match; SaveMapping uses it to leave out user
    /// pairs.
    /// </summary>
    public class RecordMappingComparer : IEqualityComparer<RecordMapping>
    {
        public bool Equals(RecordMapping x, RecordMapping y)
        {
            // Exactly one null gives false; two nulls reach ReferenceEquals and give true.
            if (x == null ^ y == null)
                return false;

            if (ReferenceEquals(x, y))
                return true;

            return x.SourceEntityName == y.SourceEntityName && x.SourceId == y.SourceId &&
                   x.TargetEntityName == y.TargetEntityName && x.TargetId == y.TargetId;
        }

        public int GetHashCode(RecordMapping obj)
        {
            unchecked
            {
                // Null names hash as 0. Each field is folded in with multiplier 101, and unchecked
                // lets overflow wrap instead of throwing.
                var hashCode = 5353 + (obj.SourceEntityName?.GetHashCode() ?? 0);
                hashCode = (hashCode * 101 + obj.SourceId.GetHashCode()) * 101 + (obj.TargetEntityName?.GetHashCode() ?? 0);
                hashCode = hashCode * 101 + obj.TargetId.GetHashCode();

                return hashCode;
            }
        }
    }
}
