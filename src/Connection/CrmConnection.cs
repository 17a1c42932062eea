using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static CrmToOnline.QueryGenerator;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using static CrmToOnline.Config;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;

namespace CrmToOnline.Connection
{
    /// <summary>
    ///     Defines common properties and methods for a CRM Connection
    /// </summary>
    public abstract class CrmConnection
    {
        /// <summary>
        ///     The internal reference name of the connection
        /// </summary>
        private readonly string _name;

        /// <summary>
        ///     The information about all entities that will be transfered.
        /// </summary>
        public readonly EntityInformationCollection EntityInformation;

        /// <summary>
        ///     The tracing object
        /// </summary>
        protected CsvTracing Tracing;

        /// <summary>
        ///     Caches the Privileges of this CRM System
        /// </summary>
        public PrivilegeCache PrivilegeCache;

        /// <summary>
        ///      Caches the existing keys in the database for the transfered entities so that dependent entities can already be transfered
        /// </summary>
        public ChangeInformationDictionary ChangeInformation;

        /// <summary>
        ///     Caches the metadata of the entities of this CRM system
        /// </summary>
        public MetadataCache MetadataCache;

        /// <summary>
        ///     The fall back user to use for exemple for assigning a state when transfering a case from the source to a target
        ///     user that doesn't exist
        /// </summary>
        protected Guid? FallBackUser;

        /// <summary>
        ///     The OrganizationService Pool to use
        /// </summary>
        private readonly OrganizationServicePool _pool;

        /// <summary>
        ///     A cache of the required fields per entity name and process type.
        /// </summary>
        protected Dictionary<string, Dictionary<ProcessType, List<string>>> RequiredFields = new Dictionary<string, Dictionary<ProcessType, List<string>>>();

        /// <summary>
        ///     The CRM Version
        /// </summary>
        protected Version Version;

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="connectionName">The name of the connection</param>
        /// <param name="login">The login information (incl. the service url)</param>
        /// <param name="entityInformation">The information about all entities that will be transfered</param>
        protected CrmConnection(string connectionName, ServiceLogin login, EntityInformationCollection entityInformation)
        {
            _name = $"{connectionName} - {login.LoginId}";
            Tracing = CsvTracing.Create(CtoStage.Start, _name, true);
            var correlationId = _name;
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            Tracing.Trace("connectionName", 1, TracingCategory.Parameters, correlationId, connectionName);
            Tracing.Trace("login", 1, TracingCategory.Parameters, correlationId, login);
            EntityInformation = entityInformation;
            ChangeInformation = new ChangeInformationDictionary(entityInformation);
            _pool = new OrganizationServicePool(_name + " - ServicePool", Configuration.ParallelExecuteMultiples, login);
            PrivilegeCache = new PrivilegeCache(this);
            MetadataCache = new MetadataCache(this);
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
        }

        /// <summary>
        ///     Gets the CRM version of the target CRM instance
        /// </summary>
        /// <returns>The CRM Version of the target CRM instance</returns>
        public async Task<Version> GetCrmVersion()
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            if (Version == null)
            {
                Tracing.Trace("Version not cached -> retrieving", 1, TracingCategory.Controllflow, correlationId);
                var request = new RetrieveVersionRequest();
                var response = (RetrieveVersionResponse)await _pool.ExecuteAsync(request);
                var versionString = response.Version;
                Tracing.Trace("versionString", 1, TracingCategory.Values, correlationId, versionString);
                Version = new Version(versionString);
            }
            Tracing.Trace("Version", 1, TracingCategory.Results, correlationId, Version);
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
            return Version;
        }

