/*
 * Strips a fixed security role, and every role whose root parent is that role, from all teams on
 * the target connection. Process loads every team as an EntityReference and hands the list to
 * RemoveTeamRole. RemoveTeamRole gets the matching roles from GetCrmToOnlineRoles, queries the
 * teamroles link rows that pair those teams with those roles, then starts one disassociate task
 * per row and awaits them all. Progress goes through _tracker, which EntityProgressTracker wraps,
 * and both statuses move from Running to Finished together. A failed removal is traced without
 * stopping the others, but finding no matching role throws out of Process.
 */
using CrmToOnline.Connection;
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
    public sealed class RemoveTeamRoles : CtoProcess
    {
        private readonly ProgressTracker _tracker = new ProgressTracker("Target - Removing CRM to Online Roles for Teams");
        private readonly TargetCrmConnection _connection;
        /// <summary>
        /// Matched both as a roleid and as a parentrootroleid, so a role and the roles derived from
        /// it are found by one query.
        /// </summary>
        private static readonly Guid CrmToOnlineRoleGuid = new Guid("E8227664-88E4-E611-80F2-00155D00F36F");

        public RemoveTeamRoles(TargetCrmConnection connection) : base(CtoStage.Finish, "RemoveTeamRoles")
        {
            _connection = connection;
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // The wrapper is built here so it exists before Process runs and sets both statuses.
            EntityProgressTracker = new EntityProgressTracker("Remove Team Roles", _tracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker.Status = ProcessStatus.Running;
            _tracker.Status = ProcessStatus.Running;
            // The unfiltered QueryType.All retrieval is projected to EntityReferences in a
            // continuation, so only the team ids are kept for the link query.
            var teams = await _connection.RetrieveRecords(QueryType.All, "team", null, HandleRetryExecution)
                .ContinueWith(task => task.Result.Select(record => record.ToEntityReference()).ToList());
            Tracing.Trace("teams", 1, TracingCategory.Values, Name, teams);
            // Provisional total, which RemoveTeamRole replaces with the number of link rows it
            // finds.
            _tracker.Total = teams.Count;

            await RemoveTeamRole(teams);

            _tracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        private async Task RemoveTeamRole(IEnumerable<EntityReference> teams)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // Roles are loaded before the link query because their ids form its second In
            // condition; an empty result throws here, so that condition never gets an empty array.
            var teamroles = await GetCrmToOnlineRoles(HandleRetryExecution);
            Tracing.Trace("teamroles", 2, TracingCategory.Values, Name, teamroles);
            var teamRoleQuery = new QueryExpression("teamroles")
            {
                ColumnSet = new ColumnSet("teamid", "roleid")
            };
            teamRoleQuery.Criteria.AddCondition("teamid", ConditionOperator.In, teams.Select(t => t.Id.ToString()).ToArray());
            teamRoleQuery.Criteria.AddCondition("roleid", ConditionOperator.In, teamroles.Entities.Select(t => t.Id.ToString()).ToArray());
            // Requests one page of up to 5000 link rows.
            teamRoleQuery.PageInfo = new PagingInfo { Count = 5000, PageNumber = 1, PagingCookie = null, ReturnTotalRecordCount = false };
            Tracing.Trace("teamRoleQuery", 2, TracingCategory.Values, Name, teamRoleQuery);
            var teamRoles = await _connection.ExecuteRetrieveMultiple(teamRoleQuery, HandleRetryExecution);
            Tracing.Trace("teamRoles", 2, TracingCategory.Values, Name, teamRoles);
            // Progress is now counted per team-role link row rather than per team.
            _tracker.Total = teamRoles.Entities.Count;

            var disassociations = new List<Task>();
            foreach (var teamRole in teamRoles.Entities)
            {
                // Counted when the removal is queued, before its task has run.
                _tracker.IncrementCurrent();
                // Each link row gets its own Task.Run, so removals run concurrently; foreach gives
                // each lambda its own teamRole variable.
                disassociations.Add(Task.Run(async () =>
                {
                    try
                    {
                        Tracing.Trace("teamRole", 4, TracingCategory.Values, Name, teamRole);
                        // Guards the (Guid) casts below, which would throw on a row lacking either
                        // attribute.
                        if (teamRole.Contains("teamid") && teamRole.Contains("roleid"))
                        {
                            var teamReference = new EntityReference("team", (Guid)teamRole["teamid"]);
                            Tracing.Trace("teamReference", 4, TracingCategory.Values, Name, teamReference);
                            var roleReference = new EntityReference("role", (Guid)teamRole["roleid"]);
                            Tracing.Trace("roleReference", 4, TracingCategory.Values, Name, roleReference);

                            // Removes just this one role from the team through the
                            // teamroles_association relationship.
                            await _connection.Disassociate(teamReference.LogicalName, teamReference.Id, new Relationship("teamroles_association"),
                                new EntityReferenceCollection(new[] { roleReference }));
                        }
                        else { Tracing.Trace("missing Team or Role", 1, TracingCategory.Timing, Name); }
                    }
                    catch (Exception ex)
                    {
                        // The catch sits inside each task, so one failed removal is only traced
                        // and does not fault the Task.WhenAll below.
                        Tracing.Trace(ex.Message, 1, TracingCategory.Error, Name, ex);
                    }
                }));
            }
            await Task.WhenAll(disassociations);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        private async Task<EntityCollection> GetCrmToOnlineRoles(RetryExecutionHandler handler)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // Finds roles where either roleid or parentrootroleid equals the fixed id. For
            // example, a root role R and a derived role whose parentrootroleid is R are both
            // returned.
            var roleQuery = new QueryExpression
            {
                EntityName = "role",
                ColumnSet = new ColumnSet("roleid", "businessunitid"),
                Criteria =
                    {
                        FilterOperator = LogicalOperator.Or,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = "parentrootroleid",
                                Operator = ConditionOperator.Equal,
                                Values = { CrmToOnlineRoleGuid }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "roleid",
                                Operator = ConditionOperator.Equal,
                                Values = { CrmToOnlineRoleGuid }
                            }
                        }
                    },
                PageInfo =
                {
                    Count = 5000,
                    PageNumber = 1,
                    PagingCookie = null,
                    ReturnTotalRecordCount = false
                }
            };
            Tracing.Trace("roleQuery", 2, TracingCategory.Values, Name, roleQuery);
            var roles = await _connection.ExecuteRetrieveMultiple(roleQuery, handler);
            Tracing.Trace("roles", 2, TracingCategory.Values, Name, roles);
            // No match aborts the whole process before any link row is queried.
            if (!roles.Entities.Any())
            {
                Tracing.Trace("End - CTO Roles not found", 1, TracingCategory.Timing, Name);
                throw new Exception("No CrmToOnlineRole was found on Receiving CRM");
            }
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
            return roles;
        }
    }
}
