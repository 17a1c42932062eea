/*
 * Captures a snapshot of a CRM record for change tracking: its reference, an optional modified-on
 * time, its status, its owner and a filtered set of extra attributes. It can rebuild a sparse
 * Entity from that snapshot. Records usually enter through ChangeInformationCollection.AddRange,
 * which keys them by record id. ChangeInformationDictionary groups those collections by entity
 * name. MapRecord makes a copy that points at the mapped reference. Equality and hashing use only
 * the record reference, so two snapshots of the same record with different values compare equal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using static CrmToOnline.Config;

namespace CrmToOnline.InformationEntities
{
    public class ChangeInformation : IEquatable<ChangeInformation>
    {
        /// <summary>
        /// Starts empty and is replaced by the Entity constructors. The copy constructor assigns
        /// the source's dictionary instance instead of building a new one, so both snapshots see
        /// the same attributes.
        /// </summary>
        private readonly Dictionary<string, object> _extendedAttributes = new Dictionary<string, object>();
        /// <summary>
        /// Can be overridden per instance through the modifiedOnAttributeName constructor argument.
        /// The statuscode and ownerid names change only when copied from a source snapshot.
        /// </summary>
        private readonly string _modifiedOnAttributeName = "modifiedon";
        private readonly string _statusAttributeName = "statuscode";
        private readonly string _ownerAttributeName = "ownerid";
        #region Properties

        public EntityReference ItemReference { get; }

        public Guid Id => ItemReference?.Id ?? Guid.Empty;

        public string LogicalName => ItemReference?.LogicalName;

        public DateTime? ModifiedOn { get; set; }

        public OptionSetValue Status { get; private set; }

        public EntityReference OwnerId { get; private set; }

        /// <summary>
        /// Each read wraps the live dictionary in a new read-only view, so later changes to the
        /// underlying dictionary show through an existing view.
        /// </summary>
        public ReadOnlyDictionary<string, object> ExtendedAttributes => new ReadOnlyDictionary<string, object>(_extendedAttributes);

        #endregion

        /// <summary>
        /// Copies every captured value from source but binds them to another record. MapRecord uses
        /// it to move a snapshot onto a mapped reference.
        /// </summary>
        public ChangeInformation(ChangeInformation source, EntityReference itemReference)
        {
            ItemReference = itemReference;
            _extendedAttributes = source._extendedAttributes;
            Status = source.Status;
            _statusAttributeName = source._statusAttributeName;
            OwnerId = source.OwnerId;
            _ownerAttributeName = source._ownerAttributeName;
            ModifiedOn = source.ModifiedOn;
            _modifiedOnAttributeName = source._modifiedOnAttributeName;
        }

        /// <summary>
        /// Shared base for the public Entity constructors; a null attribute name keeps the default
        /// modifiedon. ModifiedOn stays null when the record lacks that attribute, and status and
        /// owner come back null when they are absent.
        /// </summary>
        private ChangeInformation(Entity record, string modifiedOnAttributeName = null)
        {
            _modifiedOnAttributeName = modifiedOnAttributeName ?? _modifiedOnAttributeName;
            ItemReference = record.ToEntityReference();
            if (record.Contains(_modifiedOnAttributeName))
            {
                ModifiedOn = record.GetAttributeValue<DateTime>(_modifiedOnAttributeName);
            }
            Status = record.GetAttributeValue<OptionSetValue>(_statusAttributeName);
            OwnerId = record.GetAttributeValue<EntityReference>(_ownerAttributeName);
        }

        public ChangeInformation(Entity record, IEnumerable<string> extendedAttributes, string modifiedOnAttributeName = null) : this(record, modifiedOnAttributeName)
        {
            // Keeps only the record attributes whose names are in extendedAttributes. Listed names
            // that the record does not contain are ignored.
            _extendedAttributes = record.Attributes
                .Where(n => extendedAttributes.Contains(n.Key))
                .ToDictionary(n => n.Key, n => n.Value);
        }

        public ChangeInformation(Entity record, EntityInformationCollection entityInformation, string modifiedOnAttributeName = null) : this(record, modifiedOnAttributeName)
        {
            // When entityInformation has no entry for this entity, the extended attributes stay
            // empty.
            if (entityInformation.Contains(record.LogicalName))
            {
                var extendedAttributes = entityInformation[record.LogicalName].ExtendedAttributes;
                _extendedAttributes = record.Attributes
                    .Where(n => extendedAttributes.Contains(n.Key))
                    .ToDictionary(n => n.Key, n => n.Value);
            }
        }

        /// <summary>
        /// Reference-only snapshot: ModifiedOn, Status and OwnerId stay null, and
        /// ExtendedAttributes stays empty.
        /// </summary>
        public ChangeInformation(EntityReference reference)
        {
            ItemReference = reference;
        }

        public async Task<ChangeInformation> MapRecord()
        {
            // Returns null when MapEntityReference yields no reference. Otherwise it returns a
            // copy bound to the mapped reference.
            var mappedReference = await Configuration.MapEntityReference(ItemReference, true, null);
            return mappedReference == null ? null : new ChangeInformation(this, mappedReference);
        }

        public T GetExtendedAttribute<T>(string attributeName)
        {
            // A missing name gives default(T). A stored value of another type makes the cast throw
            // InvalidCastException.
            return ExtendedAttributes.ContainsKey(attributeName) ? (T)ExtendedAttributes[attributeName] : default(T);
        }

        public Entity ToEntity()
        {
            // Writes only the values that were captured, so attributes that were never read are
            // absent from the result.
            var entity = new Entity(LogicalName, Id);
            if (ModifiedOn != null)
            {
                entity[_modifiedOnAttributeName] = ModifiedOn.Value;
            }

            if (Status != null)
            {
                entity[_statusAttributeName] = Status;
            }

            if (OwnerId != null)
            {
                entity[_ownerAttributeName] = OwnerId;
            }

            entity.Attributes.AddRange(ExtendedAttributes);

            return entity;
        }

        #region Equals

        public bool Equals(ChangeInformation other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(ItemReference, other.ItemReference);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type check, so an instance of a derived type never equals a plain
            // ChangeInformation through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ChangeInformation)obj);
        }

        public override int GetHashCode()
        {
            // A null reference hashes to 0, which matches Equals, where two null references
            // compare equal.
            return ItemReference?.GetHashCode() ?? 0;
        }
        #endregion
    }

    /// <summary>
    /// Holds snapshots keyed by record id. Because it is a ConcurrentDictionary, it can be filled
    /// from several threads.
    /// </summary>
    public class ChangeInformationCollection : ConcurrentDictionary<Guid, ChangeInformation>
    {
        private readonly EntityInformationCollection _entityInformation;

        public ChangeInformationCollection(IEnumerable<Entity> list, EntityInformationCollection entityInformation)
            : this(entityInformation)
        {
            AddRange(list);
        }

        public ChangeInformationCollection(EntityInformationCollection entityInformation)
        {
            _entityInformation = entityInformation;
        }

        public void AddRange(IEnumerable<Entity> information, string modifiedOnAttributeName = null)
        {
            foreach (var entity in information)
            {
                // TryAdd keeps the first snapshot for a duplicate id and silently drops later
                // ones.
                TryAdd(entity.Id, new ChangeInformation(entity, _entityInformation, modifiedOnAttributeName));
            }
        }

        /// <summary>
        /// Hides the base indexer with a read-only lookup that returns null for an unknown id
        /// instead of throwing.
        /// </summary>
        public new ChangeInformation this[Guid id]
        {
            get
            {
                ChangeInformation value;
                TryGetValue(id, out value);
                return value;
            }
        }
    }

    public class ChangeInformationDictionary : ConcurrentDictionary<string, ChangeInformationCollection>
    {
        private readonly EntityInformationCollection _entityInformation;
        public ChangeInformationDictionary(EntityInformationCollection entityInformation)
        {
            _entityInformation = entityInformation;
        }

        public void AddRange(string entityName, IEnumerable<Entity> collection, string modifiedOnAttributeName = null)
        {
            // Creates the per-entity collection only if none exists, so repeated calls for one
            // entity name merge into the same collection.
            TryAdd(entityName, new ChangeInformationCollection(_entityInformation));
            base[entityName].AddRange(collection, modifiedOnAttributeName);
        }

        public new ChangeInformationCollection this[string entityName]
        {
            get
            {
                ChangeInformationCollection changeInformation;
                TryGetValue(entityName, out changeInformation);
                // An unknown name yields a new empty collection that is not stored in the
                // dictionary, so records added to it are not kept.
                return changeInformation ?? new ChangeInformationCollection(_entityInformation);
            }
        }
    }
}
