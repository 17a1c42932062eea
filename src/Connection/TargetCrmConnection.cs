using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using static CrmToOnline.QueryGenerator;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Connection
{
    /// <summary>
    /// Represents the target Crm connection
    /// </summary>
    public class TargetCrmConnection : CrmConnection
    {
        /// <summary>
        /// Passed to every trace call of this class to tag its entries.
        /// </summary>
        private const string CorrelationId = "TargetCrmConnection";

        /// <summary>
        /// Creates a new target Crm connection object
        /// </summary>
        /// <param name="login">The login information (incl. the service url)</param>
        /// <param name="connectionName">The name of the connection (optional)</param>
        public TargetCrmConnection(ServiceLogin login, string connectionName = null) : base(connectionName ?? "TargetCrm Connection", login, EntityInformationCollection.Target)
        {
        }

        /// <summary>
        /// Turns the record into a create request. The attributes the entity modifies in create are handed to the CrmToOnline plug-in.
        /// </summary>
        /// <param name="record">The record to create</param>
        /// <returns>The create request for the record</returns>
        public async Task<CreateRequest> CreateRecord(Entity record)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("record", 3, TracingCategory.Parameters, CorrelationId, record);
            // An entity without information, or without listed attributes, is created as it is,
            // without plug-in parameters.
            var modifyAttributes = EntityInformation[record.LogicalName]?.ModifyAttributesInCreate ?? Array.Empty<string>();
            if (modifyAttributes.Any())
            {
                await PreparePluginParameters(record, modifyAttributes);
            }
            var request = new CreateRequest { Target = record };
            Tracing.Trace("request", 3, TracingCategory.Results, CorrelationId, request);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return request;
        }

        /// <summary>
        /// Gets the requests that bring a record to the given status
        /// </summary>
        /// <param name="record">The record of which to set the status</param>
        /// <param name="currentStatus">The status the record has (when closing: the status after its update)</param>
        /// <param name="newStatus">The status to set, -1 for the default status of the open state</param>
        /// <param name="close">True when the record is closed to its final status</param>
        /// <returns>The requests to execute, none when there is nothing to do</returns>
        public async Task<IEnumerable<OrganizationRequest>> SetStateRecord(Entity record, int currentStatus, int newStatus, bool close = false)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("record", 3, TracingCategory.Parameters, CorrelationId, record);
            Tracing.Trace("currentStatus", 3, TracingCategory.Parameters, CorrelationId, currentStatus);
            Tracing.Trace("newStatus", 3, TracingCategory.Parameters, CorrelationId, newStatus);
            Tracing.Trace("close", 3, TracingCategory.Parameters, CorrelationId, close);
            var requests = new List<OrganizationRequest>();
            // For -1 only the state is looked up. The status is passed on as -1, which SetState
            // takes as the default status of that state.
            var state = newStatus == -1 ? await GetDefaultStateCode(record.LogicalName) : await GetStateCode(record.LogicalName, newStatus);
            Tracing.Trace("state", 3, TracingCategory.Values, CorrelationId, state);
            // Here && binds tighter than ||. Nothing is sent when the state is unknown, or when
            // closing and the record already carries the requested status after its update.
            // Outside of closing, equal statuses still yield a request.
            if (state == null || close && currentStatus == newStatus)
            {
                Tracing.Trace("End - nothing to do", 3, TracingCategory.Timing, CorrelationId);
                return requests;
            }
            requests.Add(new SetStateRequest
            {
                EntityMoniker = record.ToEntityReference(),
                State = new OptionSetValue(state.Value),
                Status = new OptionSetValue(newStatus)
            });
            Tracing.Trace("requests", 3, TracingCategory.Results, CorrelationId, requests);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return requests;
        }

        /// <summary>
        /// Checks whether the status of the record differs from the one in the target and whether it can be set by a SetState.
        /// Records of entities that are closed by their close entity (e.g. opportunityclose) are only set to an open state.
        /// </summary>
        /// <param name="record">The record with the status to set</param>
        /// <param name="targetInformation">The change information of the record in the target</param>
        /// <returns>True if a SetState is needed and possible, false otherwise</returns>
        public async Task<bool> IsSetStateNeededAndPossible(Entity record, ChangeInformation targetInformation)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("record", 3, TracingCategory.Parameters, CorrelationId, record);
            Tracing.Trace("targetInformation", 3, TracingCategory.Parameters, CorrelationId, targetInformation);
            var status = record.GetAttributeValue<OptionSetValue>("statuscode");
            if (status == null)
            {
                Tracing.Trace("End - no status -> false", 3, TracingCategory.Timing, CorrelationId);
                return false;
            }
            // a record that is not in an open state is reopened to the default status before its update
            var currentStatus = targetInformation?.Status != null && await IsInOpenState(targetInformation) ? targetInformation.Status.Value : await GetDefaultStatusCode(record.LogicalName);
            Tracing.Trace("currentStatus", 3, TracingCategory.Values, CorrelationId, currentStatus);
            var state = await GetStateCode(record.LogicalName, status.Value);
            Tracing.Trace("state", 3, TracingCategory.Values, CorrelationId, state);
            // Three conditions must all hold: the status differs from the expected one, the target
            // knows its state, and, for entities with a close entity, the state is the default
            // open state. A status that belongs to a closed state therefore gives false for such
            // entities.
            var result = status.Value != currentStatus && state != null
                         && (!EntityInformation.HasCloseEntity(record.LogicalName) || state == await GetDefaultStateCode(record.LogicalName));
            Tracing.Trace("result", 3, TracingCategory.Results, CorrelationId, result);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return result;
        }

        /// <summary>
        /// Turns the record into an update request. Created and modified values are handed to the CrmToOnline plug-in, the status is
        /// left to SetState and the attributes the target can't update are removed.
        /// </summary>
        /// <param name="record">The record to update</param>
        /// <param name="sourceMetadata">The metadata of the source entity of the record</param>
        /// <returns>The update request for the record</returns>
        public async Task<UpdateRequest> GetUpdateRequest(Entity record, EntityMetadata sourceMetadata)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("record", 3, TracingCategory.Parameters, CorrelationId, record);
            Tracing.Trace("sourceMetadata", 3, TracingCategory.Parameters, CorrelationId, sourceMetadata);
            var targetMetadata = await MetadataCache.GetEntityMetadata(record.LogicalName);
            // Runs before the removal loop, so these values are prepared while they are still on
            // the record, even when they are among the removed attributes.
            await PreparePluginParameters(record, "createdon", "createdby", "modifiedon", "modifiedby");
            // statecode and statuscode are always removed because the status is set through
            // separate SetState requests. Removing a name the record lacks does nothing.
            var forbiddenAttributes = Helpers.GetForbiddenAttributes(sourceMetadata, targetMetadata).Concat(new[] { "statecode", "statuscode" });
            foreach (var attributeName in forbiddenAttributes)
            {
                record.Attributes.Remove(attributeName);
            }
            var request = new UpdateRequest { Target = record };
            Tracing.Trace("request", 3, TracingCategory.Results, CorrelationId, request);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return request;
        }

        /// <summary>
        /// Creates an update that sets the modified values of a record through the CrmToOnline plug-in
        /// </summary>
        /// <param name="information">The change information holding the modified values (modifiedon, modifiedby)</param>
        /// <param name="attributes">Further attributes to set with the update</param>
        /// <returns>The update request</returns>
        public async Task<OrganizationRequest> TouchModifiedFields(ChangeInformation information, params KeyValuePair<string, object>[] attributes)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("information", 3, TracingCategory.Parameters, CorrelationId, information);
            Tracing.Trace("attributes", 3, TracingCategory.Parameters, CorrelationId, attributes);
            var record = new Entity(information.LogicalName, information.Id);
            // Later keys overwrite earlier ones. A key in attributes wins over the same key in
            // ExtendedAttributes, and a set ModifiedOn below wins over both.
            foreach (var attribute in information.ExtendedAttributes.Concat(attributes))
            {
                record[attribute.Key] = attribute.Value;
            }
            if (information.ModifiedOn.HasValue)
            {
                record["modifiedon"] = information.ModifiedOn.Value;
            }
            // Called after all values are set, so the plug-in parameters are prepared from the
            // final modifiedon.
            await PreparePluginParameters(record, "modifiedon", "modifiedby");
            var request = new UpdateRequest { Target = record };
            Tracing.Trace("request", 3, TracingCategory.Results, CorrelationId, request);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return request;
        }

        /// <summary>
        /// Checks whether the user is disabled in the target
        /// </summary>
        /// <param name="userId">The id of the user</param>
        /// <returns>True if the user is disabled, false otherwise</returns>
        public async Task<bool> IsUserDisabled(Guid userId)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("userId", 3, TracingCategory.Parameters, CorrelationId, userId);
            var users = await RetrieveRecords(QueryType.IsUserActiveCheck, recordIds: new[] { userId });
            // A user not found in the target gives no rows and counts as enabled. A missing
            // isdisabled value reads as false.
            var isDisabled = users.Any(user => user.GetAttributeValue<bool>("isdisabled"));
            Tracing.Trace("isDisabled", 3, TracingCategory.Results, CorrelationId, isDisabled);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return isDisabled;
        }

        /// <summary>
        /// Gets an enabled user that is member of the team
        /// </summary>
        /// <param name="teamId">The id of the team</param>
        /// <returns>The reference to the user or null if the team has no enabled member</returns>
        public async Task<EntityReference> GetUserForTeam(Guid teamId)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("teamId", 3, TracingCategory.Parameters, CorrelationId, teamId);
            var query = new QueryExpression("teammembership")
            {
                ColumnSet = new ColumnSet("systemuserid"),
                Criteria = { Conditions = { new ConditionExpression("teamid", ConditionOperator.Equal, teamId) } },
                LinkEntities =
                {
                    new LinkEntity("teammembership", "systemuser", "systemuserid", "systemuserid", JoinOperator.Inner)
                    {
                        LinkCriteria = { Conditions = { new ConditionExpression("isdisabled", ConditionOperator.Equal, false) } }
                    }
                }
            };
            // Any enabled member serves. The query sets no order, so which member is returned is
            // not fixed, and null is returned when there is none.
            var member = (await RetrieveRecords(query)).FirstOrDefault();
            var user = member == null ? null : new EntityReference("systemuser", member.GetAttributeValue<Guid>("systemuserid"));
            Tracing.Trace("user", 3, TracingCategory.Results, CorrelationId, user);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return user;
        }

        /// <summary>
        /// Checks whether the currency is the base currency of the target organization
        /// </summary>
        /// <param name="currency">The reference to the transactioncurrency</param>
        /// <param name="handler">The retry handler for the query</param>
        /// <returns>True if the currency is the base currency, false otherwise</returns>
        public async Task<bool> IsBaseCurrency(EntityReference currency, RetryExecutionHandler handler)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("currency", 3, TracingCategory.Parameters, CorrelationId, currency);
            var query = await Generator.GetQuery(QueryType.AllWithAttributes, "organization", "basecurrencyid");
            var organizations = await ExecuteRetrieveMultiple(query, handler);
            // Only the ids are compared. An organization without basecurrencyid never matches.
            var isBaseCurrency = organizations.Entities.Any(organization => organization.GetAttributeValue<EntityReference>("basecurrencyid")?.Id == currency.Id);
            Tracing.Trace("isBaseCurrency", 3, TracingCategory.Results, CorrelationId, isBaseCurrency);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return isBaseCurrency;
        }

        /// <summary>
        /// Extends the privileges of the CrmToOnline role on the given entities. Privileges the role holds in a higher depth are kept.
        /// </summary>
        /// <param name="entityNames">The entities of which to add the privileges</param>
        /// <param name="privilegeTypes">The types of the privileges to add (all when omitted)</param>
        /// <param name="depth">The depth to grant the privileges in</param>
        /// <returns>The ids of the privileges the role did not hold before (<see cref="RemovePrivileges"/>)</returns>
        public async Task<List<Guid>> ExtendPrivileges(List<string> entityNames, PrivilegeType[] privilegeTypes = null, PrivilegeDepth depth = PrivilegeDepth.Global)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("entityNames", 3, TracingCategory.Parameters, CorrelationId, entityNames);
            Tracing.Trace("privilegeTypes", 3, TracingCategory.Parameters, CorrelationId, privilegeTypes);
            Tracing.Trace("depth", 3, TracingCategory.Parameters, CorrelationId, depth);
            var rolePrivileges = await GetCrmToOnlineRolePrivileges();
            var addedPrivilegeIds = new List<Guid>();
            var privileges = new List<RolePrivilege>();
            foreach (var entityName in entityNames)
            {
                var metadata = await MetadataCache.GetEntityMetadata(entityName);
                // A null privilegeTypes selects every privilege of the entity.
                foreach (var privilege in metadata.Privileges.Where(p => privilegeTypes?.Contains(p.PrivilegeType) ?? true))
                {
                    var current = rolePrivileges.Privileges.FirstOrDefault(p => p.PrivilegeReference.Id == privilege.PrivilegeId);
                    // A privilege the role already holds at this depth or deeper is skipped, so
                    // this method only widens privileges and never lowers one.
                    if (current != null && current.Depth >= (int)depth)
                    {
                        continue;
                    }
                    // The mask has one bit per depth. With the SDK values Basic=0, Local=1, Deep=2
                    // and Global=3, the default Global gives 1 << 3 = 8, and Local gives 1 << 1 =
                    // 2.
                    var information = new RelationshipInformation(new EntityReference("role", CrmToOnlineRoleGuid), new EntityReference("privilege", privilege.PrivilegeId), "roleprivileges_association",
                        new Dictionary<string, object> { { "privilegedepthmask", 1 << (int)depth } });
                    // Collected here and sent together after the loop instead of one request per
                    // privilege.
                    privileges.AddRange((await information.ToAddPrivilegesRoleRequest(this)).Privileges);
                    // Only privileges the role lacked entirely are returned. A privilege that was
                    // merely deepened is not listed, so RemovePrivileges leaves it at the new
                    // depth.
                    if (current == null)
                    {
                        addedPrivilegeIds.Add(privilege.PrivilegeId);
                    }
                }
            }
            Tracing.Trace("privileges", 3, TracingCategory.Values, CorrelationId, privileges);
            // The privileges of all entities go out in one AddPrivilegesRoleRequest. None is sent
            // when the role already holds everything at the required depth.
            if (privileges.Any())
            {
                await Execute(new AddPrivilegesRoleRequest { RoleId = CrmToOnlineRoleGuid, Privileges = privileges.ToArray() });
            }
            Tracing.Trace("addedPrivilegeIds", 3, TracingCategory.Results, CorrelationId, addedPrivilegeIds);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return addedPrivilegeIds;
        }

        /// <summary>
        /// Removes the privileges from the CrmToOnline role that were added by <see cref="ExtendPrivileges"/>
        /// </summary>
        /// <param name="privilegeIds">The ids of the privileges to remove</param>
        /// <returns>Nothing (async Task)</returns>
        public async Task RemovePrivileges(List<Guid> privilegeIds)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("privilegeIds", 3, TracingCategory.Parameters, CorrelationId, privilegeIds);
            // An empty list returns before any query or request.
            if (!privilegeIds.Any())
            {
                Tracing.Trace("End - nothing to remove", 3, TracingCategory.Timing, CorrelationId);
                return;
            }
            // The role's privileges are read anew rather than reused from ExtendPrivileges.
            // Anything granted since then stays in the request built from them, and only the given
            // ids are dropped.
            var rolePrivileges = await GetCrmToOnlineRolePrivileges();
            rolePrivileges.Privileges.RemoveAll(privilege => privilegeIds.Contains(privilege.PrivilegeReference.Id));
            await Execute(rolePrivileges.ToRequest());
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// Gets the records of the given references that exist in the target
        /// </summary>
        /// <param name="entityName">The entity name of the references</param>
        /// <param name="references">The references to check</param>
        /// <param name="handler">The retry handler for the query</param>
        /// <returns>The references of the records that exist in the target</returns>
        public async Task<IEnumerable<EntityReference>> CheckAgainstSystem(string entityName, IEnumerable<EntityReference> references, RetryExecutionHandler handler)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, CorrelationId);
            Tracing.Trace("entityName", 3, TracingCategory.Parameters, CorrelationId, entityName);
            Tracing.Trace("references", 3, TracingCategory.Parameters, CorrelationId, references);
            // Only the ids of the references are used. Their entity names are ignored, and
            // entityName alone decides the table queried. ColumnSet(false) retrieves no
            // attributes, only the ids needed to build the references.
            var records = await RetrieveRecords(new QueryExpression(entityName) { ColumnSet = new ColumnSet(false) }, null, handler, null, references.Select(reference => reference.Id));
            var existingReferences = records.Select(record => record.ToEntityReference()).ToList();
            Tracing.Trace("existingReferences", 3, TracingCategory.Results, CorrelationId, existingReferences);
            Tracing.Trace("End", 3, TracingCategory.Timing, CorrelationId);
            return existingReferences;
        }

        /// <summary>
        /// Gets the privileges the CrmToOnline role holds
        /// </summary>
        private async Task<RolePrivileges> GetCrmToOnlineRolePrivileges()
        {
            // Reads the role's rows of roleprivileges. The depth mask is read with them so that
            // existing depths can be compared in ExtendPrivileges and kept when privileges are
            // removed.
            var query = new QueryExpression("roleprivileges")
            {
                ColumnSet = new ColumnSet("roleid", "privilegeid", "privilegedepthmask"),
                Criteria = { Conditions = { new ConditionExpression("roleid", ConditionOperator.Equal, CrmToOnlineRoleGuid) } }
            };
            return new RolePrivileges(await RetrieveRecords(query));
        }
    }
}
