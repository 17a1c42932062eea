/*
 * Holds the configured pairs of source and target users and marks which users are disabled on each
 * side. The collection is filled from the configuration's user mapping, and a source user listed
 * for update is flagged as primary. SetDisabledUserMappings then queries both connections at once
 * and sets Direction flags on each mapping. Contains looks up by source id; the indexer matches
 * either id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.InformationEntities
{
    public class UserMappingCollection
    {
        public List<UserMapping> Mappings = new List<UserMapping>();

        public UserMappingCollection()
        {
            foreach (var mapping in Config.Configuration.UserMapping)
            {
                // IsPrimary is true only when the source id also appears in UpdateSourceUsers.
                Mappings.Add(new UserMapping(mapping.Key, mapping.Value, Config.Configuration.UpdateSourceUsers.Contains(mapping.Key)));
            }
        }

        public async Task SetDisabledUserMappings(CrmConnection source, CrmConnection target)
        {
            var getSource = GetDisabledUser(source, Mappings.Select(m => m.SourceId).ToArray());
            var getTarget = GetDisabledUser(target, Mappings.Select(m => m.TargetId).ToArray());

            // Both queries run at the same time; the awaits after WhenAll only read the finished
            // results.
            await Task.WhenAll(getSource, getTarget);

            var sourceList = await getSource;
            var targetList = await getTarget;

            foreach (UserMapping userMapping in Mappings)
            {
                if(sourceList.Contains(userMapping.SourceId))
                {
                    // The flags are combined, so a user disabled in both systems ends up with both
                    // Source and Target set.
                    userMapping.IsDisabled |= Direction.Source;
                }

                if(targetList.Contains(userMapping.TargetId))
                {
                    userMapping.IsDisabled |= Direction.Target;
                }
            }
        }

        public async Task<List<Guid>> GetDisabledUser(CrmConnection connection, IEnumerable<Guid> userIds)
        {
            // Boxing the ids gives the object array the In condition takes, and an empty list
            // returns at once without any query.
            object[] userIdList = userIds.OfType<object>().ToArray();
            if(!userIdList.Any())
            {
                return new List<Guid>();
            }

            QueryExpression query = new QueryExpression(SystemUser.EntityLogicalName)
            {
                ColumnSet = new ColumnSet("systemuserid"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions = {
                        new ConditionExpression(SystemUser.Fields.IsDisabled, ConditionOperator.Equal, true),
                        new ConditionExpression("systemuserid", ConditionOperator.In, userIdList)
                    }
                },
                PageInfo = new PagingInfo()
                {
                    Count = 5000,
                    PageNumber = 1,
                    PagingCookie = null,
                    ReturnTotalRecordCount = false
                }
            };

            List<Entity> collection = await connection.RetrieveRecords(query);
            // Only the ids of disabled users that were found come back; ids that are enabled or
            // missing are absent from the list.
            return collection.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Only source ids count here, unlike the indexer, which also matches target ids.
        /// </summary>
        public bool Contains(Guid id) => Mappings.Any(m => m.SourceId == id);

        public UserMapping this[Guid userId]
        {
            get
            {
                // Returns the first mapping whose source or target id matches, or null when none
                // does.
                return Mappings.FirstOrDefault(mapping => mapping.SourceId == userId || mapping.TargetId == userId);
            }
        }
    }

    public class UserMapping : RecordMapping
    {
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Starts with no flags; SetDisabledUserMappings adds them.
        /// </summary>
        public Direction IsDisabled = Direction.None;

        public UserMapping(Guid sourceId, Guid targetId, bool isPrimary) : base(SystemUser.EntityLogicalName, SystemUser.EntityLogicalName, sourceId, targetId)
        {
            IsPrimary = isPrimary;

        }
    }
}
