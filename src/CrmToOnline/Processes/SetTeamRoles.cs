/*
 * Gives each team on the target connection that lacks it the fixed role copy belonging to the
 * team's business unit. Process loads all teams to set a provisional total, then calls
 * SetTeamRole. SetTeamRole gets the matching roles, queries the teams linked to none of them,
 * picks for each team the role in its business unit and starts one associate task per team. Each
 * association runs concurrently, and a continuation traces any failure and advances the tracker,
 * so Task.WhenAll finishes without throwing for failed associations. Finding no matching role
 * throws out of Process.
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
    public sealed class SetTeamRoles : CtoProcess
    {
        private readonly ProgressTracker _tracker = new ProgressTracker("Target - Setting CRM to Online Roles for Teams");
        private readonly TargetCrmConnection _connection;
        /// <summary>
        /// Set from the constructor argument, so traces carry the caller-chosen name instead of a
        /// fixed one.
        /// </summary>
        public override string Name { get; }
        private static readonly Guid CrmToOnlineRoleGuid = new Guid("E8227664-88E4-E611-80F2-00155D00F36F");

        public SetTeamRoles(TargetCrmConnection connection, string name) : base(CtoStage.Administration, "SetTeamRoles")
        {
            _connection = connection;
            Name = name;
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker = new EntityProgressTracker("Set Team Roles", _tracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker.Status = ProcessStatus.Running;
            _tracker.Status = ProcessStatus.Running;
            var teams = await _connection.RetrieveRecords(QueryType.All, "team", null, HandleRetryExecution)
                .ContinueWith(task => task.Result.Select(record => record.ToEntityReference()).ToList());
            Tracing.Trace("teams", 2, TracingCategory.Values, Name, teams);
            // Provisional total, which SetTeamRole replaces with the number of teams its own query
            // finds.
            _tracker.Total = teams.Count;

            await SetTeamRole();

            _tracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public async Task SetTeamRole()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // Roles come first because their ids filter the join below and their business units
            // pick each team's role; an empty result throws before any team is queried.
            var crmToOnlineRoles = await GetCrmToOnlineRoles();
            Tracing.Trace("crmToOnlineRoles", 2, TracingCategory.Values, Name, crmToOnlineRoles);
            var teamsQuery = new QueryExpression("team")
            {
                ColumnSet = new ColumnSet("teamid", "businessunitid", "name"),
                LinkEntities =
                {
                    new LinkEntity
                    {
                        // A left outer join to teamroles, limited by LinkCriteria to the matched
                        // roles. Combined with the null test on teamroles.teamroleid in Criteria,
                        // it works as an anti-join: team A already holding one of the roles gets a
                        // non-null teamroleid and drops out, while team B holding none keeps a
                        // null row and is returned.
                        Columns = new ColumnSet("teamroleid"),
                        LinkFromAttributeName = "teamid",
                        LinkToAttributeName = "teamid",
                        JoinOperator = JoinOperator.LeftOuter,
                        LinkFromEntityName = "team",
                        LinkToEntityName = "teamroles",
                        LinkCriteria = new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("roleid", ConditionOperator.In, crmToOnlineRoles.Entities.Select(e => e.Id.ToString()).ToArray())
                            }
                        }
                    }
                },
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions =
                    {
                        new ConditionExpression("teamroleid", ConditionOperator.Null){EntityName = "teamroles"}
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

            // Team metadata is checked first so the teamtype filter is added only where the
            // attribute exists; when it exists, only teams with teamtype 0 are queried.
            if ((await _connection.MetadataCache.GetEntityMetadata("team")).Attributes.Any(a => a.LogicalName == "teamtype"))
            {
                teamsQuery.Criteria.AddCondition(new ConditionExpression("teamtype", ConditionOperator.Equal, 0));
            }

            Tracing.Trace("teamsQuery", 2, TracingCategory.Values, Name, teamsQuery);
            var teamsResult = await _connection.ExecuteRetrieveMultiple(teamsQuery, HandleRetryExecution);
            Tracing.Trace("teamsResult", 2, TracingCategory.Values, Name, teamsResult);
            // Only teams that reach an association advance the tracker; skipped teams never do.
            _tracker.Total = teamsResult.Entities.Count;
            var associations = new List<Task>();
            foreach (var team in teamsResult.Entities)
            {
                Tracing.Trace("team", 3, TracingCategory.Values, Name, team);
                if (team.Contains("businessunitid"))
                {
                    // Only the Id of the business unit reference is used, for matching against
                    // each role's business unit.
                    var businessunit = (EntityReference)team["businessunitid"];
                    Tracing.Trace("businessunit", 3, TracingCategory.Values, Name, businessunit);

                    // Picks the role copy whose businessunitid equals the team's own. For example,
                    // a team in unit X gets the role whose businessunitid is X; if roles exist
                    // only for unit Y, the team is skipped. Roles lacking businessunitid never
                    // match.
                    var ctoRole = crmToOnlineRoles.Entities.FirstOrDefault(a => a.Contains("businessunitid") && ((EntityReference)a["businessunitid"]).Id == businessunit.Id);
                    Tracing.Trace("ctoRole", 3, TracingCategory.Values, Name, ctoRole);
                    if (ctoRole == null)
                    {
                        Tracing.Trace("no CTO Role for this Business Unit -> skip", 3, TracingCategory.Controllflow, Name);
                        continue;
                    }

                    // Associate starts without being awaited, so all teams are processed
                    // concurrently and joined at Task.WhenAll.
                    associations.Add(_connection.Associate(team.LogicalName, team.Id, new Relationship("teamroles_association"),
                            new EntityReferenceCollection(new[] { ctoRole.ToEntityReference() }))
                        .ContinueWith(task =>
                        {
                            // A faulted association is only traced; the continuation does not
                            // rethrow, so the task added to the list completes normally.
                            if (task.IsFaulted && task.Exception != null)
                            {
                                Tracing.Trace(task.Exception.Message, 1, TracingCategory.Error, Name, task.Exception);
                            }
                            // Runs after every association, whether it succeeded or failed.
                            _tracker.IncrementCurrent();
                        }));
                }
                else { Tracing.Trace("no Bussiness Unit -> skip", 3, TracingCategory.Controllflow, Name); }
            }
            await Task.WhenAll(associations);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        /// <summary>
        /// The same OR query on roleid and parentrootroleid as used for removal, also reading
        /// businessunitid, which the per-team role lookup needs.
        /// </summary>
        private async Task<EntityCollection> GetCrmToOnlineRoles()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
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
            Tracing.Trace("roleQuery", 3, TracingCategory.Values, Name, roleQuery);
            var roleresult = await _connection.ExecuteRetrieveMultiple(roleQuery, HandleRetryExecution);
            Tracing.Trace("roleresult", 3, TracingCategory.Values, Name, roleresult);

            // Throwing here stops SetTeamRole before any team query or association.
            if (roleresult.Entities.Count <= 0)
            {
                Tracing.Trace("End - CTO Role not found", 1, TracingCategory.Timing, Name);
                throw new Exception("No CrmToOnlineRole was found on Receiving CRM");
            }
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
            return roleresult;
        }
    }
}