        /// <summary>
        ///     Gets the configured fallback user. If no fallback user was configured, the user running the application is used
        ///     as fallback
        /// </summary>
        /// <returns>
        ///     The GUID of the fall back user.
        /// </returns>
        public async Task<Guid> GetFallBackUser()
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            if (!FallBackUser.HasValue)
            {
                Tracing.Trace("FallBackUser not cached.", 1, TracingCategory.Controllflow, correlationId);
                if (Configuration.FallBackUser != Guid.Empty)
                {
                    FallBackUser = Configuration.FallBackUser;
                }
                else
                {
                    Tracing.Trace("FallBackUser not configured -> using CallingUser -> retrieving.", 1, TracingCategory.Controllflow, correlationId);
                    FallBackUser = ((WhoAmIResponse)await _pool.ExecuteAsync(new WhoAmIRequest())).UserId;
                }
            }
            Tracing.Trace("FallBackUser", 1, TracingCategory.Results, correlationId, FallBackUser);
            Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
            return FallBackUser.Value;
        }

        ///<summary>
        ///     Gets the Access Team Membership Templates for Users from the source instance
        ///</summary>
        /// <param name="tracker">The progress tracker that manages the progress bar (and gives feedback about the status)</param>
        ///<returns>The RelationshipMetadata of the Access Team Memberships for Users</returns>
        public async Task<RelationshipInformationCollection> GetAccessTeamConnections(ProgressTracker tracker)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("tracker", 3, TracingCategory.Parameters, correlationId, tracker);
            var teamMetadata = await MetadataCache.GetEntityMetadata("team");
            if (teamMetadata.Attributes.All(a => a.LogicalName != "teamtype"))
            {
                Tracing.Trace("End - AccessTeams not supported", 3, TracingCategory.Timing, correlationId);
                // This version of CRM doesn't support Access Teams
                return new RelationshipInformationCollection();
            }
            var teamMemberships = await RetrieveRecords(QueryType.TeamMembership, null, tracker, null);
            var result = new RelationshipInformationCollection(teamMemberships.Select(record => new RelationshipInformation(
                    new EntityReference("systemuser", (Guid)record["systemuserid"]),
                    ((EntityReference)((AliasedValue)record["Team.regardingobjectid"]).Value), "teamaccess",
                    new Dictionary<string, object>
                    {
                        {"teamtemplateid", ((EntityReference)((AliasedValue)record["Team.teamtemplateid"]).Value)}
                    })));
            Tracing.Trace("result", 3, TracingCategory.Values, correlationId, result);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return result;
        }

        /// <summary>
        /// Creates the fetch query for the relationshipinformation.
        /// </summary>
        /// <param name="metadata">The relationship metadata for which to create the fetch.</param>
        /// <param name="modifiedon">The date since when the relationship should be modified</param>
        public async Task<QueryExpression> CreateFetchForRelationship(ManyToManyRelationshipMetadata metadata, DateTime? modifiedon = null)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("metadata", 3, TracingCategory.Parameters, correlationId, metadata);
            Tracing.Trace("modifiedon", 3, TracingCategory.Parameters, correlationId, modifiedon);
            var query = new QueryExpression(metadata.IntersectEntityName)
            {
                ColumnSet = new ColumnSet(true)
            };

            Tracing.Trace("query - Base", 3, TracingCategory.Parameters, correlationId, query);

            query.PageInfo = new PagingInfo
            {
                Count = 5000,
                PageNumber = 1,
                PagingCookie = null,
                ReturnTotalRecordCount = false,
            };
            if (metadata.IntersectEntityName == "campaignitem")
            {
                var entityType = metadata.Entity1LogicalName != "campaign" ? metadata.Entity1LogicalName : metadata.Entity2LogicalName;
                query.Criteria.AddCondition(new ConditionExpression("entitytype", ConditionOperator.Equal, entityType));
            }

            Tracing.Trace("query - CampaignItem Check", 3, TracingCategory.Parameters, correlationId, query);

            if (metadata.IntersectEntityName == "campaignactivityitem")
            {
                var entityType = metadata.Entity1LogicalName != "campaignactivity" ? metadata.Entity1LogicalName : metadata.Entity2LogicalName;
                query.Criteria.AddCondition(new ConditionExpression("itemobjecttypecode", ConditionOperator.Equal, entityType));
            }

            Tracing.Trace("query - CampaignActivityItem Check", 3, TracingCategory.Parameters, correlationId, query);

            if (metadata.SchemaName.ToLower() == "teammembership_association")
            {
                var filter = new FilterExpression {Conditions = {new ConditionExpression("isdefault", ConditionOperator.NotEqual, true)}, FilterOperator = LogicalOperator.And};
                var teamMetadata = await MetadataCache.GetEntityMetadata("team");
                if (teamMetadata.Attributes.Any(a => a.LogicalName == "teamtype"))
                {
                    filter.AddCondition(new ConditionExpression("teamtype", ConditionOperator.NotEqual, 1));
                }
                query.LinkEntities.Add(new LinkEntity(metadata.IntersectEntityName, "team", "teamid", "teamid", JoinOperator.Inner)
                {
                    LinkCriteria = filter,
                });
            }
            else if (metadata.SchemaName.ToLower() == "roleprivileges_association")
            {
                query.LinkEntities.Add(new LinkEntity
                {
                    LinkCriteria = { Conditions = { new ConditionExpression("roletemplateid", ConditionOperator.NotIn, EntityInformationCollection.AdminRoleTemplateGuid, EntityInformationCollection.SupportUserRoleTemplateGuid, EntityInformationCollection.SystemCustomizerRoleTemplateId) } },
                    LinkFromAttributeName = "roleid",
                    LinkFromEntityName = metadata.IntersectEntityName,
                    LinkToAttributeName = "roleid",
                    LinkToEntityName = "role",
                    JoinOperator = JoinOperator.Inner
                });
            }
            else if (metadata.SchemaName.ToLower() == "systemuserroles_association")
            {
                query.LinkEntities.Add(new LinkEntity
                {
                    LinkCriteria = { Conditions = { new ConditionExpression("roletemplateid", ConditionOperator.NotIn, (object)EntityInformationCollection.SupportUserRoleTemplateGuid) } },
                    LinkFromAttributeName = "roleid",
                    LinkFromEntityName = metadata.IntersectEntityName,
                    LinkToAttributeName = "roleid",
                    LinkToEntityName = "role",
                    JoinOperator = JoinOperator.Inner
                });
            }
            var entityMetadata = await MetadataCache.GetEntityMetadata(metadata.IntersectEntityName);
            if (modifiedon.HasValue &&
                entityMetadata.Attributes.Any(e => e.LogicalName == "modifiedon"))
            {
                query.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterEqual,
                    modifiedon.Value.ToString("u"));
            }

            Tracing.Trace("query - Result", 3, TracingCategory.Results, correlationId, query);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return query;
        }

        /// <summary>
        ///  Gets the user level entities based on the result of <see cref="QueryType.ActiveUsers"/> query.
        /// </summary>
        /// <param name="query">An origninal query which should contains the entity attributes condition. This function will append a few condiftions based on the Active User query result </param>
        /// <param name="tracker">The Progress Tracker</param>
        /// <param name="handler">The exception handler that should be used when the execution fails.</param>
        /// <param name="recordIds">Optional - Record Ids to retrieve.</param>
        ///<returns>
        ///     All user level entity records of the entity.
        ///     </returns>
        public async Task<List<Entity>> GetUserLevelEntity(QueryExpression query, ProgressTracker tracker, RetryExecutionHandler handler, IEnumerable<Guid> recordIds = null)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("query", 3, TracingCategory.Parameters, correlationId, query);
            Tracing.Trace("tracker", 5, TracingCategory.Parameters, correlationId, tracker);
            Tracing.Trace("handler", 5, TracingCategory.Parameters, correlationId, handler);
            Tracing.Trace("recordIds", 3, TracingCategory.Parameters, correlationId, recordIds);
            var results = new List<Entity>();

            var recordIdList = recordIds as List<Guid> ?? recordIds?.ToList();
            if (recordIdList != null && !recordIdList.Any())
            {
                Tracing.Trace("End - Empty Record IDs", 3, TracingCategory.Timing, correlationId);
                // Nothing to retreive
                return results;
            }
            var recordQuery = query.Clone();
            var entityname = recordQuery.EntityName;
            var userQuery = await Generator.GetQuery(QueryType.ActiveUsers, this, entityname);
            Tracing.Trace("userQuery", 3, TracingCategory.Values, correlationId, userQuery);
            var entityMetadata = await MetadataCache.GetEntityMetadata(entityname);
            var users = await RetrieveRecords(userQuery, null, handler);
            Tracing.Trace("users", 3, TracingCategory.Values, correlationId, users);
            if (entityname == "template" || entityname == "emailsignature")
            {
                recordQuery.Criteria.AddCondition("ispersonal", ConditionOperator.Equal, true);
            }
            var ownerCondition = new ConditionExpression("ownerid", ConditionOperator.Equal, Guid.Empty);
            recordQuery.Criteria.AddCondition(ownerCondition);
            var recordIdCondition = new ConditionExpression();
            IEnumerable<IEnumerable<Guid>> idPartitions = new List<List<Guid>> { new List<Guid>() };
            if (recordIdList != null)
            {
                recordIdCondition = new ConditionExpression(entityMetadata.PrimaryIdAttribute, ConditionOperator.In);
                recordQuery.Criteria.AddCondition(recordIdCondition);
                idPartitions = recordIdList.Partition(5000);
                Tracing.Trace("idPartitions", 3, TracingCategory.Values, correlationId, idPartitions);
            }
            // Only need to load the users once. There is no need to reload them with every partition
            var notViableUsers = RecordMappingCollection.Mapping.GetDisabledUser(Direction.Target).SelectMany(m => new[] { m.SourceId, m.TargetId }).ToList();
            Tracing.Trace("notViableUsers", 3, TracingCategory.Values, correlationId, notViableUsers);
            var viableUsers = users.Where(item => !notViableUsers.Contains(item.Id)).Select(item => item.Id).ToList();
            Tracing.Trace("viableUsers", 3, TracingCategory.Values, correlationId, viableUsers);
            var recordIndex = new HashSet<Guid>();
            foreach (var recordIdPartition in idPartitions)
            {
                var recordIdPartitionList = recordIdPartition.ToList();
                var partitionCorrelationId = $"{correlationId}_{recordIdPartitionList.FirstOrDefault():N}";
                Tracing.Trace("recordIdPartition", 3, TracingCategory.Values, partitionCorrelationId, recordIdPartitionList);
                recordIdCondition.Values.Clear();
                foreach (var partitionRecordId in recordIdPartitionList)
                {
                    recordIdCondition.Values.Add(partitionRecordId);
                }
                foreach (var systemUserId in viableUsers)
                {
                    var userCorrelationId = $"{partitionCorrelationId}_{systemUserId:N}";
                    Tracing.Trace("systemUserId", 3, TracingCategory.Values, userCorrelationId, systemUserId);
                    ownerCondition.Values.Clear();
                    ownerCondition.Values.Add(systemUserId);
                    try
                    {
                        recordQuery.PageInfo.PageNumber = 1;
                        recordQuery.PageInfo.PagingCookie = null;
                        EntityCollection tmpResult;
                        do
                        {
                            Tracing.Trace("recordQuery", 3, TracingCategory.Values, userCorrelationId, recordQuery);
                            tmpResult = await _pool.RetrieveMultipleAsync(recordQuery, systemUserId);
                            Tracing.Trace("tmpResult", 3, TracingCategory.Values, userCorrelationId, tmpResult);
                            var newRecords = tmpResult.Entities.Where(record => !recordIndex.Contains(record.Id)).ToList();
                            Tracing.Trace("newRecords", 3, TracingCategory.Values, userCorrelationId, newRecords);
                            newRecords.ForEach(record => recordIndex.Add(record.Id));
                            results.AddRange(newRecords);
                            tracker.IncrementCurrent(newRecords.Count);
                            recordQuery.PageInfo.PageNumber++;
                            recordQuery.PageInfo.PagingCookie = tmpResult.PagingCookie;
                        } while (tmpResult.MoreRecords);
                    }
                    catch (LowDiskSpaceException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Should not happen at this stage.
                        // If it happen however we log the exepction and pass it on, as the user's records would be missing
                        Tracing.Trace(e.Message, 1, TracingCategory.Error, userCorrelationId, e);
                        throw;
                    }
                }
            }
            ChangeInformation.AddRange(entityname, results);
            Tracing.Trace("result", 3, TracingCategory.Values, correlationId, results);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return results;
        }


        /// <summary>
        ///     Checks if a status of a record is in the open state.
        /// </summary>
        /// <param name="information">The change information to check</param>
        /// <returns>True if the value for the field fieldname is in an open state, false otherwise</returns>
        public async Task<bool> IsInOpenState(ChangeInformation information)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("information", 3, TracingCategory.Parameters, correlationId, information);
            if (information.Status == null)
            {
                Tracing.Trace("End - no status -> true", 3, TracingCategory.Timing, correlationId);
                return true;
            }
            if (information.LogicalName == "product")
            {
                var isInOpenState = information.Status.Value != 2;
                Tracing.Trace("isInOpenState", 3, TracingCategory.Parameters, correlationId, isInOpenState);
                Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
                return isInOpenState;
            }
            var metadata = await MetadataCache.GetEntityMetadata(information.LogicalName);
            Tracing.Trace("metadata", 3, TracingCategory.Parameters, correlationId, metadata);
            if (metadata.IsCustomEntity.GetValueOrDefault(false) && !metadata.IsActivity.GetValueOrDefault(false))
            {
                // It would be nice if the Statecode value 0 would be general the open state.
                // However this assumtion does not work for custom entities (they use 1 for open) 
                // or Activities (the Acitvites have various values for the Open state)
                Tracing.Trace("End - Custom Entity and no Activity -> true", 3, TracingCategory.Timing, correlationId);
                return true;
            }
            var statecode = await GetStateCode(information.LogicalName, information.Status.Value);
            Tracing.Trace("statecode", 3, TracingCategory.Parameters, correlationId, statecode);
            if (information.LogicalName == "email" && information.Status.Value == 8)
            {
                // FailedE-Mails are not going to be transfered and thus wont be parent of another record
                Tracing.Trace("End - Failed E-Mail -> false", 3, TracingCategory.Timing, correlationId);
                return false;
            }
            var inOpenState = statecode == await GetDefaultStateCode(information.LogicalName);
            Tracing.Trace("inOpenState", 3, TracingCategory.Parameters, correlationId, inOpenState);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return inOpenState;
        }

        /// <summary>
        ///     Gets the state code for the status code of the record
        /// </summary>
        /// <param name="entityName">The entity name of the record the information belongs to</param>
        /// <param name="statuscode">The current status code</param>
        /// <returns>The matching state code</returns>
        public async Task<int?> GetStateCode(string entityName, int statuscode)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("entityName", 3, TracingCategory.Parameters, correlationId, entityName);
            Tracing.Trace("statuscode", 3, TracingCategory.Parameters, correlationId, statuscode);
            var metadata = await MetadataCache.GetEntityMetadata(entityName);
            Tracing.Trace("metadata", 3, TracingCategory.Parameters, correlationId, metadata);
            var statuscodeMetadata = (StatusAttributeMetadata)metadata.Attributes.FirstOrDefault(s => s.LogicalName == "statuscode");
            Tracing.Trace("statuscodeMetadata", 3, TracingCategory.Parameters, correlationId, statuscodeMetadata);
            var optionmetadata = (StatusOptionMetadata)statuscodeMetadata?.OptionSet.Options.FirstOrDefault(o => o.Value == statuscode);
            Tracing.Trace("optionmetadata", 3, TracingCategory.Parameters, correlationId, optionmetadata);
            var stateCode = optionmetadata?.State;
            Tracing.Trace("stateCode", 3, TracingCategory.Parameters, correlationId, stateCode);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return stateCode;
        }

        /// <summary>
        ///     Gets the default value for the statecode of the given entity
        /// </summary>
        /// <param name="entityName">The entity name for which the default value should be retreived</param>
        /// <returns>The default value for the statecode of the given entity</returns>
        public async Task<int> GetDefaultStateCode(string entityName)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("entityName", 3, TracingCategory.Parameters, correlationId, entityName);
            var metadata = await MetadataCache.GetEntityMetadata(entityName);
            Tracing.Trace("metadata", 3, TracingCategory.Parameters, correlationId, metadata);
            var stateCodeMetadata = (StateAttributeMetadata)metadata.Attributes.FirstOrDefault(s => s.LogicalName == "statecode");
            Tracing.Trace("stateCodeMetadata", 3, TracingCategory.Parameters, correlationId, stateCodeMetadata);
            var defaultStateCode = stateCodeMetadata?.DefaultFormValue ?? 0;
            Tracing.Trace("defaultStateCode", 3, TracingCategory.Parameters, correlationId, defaultStateCode);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return defaultStateCode;
        }

        /// <summary>
        ///     Gets the default value for the statuscode of the given entity
        /// </summary>
        /// <param name="entityName">The entity name for which the default value should be retreived</param>
        /// <param name="stateCode">The state code for which the default value should be retrieved</param>
        /// <returns>The default value for the statuscode of the given entity</returns>
        public async Task<int> GetDefaultStatusCode(string entityName, int? stateCode = null)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("entityName", 3, TracingCategory.Parameters, correlationId, entityName);
            Tracing.Trace("stateCode", 3, TracingCategory.Parameters, correlationId, stateCode);
            stateCode = stateCode ?? await GetDefaultStateCode(entityName);
            var metadata = await MetadataCache.GetEntityMetadata(entityName);
            var stateCodeMetadata = metadata.Attributes.Where(s => s.LogicalName == "statecode").OfType<StateAttributeMetadata>().FirstOrDefault();
            var defaultStatusCode = stateCodeMetadata?.OptionSet.Options.Where(option => option.Value == stateCode).Select(option => ((StateOptionMetadata)option).DefaultStatus).FirstOrDefault() ?? -1;
            Tracing.Trace("defaultStatusCode", 3, TracingCategory.Parameters, correlationId, defaultStatusCode);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return defaultStatusCode;
        }

        /// <summary>
        ///     Executes a Retrieve Multiple Requests and retries it if it failes on specified conditions
        /// </summary>
        /// <param name="queryExpression">The expression representing the query</param>
        /// <param name="handler">
        ///     The retry handle for errors to determin whether a vaktion should be retried and when the next
        ///     retry should happen
        /// </param>
        /// <param name="errorCount">The number of previously faild tries</param>
        /// <returns>The result of the executed query</returns>
        public async Task<EntityCollection> ExecuteRetrieveMultiple(QueryBase queryExpression, RetryExecutionHandler handler = null, int errorCount = 0)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("queryExpression", 3, TracingCategory.Parameters, correlationId, queryExpression);
            Tracing.Trace("handler", 3, TracingCategory.Parameters, correlationId, handler);
            Tracing.Trace("errorCount", 3, TracingCategory.Parameters, correlationId, errorCount);
            EntityCollection returnCollection;
            try
            {
                returnCollection = await _pool.RetrieveMultipleAsync(queryExpression);
            }
            catch (LowDiskSpaceException)
            {
                // Don't log it as error - already done in the LowDiskSpaceException
                throw;
            }
            catch (Exception ex)
            {
                Tracing.Trace(ex.Message, 1, TracingCategory.Error, correlationId, ex);
                if (ex is ThreadAbortException)
                {
                    throw;
                }
                errorCount++;
                Tracing.Trace("errorCount", 3, TracingCategory.Values, correlationId, errorCount);
                if (handler == null || !await handler(this, new RetryRetrieveExecutionEventArgs(ex, errorCount)))
                {
                    Tracing.Trace("Retries exeeded", 3, TracingCategory.Controllflow, correlationId);
                    throw;
                }
                returnCollection = await ExecuteRetrieveMultiple(queryExpression, handler, errorCount);
            }
            Tracing.Trace("returnCollection", 3, TracingCategory.Results, correlationId, returnCollection);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return returnCollection;
        }

        /// <summary>
        ///     Executes the given Organization Request on the pool. <see cref="OrganizationServicePool" />
        /// </summary>
        /// <param name="request">The request to execute</param>
        /// <param name="userId">The id of the user on behalf of whom the call should be exectued</param>
        /// <param name="tracker">The Progress Tracker which will be communicated about exceuted requests.</param>
        /// <returns>The result of the excution of the request</returns>
        public Task<OrganizationResponse> Execute(OrganizationRequest request, Guid? userId = null, ProgressTracker tracker = null)
        {
            return _pool.ExecuteAsync(request, userId, tracker);
        }

        /// <summary>
        ///     Creates the given entity on the pool. <see cref="OrganizationServicePool" />
        /// </summary>
        /// <param name="record">The record to create</param>
        /// <returns>The id (<see cref="Guid" />) of the created record</returns>
        public Task<Guid> Create(Entity record)
        {
            return _pool.CreateAsync(record);
        }

        /// <summary>
        ///     Disassociates the given recordIds from the relationship
        /// </summary>
        /// <param name="entityName">The entity name (need to be consistent with the relationship)</param>
        /// <param name="id">The id of the record for which to disassociate the records referenced in the relationship</param>
        /// <param name="relationship">The name of the relationship</param>
        /// <param name="referenceCollection">
        ///     The collection of references that should be disassociated
        ///     <see cref="OrganizationServicePool" />
        /// </param>
        /// <returns>A task for async execution</returns>
        public Task Disassociate(string entityName, Guid id, Relationship relationship, EntityReferenceCollection referenceCollection)
        {
            return _pool.DisassociateAsync(entityName, id, relationship, referenceCollection);
        }

        /// <summary>
        ///     Associates the given recordIds to the relationship
        /// </summary>
        /// <param name="entityName">The entity name (need to be consistent with the relationship)</param>
        /// <param name="id">The id of the record for which to associate the records referenced in the relationship</param>
        /// <param name="relationship">The name of the relationship</param>
        /// <param name="referenceCollection">
        ///     The collection of references that should be associated
        ///     <see cref="OrganizationServicePool" />
        /// </param>
        /// <returns>A task for async execution</returns>
        public Task Associate(string entityName, Guid id, Relationship relationship, EntityReferenceCollection referenceCollection)
        {
            return _pool.AssociateAsync(entityName, id, relationship, referenceCollection);
        }

        /// <summary>
        ///     The method Executes a RetrieveMultiple Request on the pool based on a set of predefined query-types
        /// </summary>
        /// <param name="queryType">The predefined query to use</param>
        /// <param name="entityName">The name of the entity for which to retrieve records (optional when not needed for the given query-type)</param>
        /// <param name="tracker">The Progress Tracker which will be communicated about retrieved records.</param>
        /// <param name="handler">
        ///     The exception handler that should be used when retrieving the records. It is to handle exceptions
        ///     that are related to a lost connection (and other execptions that are retryable based on CRM provided extensions to the excption AnswWithRetryAfter and
        ///     AnswWithFaultSubcode). It also supports retries with reduced page size to avoid timeouts.
        /// </param>
        /// <param name="lastUpdate">A dae value for retrieveing the records modified after the given date</param>
        /// <param name="recordIds">Record IDs to retrieve. Overrides the case based on the queryType and the lastUpdate parameter</param>
        /// <returns>
        ///     A list of all retrieved records from CRM. This method has no size limitations so it might take a long time
        ///     to retreive all records
        /// </returns>
        public async Task<List<Entity>> RetrieveRecords(QueryType queryType, string entityName = null, ProgressTracker tracker = null, RetryExecutionHandler handler = null, DateTime? lastUpdate = null, IEnumerable<Guid> recordIds = null)
        {
            return await RetrieveRecords(await Generator.GetQuery(queryType, this, entityName), tracker, handler, lastUpdate, recordIds);
        }

        /// <summary>
        ///     Executes a RetrieveMultiple Request on the pool based on a QueryExpression
        /// </summary>
        /// <param name="query">The QueryExpression for the RetrieveMultiple query to execute</param>
        /// <param name="tracker">The Progress Tracker which will be communicated about retrieved records.</param>
        /// <param name="handler">
        ///     The exception handler that should be used when retrieving the records. It is to handle exceptions
        ///     that are related to a lost connection (and other execptions that are retryable based on CRM provided extensions to
        ///     the excption AnswWithRetryAfter and AnswWithFaultSubcode). It also supports retries with reduced page size to avoid
        ///     timeouts.
        /// </param>
        /// <param name="lastUpdate">A dae value for retrieveing the records modified after the given date</param>
        /// <param name="recordIds">Record IDs to retrieve. Overrides the case based on the queryType and the lastUpdate parameter</param>
        /// <param name="primaryIdAttributeName">The name of the Auto Id field. Defaults to the primery ID name if not provided.</param>
        /// <returns>
        ///     A list of all retrieved records from CRM. This method has no size limitations so it might take a long time
        ///     to retreive all records
        /// </returns>
        public async Task<List<Entity>> RetrieveRecords(QueryExpression query, ProgressTracker tracker = null, RetryExecutionHandler handler = null, DateTime? lastUpdate = null, IEnumerable<Guid> recordIds = null, string primaryIdAttributeName = null)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("query", 3, TracingCategory.Parameters, correlationId, query);
            Tracing.Trace("tracker", 5, TracingCategory.Parameters, correlationId, tracker);
            Tracing.Trace("handler", 5, TracingCategory.Parameters, correlationId, handler);
            Tracing.Trace("lastUpdate", 3, TracingCategory.Parameters, correlationId, lastUpdate);
            Tracing.Trace("recordIds", 3, TracingCategory.Parameters, correlationId, recordIds);
            var tmpQuery = query.Clone();
            var entityMetadata = await MetadataCache.GetEntityMetadata(tmpQuery.EntityName);
            Tracing.Trace("entityMetadata", 3, TracingCategory.Values, correlationId, entityMetadata);
            if (lastUpdate.HasValue && entityMetadata.Attributes.Any(item => item.LogicalName == "modifiedon"))
            {
                tmpQuery.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterEqual, lastUpdate.Value);
            }
            Tracing.Trace("tmpQuery - modifiedon", 3, TracingCategory.Values, correlationId, tmpQuery);

            var recordIdList = recordIds as List<Guid> ?? recordIds?.ToList();
            if (recordIdList == null)
            {
                recordIdList = new List<Guid>();
            }
            else if (!recordIdList.Any())
            {
                Tracing.Trace("End - no Records to retrieve", 3, TracingCategory.Timing, correlationId);
                // Nothing to retrieve => return empty list
                return new List<Entity>();
            }
            Tracing.Trace("recordIdList", 3, TracingCategory.Values, correlationId, recordIdList);
            var recordIdCondition = new ConditionExpression(primaryIdAttributeName ?? entityMetadata.PrimaryIdAttribute, ConditionOperator.In);
            IEnumerable<IEnumerable<Guid>> idPartitions = new List<List<Guid>> { new List<Guid>() };
            if (recordIdList.Any())
            {
                // Result should be limited to the given record Ids
                tmpQuery.Criteria.AddCondition(recordIdCondition);
                idPartitions = recordIdList.Partition(5000);
            }
            Tracing.Trace("idPartitions", 3, TracingCategory.Values, correlationId, idPartitions);
            // this list will be filled with all entities from CRM that meet the criteria in the query statement above
            var result = new List<Entity>();
            // Execute the Fetch one by one until All (if any) Fetches were executed
            foreach (var idPartition in idPartitions)
            {
                var partitionRecordIds = idPartition.ToList();
                var partitionCorrelationId = $"{correlationId}_{partitionRecordIds.FirstOrDefault():N}";
                Tracing.Trace("partitionRecordIds", 3, TracingCategory.Values, partitionCorrelationId, partitionRecordIds);
                recordIdCondition.Values.Clear();
                foreach (var partitionRecordId in partitionRecordIds)
                {
                    recordIdCondition.Values.Add(partitionRecordId);
                }
                try
                {
                    if (!tmpQuery.TopCount.HasValue)
                    {
                        tmpQuery.PageInfo.PageNumber = 1;
                        tmpQuery.PageInfo.PagingCookie = null;
                        tmpQuery.PageInfo.Count = 5000;
                    }
                    EntityCollection tmpResult;
                    do
                    {
                        Tracing.Trace("tmpQuery", 3, TracingCategory.Parameters, partitionCorrelationId, tmpQuery);
                        tmpResult = await ExecuteRetrieveMultiple(tmpQuery, handler);
                        Tracing.Trace("tmpResult", 3, TracingCategory.Parameters, partitionCorrelationId, tmpResult);
                        tracker?.IncrementCurrent(tmpResult.Entities.Count);
                        result.AddRange(tmpResult.Entities);
                        tmpQuery.PageInfo.PageNumber++;
                        tmpQuery.PageInfo.PagingCookie = tmpResult.PagingCookie;
                    } while (tmpResult.MoreRecords);
                }
                catch (LowDiskSpaceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // Should not happen at this stage.
                    // If it happen however we log the exepction as it might occur in waves
                    Tracing.Trace(e.Message, 1, TracingCategory.Error, partitionCorrelationId, e);
                }
            }
            Tracing.Trace("result", 3, TracingCategory.Values, correlationId, result);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
            return result;
        }

        /// <summary>
        ///     Loads the IsUserActive value for all users and stores it in the change cache
        /// </summary>
        /// <returns>Nothing (async Task)</returns>
        public async Task LoadUserStatus()
        {
            var result = await RetrieveRecords(QueryType.IsUserActiveCheck, null, null, null);
            result.AddToChangeInformation(this);
        }

        /// <summary>
        ///     Prepares the String Parameter of a Plugin to transfer a set of attributes to the target CRM instance
        /// </summary>
        /// <param name="record">The record of which some attributes should be transfered to the target system</param>
        /// <param name="transportAttributes">THe list of attributes of the parameter that should be transfered</param>
        /// <returns>Nothing (async Task)</returns>
        /// <remarks>This method makes use of a special template User</remarks>
        public async Task PreparePluginParameters(Entity record, params string[] transportAttributes)
        {
            var correlationId = _name ?? "";
            Tracing.Trace("Start", 3, TracingCategory.Timing, correlationId);
            Tracing.Trace("record", 3, TracingCategory.Parameters, correlationId, record);
            Tracing.Trace("transportAttributes", 3, TracingCategory.Parameters, correlationId, transportAttributes);
            var metadata = await MetadataCache.GetEntityMetadata(record.LogicalName);
            Tracing.Trace("metadata", 3, TracingCategory.Values, correlationId, metadata);
            var relationMetadata = metadata.ManyToOneRelationships.FirstOrDefault(r => r.ReferencedEntity == "systemuser" && r.ReferencingAttribute == "createdby");
            Tracing.Trace("relationMetadata", 3, TracingCategory.Values, correlationId, relationMetadata);
            if (relationMetadata == null)
            {
                Tracing.Trace("End - no metadata", 3, TracingCategory.Timing, correlationId);
                return;
            }
            var user = new Entity("systemuser") { Id = new Guid(PlugInStepManager.ConfigurationString) };
            var transferedAttributes = new List<string>();
            foreach (var attribute in transportAttributes)
            {
                if (!record.Contains(attribute))
                {
                    continue;
                }
                user[attribute] = record[attribute];
                if (LicenceManager.Licence.Type == LizenzTyp.Demo && record[attribute] is DateTime)
                {
                    // Plugins cannot hanlde DateTime values that are too close to DateTime.Now so we need to make sure we are not in the following second
                    user[attribute] = ((DateTime)record[attribute]).AddSeconds(-1);
                }
                var reference = record[attribute] as EntityReference;
                if (reference != null)
                {
                    user[attribute] = await RecordMappingCollection.Mapping.Map(reference, true);
                }
                transferedAttributes.Add(attribute);
            }
            Tracing.Trace("transferedAttributes", 3, TracingCategory.Values, correlationId, transferedAttributes);
            foreach (var attributeName in transferedAttributes)
            {
                record.Attributes.Remove(attributeName);
            }
            var relation = new Relationship(relationMetadata.SchemaName);
            if (record.LogicalName == "systemuser")
            {
                relation.PrimaryEntityRole = EntityRole.Referenced;
            }
            record.RelatedEntities.Add(relation, new EntityCollection(new List<Entity> { user }));
            Tracing.Trace("record", 3, TracingCategory.Parameters, correlationId, record);
            Tracing.Trace("End", 3, TracingCategory.Timing, correlationId);
        }

        /// <summary>
        ///     Gets the base UOM name from the sourc CRM system by quering the CRM system
        /// </summary>
        /// <param name="uomScheduleId">The ID of the uomSchedule for uhich to retrieve the base uom name</param>
        /// <returns>The name of the base uom based on the uomSchedule</returns>
        public async Task<string> GetBaseUomName(Guid uomScheduleId)
        {
            Tracing.Trace("Start", 3, TracingCategory.Timing, $"{uomScheduleId}");
            Tracing.Trace("uomScheduleId", 3, TracingCategory.Parameters, $"{uomScheduleId}", uomScheduleId);
            var baseUomNameQuery = await Generator.GetQuery(QueryType.BaseUomName, uomScheduleId.ToString());
            var baseUomName = (await RetrieveRecords(baseUomNameQuery, null, null, null)).Select(record => record.GetAttributeValue<string>("name")).FirstOrDefault();
            Tracing.Trace("baseUomName", 3, TracingCategory.Results, $"{uomScheduleId}", baseUomName);
            Tracing.Trace("End", 3, TracingCategory.Timing, $"{uomScheduleId}");
            return baseUomName;
        }
    }
}
