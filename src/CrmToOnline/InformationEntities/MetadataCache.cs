/*
 * Caches CRM entity metadata keyed by logical name, fetched through a CrmConnection.
 * RetrieveAllEntities loads every entity once behind an async gate and marks the cache complete.
 * GetEntityMetadata fills single entries on demand without that gate. Reset empties the cache
 * under the same gate. A plain lock guards the dictionary itself, so readers never wait on a load
 * in progress.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Linq;

namespace CrmToOnline.InformationEntities
{
    public class MetadataCache
    {
        #region Constructors

        public MetadataCache(CrmConnection connection)
        {
            _connection = connection;
        }

        #endregion

        #region Fields

        private readonly CrmConnection _connection;
        /// <summary>
        /// Set only after a successful full load; single-entity fetches never set it.
        /// </summary>
        private bool _metadataIsComplete;
        /// <summary>
        /// One permit, so only one full load or reset runs at a time; a semaphore is used because a
        /// lock cannot be held across an await.
        /// </summary>
        private readonly SemaphoreSlim _metadataGateKeeper = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Load and Reset replace the whole reference, and every access goes through _metadataLock.
        /// </summary>
        private Dictionary<string, EntityMetadata> _entityMetadata = new Dictionary<string, EntityMetadata>();
        private readonly object _metadataLock = new object();

        #endregion

        #region Metadata

        public async Task<EntityMetadata[]> RetrieveAllEntities()
        {
            await _metadataGateKeeper.WaitAsync();
            // The gate is released before returning the cached snapshot, so later callers do not
            // queue behind this copy.
            if (_metadataIsComplete)
            {
                _metadataGateKeeper.Release();
                lock (_metadataLock)
                {
                    return _entityMetadata.Values.ToArray();
                }
            }

            var request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Attributes | EntityFilters.Entity | EntityFilters.Relationships | EntityFilters.Privileges,
                RetrieveAsIfPublished = false
            };
            Dictionary<string, EntityMetadata> allMetadata;
            try
            {
                // ToDictionary throws if two entries share a logical name, and that failure goes
                // through the catch below like a connection error.
                allMetadata = ((RetrieveAllEntitiesResponse)await _connection.Execute(request))
                    .EntityMetadata
                    .ToDictionary(item => item.LogicalName, item => item);
            }
            catch
            {
                // On failure the gate is freed and the cache stays incomplete, so the next call
                // retries the full load.
                _metadataGateKeeper.Release();
                throw;
            }

            lock (_metadataLock)
            {
                // Replacing the dictionary drops entries that GetEntityMetadata stored earlier and
                // swaps in the fresh set.
                _entityMetadata = allMetadata;
            }
            _metadataIsComplete = true;
            _metadataGateKeeper.Release();
            return allMetadata.Values.ToArray();
        }

        public async Task Reset()
        {
            // Waiting on the gate stops a reset from landing halfway through a full load.
            await _metadataGateKeeper.WaitAsync();
            _metadataIsComplete = false;
            lock (_metadataLock)
            {
                _entityMetadata = new Dictionary<string, EntityMetadata>();
            }
            _metadataGateKeeper.Release();
        }

        public async Task<bool> EntityExists(string logicalname)
        {
            await RetrieveAllEntities();
            var entityExists = false;
            lock (_metadataLock)
            {
                // The name is matched as given, with no lowercasing.
                entityExists = _entityMetadata.ContainsKey(logicalname);
            }
            return entityExists;
        }

        public async Task<EntityMetadata> GetEntityMetadata(string logicalName)
        {
            // Keys are normalised, so "Account" and "account" resolve to the same entry.
            logicalName = logicalName.ToLowerInvariant();
            lock (_metadataLock)
            {
                if (_entityMetadata.ContainsKey(logicalName))
                {
                    return _entityMetadata[logicalName];
                }
            }

            var response = (RetrieveEntityResponse) await _connection.Execute(new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes | EntityFilters.Entity | EntityFilters.Relationships | EntityFilters.Privileges,
                LogicalName = logicalName
            });

            var entityMetadata = response.EntityMetadata;

            // Two concurrent misses can both fetch, and the later write wins.
            lock (_metadataLock)
            {
                if (!_entityMetadata.ContainsKey(logicalName))
                {
                    _entityMetadata.Add(logicalName, response.EntityMetadata);
                }
                else
                {
                    _entityMetadata[logicalName] = response.EntityMetadata;
                }
            }
            return entityMetadata;
        }

        public string GetEntityName(int objectTypeCode)
        {
            lock (_metadataLock)
            {
                // Searches only what is already cached without triggering a load, and returns null
                // when no entity has that code.
                return _entityMetadata.Values
                    .Where(entity => entity.ObjectTypeCode == objectTypeCode)
                    .Select(entity => entity.LogicalName)
                    .FirstOrDefault();
            }
        }
        #endregion
    }
}
