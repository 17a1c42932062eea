/*
 * Holds a shared set of entity references that concurrent async callers fill, query and empty
 * under one async reader-writer lock. Add, AddRange and Remove take the write lock, so each change
 * runs alone, while the query methods take the read lock and may run together but never alongside
 * a write. Methods returning lists build a new List from Clone() results while the lock is held,
 * so later changes to the set do not change a list already returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Threading;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class EntityReferenceListChannel : InterProcessCommunicationChannel
    {
        /// <summary>
        /// Every member reads or writes _references only inside this lock.
        /// </summary>
        private readonly AsyncReaderWriterLock _listLock = new AsyncReaderWriterLock();

        /// <summary>
        /// Being a set, adding a reference it already holds by its own equality leaves it
        /// unchanged.
        /// </summary>
        private readonly HashSet<EntityReference> _references = new HashSet<EntityReference>();

        public async Task Add(EntityReference reference)
        {
            using (await _listLock.WriteLockAsync())
            {
                _references.Add(reference);
            }
        }

        public async Task AddRange(IEnumerable<EntityReference> references)
        {
            using (await _listLock.WriteLockAsync())
            {
                // The whole batch goes in under one write lock, so readers see none or all of it;
                // the sequence is also enumerated inside the lock, so a slow or lazy one keeps
                // other callers waiting until it ends.
                foreach (EntityReference reference in references)
                {
                    _references.Add(reference);
                }
            }
        }

        public async Task<bool> Remove(EntityReference reference)
        {
            using (await _listLock.WriteLockAsync())
            {
                // Gives false when the reference was not in the set.
                return _references.Remove(reference);
            }
        }

        [ItemCanBeNull]
        public async Task<bool> Contains(EntityReference reference)
        {
            using (await _listLock.ReadLockAsync())
            {
                return _references.Contains(reference);
            }
        }

        [ItemCanBeNull]
        public async Task<bool> ContainsId(Guid id)
        {
            using (await _listLock.ReadLockAsync())
            {
                // Matches on Id alone, whatever the logical name, and scans the whole set; an
                // empty set gives false.
                return _references.Any(item => item.Id == id);
            }
        }

        [NotNull]
        public async Task<List<EntityReference>> GetReferencesByEntity(string logicalName)
        {
            using (await _listLock.ReadLockAsync())
            {
                // The string comparison is ordinal and case-sensitive, so "account" does not match
                // "Account".
                return _references.Where(item => item.LogicalName == logicalName).Select(item => item.Clone())
                    .ToList();
            }
        }

        [ItemNotNull]
        public async Task<List<EntityReference>> GetReferences()
        {
            using (await _listLock.ReadLockAsync())
            {
                return _references.Select(item => item.Clone()).ToList();
            }
        }

        [ItemNotNull]
        public async Task<bool> Any()
        {
            using (await _listLock.ReadLockAsync())
            {
                return _references.Any();
            }
        }
    }
}
