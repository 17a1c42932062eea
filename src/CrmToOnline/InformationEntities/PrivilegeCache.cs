/*
 * Caches, per privilege id, which of four access depths a privilege allows: basic, local, deep and
 * global, stored as keys 0 to 3. The cache is filled in bulk through InitPrivileges or lazily from
 * the connection. GetPrivilegeDepth turns a depth mask into the lowest allowed depth at or above
 * the requested one. Every read and write of the cache dictionary happens under _addLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.InformationEntities
{
    public class PrivilegeCache
    {
        public PrivilegeCache(CrmConnection connection)
        {
            _connection = connection;
        }

        #region Fields

        private readonly CrmConnection _connection;

        private readonly object _addLock = new object();
        private readonly Dictionary<Guid, Dictionary<int, bool>> _privileges = new Dictionary<Guid, Dictionary<int, bool>>();

        #endregion

        #region Privilege Handling

        private async Task<Dictionary<int, bool>> GetAllowsDepths(Guid privilegeId)
        {
            lock (_addLock)
            {
                if (_privileges.ContainsKey(privilegeId))
                {
                    return _privileges[privilegeId];
                }
            }

            // The lock is released during the query, so concurrent callers may fetch the same
            // privilege. The first result to finish is cached; later results are still returned
            // but not stored.
            var privilege = (await _connection.RetrieveRecords(QueryType.Privileges, "privilege", null, null, null, new[] { privilegeId }))
                .FirstOrDefault();
            if (privilege == null)
            {
                // An unknown privilege is not cached and gives an empty map, which makes
                // GetPrivilegeDepth return 0.
                return new Dictionary<int, bool>();
            }
            var allowsDepths = new Dictionary<int, bool>
            {
                {0, privilege.GetAttributeValue<bool>("canbebasic")},
                {1, privilege.GetAttributeValue<bool>("canbelocal")},
                {2, privilege.GetAttributeValue<bool>("canbedeep")},
                {3, privilege.GetAttributeValue<bool>("canbeglobal")}
            };
            lock (_addLock)
            {
                if (!_privileges.ContainsKey(privilege.Id))
                {
                    _privileges.Add(privilege.Id, allowsDepths);
                }
            }
            return allowsDepths;
        }

        public async Task<int> GetPrivilegeDepth(Guid privilegeId, int depthMask)
        {
            // Converts a single-bit mask to its bit index. Example: mask 2 gives depth 1; if
            // basic, deep and global are allowed, the result is 2, the lowest allowed depth not
            // below 1. When no allowed depth is at or above the request, FirstOrDefault yields 0.
            var depth = depthMask == 0 ? 0 : (int)Math.Log(depthMask, 2);
            return (await GetAllowsDepths(privilegeId))
                .OrderBy(item => item.Key)
                .Where(item => item.Value && !(item.Key < depth))
                .Select(item => item.Key)
                .FirstOrDefault();
        }

        public void InitPrivileges(List<Entity> privileges)
        {
            lock (_addLock)
            {
                foreach (var privilege in privileges)
                {
                    // Existing entries win, so preloading never replaces an entry that was already
                    // fetched lazily.
                    if (_privileges.ContainsKey(privilege.Id))
                    {
                        continue;
                    }

                    _privileges.Add(privilege.Id, new Dictionary<int, bool>
                    {
                        {0, privilege.GetAttributeValue<bool>("canbebasic")},
                        {1, privilege.GetAttributeValue<bool>("canbelocal")},
                        {2, privilege.GetAttributeValue<bool>("canbedeep")},
                        {3, privilege.GetAttributeValue<bool>("canbeglobal")}
                    });
                }
            }
        }
        #endregion
    }
}
