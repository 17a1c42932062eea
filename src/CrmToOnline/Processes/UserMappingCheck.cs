/*
 * Checks the user setup of the source and target systems before a transfer and returns how serious
 * the findings are. Process first queries the target for mapped users and the fallback user that
 * are not read-write, or are disabled. It then runs eight checks in a fixed order and advances a
 * progress tracker after each one. Every finding is traced, added to ErrorLog and raised as an
 * alert on EntityProgressTracker, and it raises the StoppingPoint result. GetNonAdmins serves the
 * two checks of the transfer credentials, one against each connection.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    /// <summary>
    /// Runs in the PreCheck stage and returns StoppingPoint.Always when nothing was found,
    /// OnWarnings for a configuration gap, and OnErrors for any failed check.
    /// </summary>
    public class UserMappingCheck : CtoProcess<StoppingPoint>
    {
        private readonly TargetCrmConnection _targetConnection;
        private readonly SourceCrmConnection _sourceConnection;

        /// <summary>
        /// Counts the eight check steps of Process; its Total is set once the target query has
        /// returned.
        /// </summary>
        private readonly ProgressTracker _getUserTargetTracker = new ProgressTracker("Target - Getting user disabled users");

        public UserMappingCheck(SourceCrmConnection sourceConnection, TargetCrmConnection targetConnection)
            : base(CtoStage.PreCheck, nameof(UserMappingCheck))
        {
            _sourceConnection = sourceConnection;
            _targetConnection = targetConnection;

            // The step tracker is nested in EntityProgressTracker, which also receives every alert
            // text raised by the checks.
            EntityProgressTracker = new EntityProgressTracker("Get disabled user from target", null, _getUserTargetTracker);
        }

        public override async Task<StoppingPoint> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, nameof(UserMappingCheck), null, nameof(Process));
            EntityProgressTracker.Status = ProcessStatus.Running;
            _getUserTargetTracker.Status = ProcessStatus.Running;

            // Selects target users whose id is one of the mapped target ids or the fallback user,
            // and whose last name is not SYSTEM or INTEGRATION. The ids are passed as strings
            // because the In condition takes an object array.
            var invalidUserQuery = new QueryExpression("systemuser")
            {
                ColumnSet = new ColumnSet("fullname", "lastname", "domainname", "accessmode", "isdisabled"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION"),
                        new ConditionExpression(
                            "systemuserid"
                            , ConditionOperator.In
                            , RecordMappingCollection.Mapping.UserMapping.Mappings.Select(m => m.TargetId)
                                .Concat(new[] { await _targetConnection.GetFallBackUser() })
                                .Select(g => (object)g.ToString()).ToArray())
                    }
                },
                PageInfo = new PagingInfo
                {
                    Count = 5000,
                    PageNumber = 1,
                    PagingCookie = null,
                    ReturnTotalRecordCount = false
                }
            };
            // This OR group is ANDed onto the criteria. When InactiveUserMapping is on, only the
            // accessmode condition is present, so disabled users with access mode 0 are never
            // fetched and the disabled-user loop below does not report them.
            var accessModeFilter = new FilterExpression(LogicalOperator.Or);
            accessModeFilter.Conditions.Add(new ConditionExpression("accessmode", ConditionOperator.NotEqual, 0));
            if (!Configuration.InactiveUserMapping)
            {
                accessModeFilter.AddCondition(new ConditionExpression("isdisabled", ConditionOperator.NotEqual, false));
            }
            invalidUserQuery.Criteria.AddFilter(accessModeFilter);

            Tracing.Trace(nameof(invalidUserQuery), 1, TracingCategory.Values, nameof(UserMappingCheck), invalidUserQuery, nameof(Process));
            var invalidUsers = await _targetConnection.ExecuteRetrieveMultiple(invalidUserQuery, HandleRetryExecution);
            Tracing.Trace(nameof(invalidUsers), 1, TracingCategory.Values, nameof(UserMappingCheck), invalidUsers, nameof(Process));

            // Eight matches the eight IncrementCurrent calls below, so adding or removing a check
            // step means changing this number.
            _getUserTargetTracker.Total = 8;

            // Each check can only raise the result. OnWarnings is set by the first check, so later
            // checks can override it with OnErrors, but no check lowers an error back to a
            // warning.
            var result = StoppingPoint.Always;

            // In multi-account mode with no fallback user configured, source users without a
            // mapping have no target owner. This is reported as a warning and does not block the
            // transfer as an error would.
            if (Configuration.TargetCredentials.IsMultiAccount && Configuration.FallBackUser == Guid.Empty)
            {
                var alertText = $"Connection to target system is configured for multi acoount mode, but no fallback user has been configured for unmapped source users.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(new CtoError(alertText) { RequestName = "User Mapping Check" });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnWarnings;
            }
            _getUserTargetTracker.IncrementCurrent();

            // The lookup runs only when a fallback id is set. An empty result means the id does
            // not exist in the target, which is an error.
            if (Configuration.FallBackUser != Guid.Empty && !(await _targetConnection.RetrieveRecords(QueryType.All, "systemuser", null, null, null, new[]{Configuration.FallBackUser})).Any())
            {
                var alertText = $"The Fallback User({Configuration.FallBackUser}) was not found in target CRM.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(new CtoError(alertText) { ItemReference = new EntityReference("systemuser", Configuration.FallBackUser), RequestName = "User Mapping Check" });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // Access mode 0 counts as read-write. A record without the attribute yields null, and
            // null != 0 is true, so a missing access mode is also reported.
            foreach (var invalidUser in invalidUsers.Entities.Where(record => record.GetAttributeValue<OptionSetValue>("accessmode")?.Value != 0))
            {
                Tracing.Trace(nameof(invalidUser), 4, TracingCategory.Values, nameof(UserMappingCheck), invalidUser, nameof(Process));
                var alertText = $"Access mode of systemuser {invalidUser["fullname"]} with id {invalidUser["systemuserid"]} is not Read-Write";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = invalidUser.ToEntityReference(),
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }

            // GetAttributeValue<bool> returns false when the attribute is absent, so only records
            // that explicitly hold isdisabled = true are reported here.
            foreach (var invalidUser in invalidUsers.Entities.Where(record => record.GetAttributeValue<bool>("isdisabled")))
            {
                Tracing.Trace(nameof(invalidUser), 4, TracingCategory.Values, nameof(UserMappingCheck), invalidUser, nameof(Process));
                var alertText = $"Systemuser {invalidUser["fullname"]} with id {invalidUser["systemuserid"]} is disabled";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = invalidUser.ToEntityReference(),
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // Collects the target id that each configured source user maps to. Source users with
            // no mapping, where Map returns null, are skipped and cannot cause a duplicate.
            var mappedUsers = new List<Guid>();

            foreach (var userId in Configuration.UpdateSourceUsers)
            {
                var mappedReference = await RecordMappingCollection.Mapping.Map(new EntityReference("systemuser", userId));
                if (mappedReference == null)
                {
                    continue;
                }
                mappedUsers.Add(mappedReference.Id);
            }

            // Reports each target id that appears more than once. For example, if source users A
            // and B both map to target T, the list is [T, T] and one error is logged for T.
            foreach (var userId in mappedUsers.GroupBy(item => item)
                .Where(item => item.Count() > 1)
                .Select(item => item.Key))
            {
                var alertText = $"User with Id {userId} has more than one source user mapped but no primary mapping declared or there are multiple primary mapping for this user.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = new EntityReference("systemuser", userId),
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // These are source users that are active but have no security roles; each one is an
            // error.
            var sourceUsersWithoutRoles = await _sourceConnection.RetrieveRecords(QueryType.ActiveUsersWithoutRoles);
            foreach (var user in sourceUsersWithoutRoles)
            {
                var alertText = $"Source systemuser {user["fullname"]} with id {user.Id} is active and has no Roles.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = new EntityReference("systemuser", user.Id),
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // Checks the user id of each source credential; any id that the AdminUsers query does
            // not return is reported.
            var sourceNonAdmins = await GetNonAdmins(Configuration.SourceCredentials.Credentials.Select(item => item.UserId), _sourceConnection);
            foreach (var nonAdmin in sourceNonAdmins)
            {
                var alertText = $"The user (used to transfer data) does not have the System Administrator role in source CRM.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = nonAdmin,
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // Same check for the target credentials, run against the target connection.
            var targetNonAdmins = await GetNonAdmins(Configuration.TargetCredentials.Credentials.Select(item => item.UserId), _targetConnection);
            foreach (var nonAdmin in targetNonAdmins)
            {
                var alertText = $"The user (used to transfer data) does not have the System Administrator role in target CRM.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(
                    new CtoError(alertText)
                    {
                        ItemReference = nonAdmin,
                        RequestName = "User Mapping Check"
                    });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // A primary mapping whose IsDisabled flags include Target points at a user who is
            // inactive in the target, so user records and systemuser fields cannot be transferred
            // to that user.
            foreach (var userMapping in RecordMappingCollection.Mapping.UserMapping.Mappings
                .Where(item => item.IsPrimary && item.IsDisabled.HasFlag(Direction.Target)))
            {
                var alertText = $"The user with id {userMapping.TargetId} is inactive in Target. Transfer of Systemuser Fields and User Records is not possible for this user. The Primary setting ist not valid for this user.";
                Tracing.Trace(alertText, 2, TracingCategory.Error, nameof(UserMappingCheck), null, nameof(Process));
                ErrorLog.AddError(new CtoError(alertText)
                {
                    ItemReference = new EntityReference("systemuser", Configuration.FallBackUser),
                    RequestName = "User Mapping Check"
                });
                EntityProgressTracker.Alert(alertText);

                result = StoppingPoint.OnErrors;
            }
            _getUserTargetTracker.IncrementCurrent();

            // Both trackers are marked finished only after all eight steps have run; an exception
            // from an earlier await leaves them in the Running state.
            _getUserTargetTracker.Status = ProcessStatus.Finished;

            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace(nameof(result), 1, TracingCategory.Results, nameof(UserMappingCheck), result, nameof(Process));
            Tracing.Trace("End", 1, TracingCategory.Timing, nameof(UserMappingCheck), null, nameof(Process));
            return result;
        }

        /// <summary>
        /// Returns a reference for each given user id that the connection's AdminUsers query does
        /// not return when it is limited to those ids. The references keep the input order.
        /// </summary>
        private async Task<IEnumerable<EntityReference>> GetNonAdmins(IEnumerable<Guid> userIds, CrmConnection connection)
        {
            // The ids are enumerated twice, once as the query filter and once in the loop, so they
            // are materialized first unless they are already a List.
            var users = userIds as List<Guid> ?? userIds.ToList();

            // The AdminUsers query is built asynchronously and then executed for just these record
            // ids. Any record it returns counts as an admin.
            var admins = (
                await connection
                    .RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.AdminUsers), recordIds: users)).Select(record => record.Id).ToList();

            var nonAdminUsers = new List<EntityReference>();

            // A duplicate id in the input that is not an admin yields one reference for each
            // occurrence, so it is reported once for each.
            foreach (var userId in users)
            {
                if (admins.Contains(userId))
                {
                    continue;
                }
                nonAdminUsers.Add(new EntityReference("systemuser", userId));
            }

            return nonAdminUsers;
        }
    }
}
