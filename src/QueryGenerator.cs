/*
 * Builds Dataverse QueryExpression objects for a fixed set of QueryType values, and leaves running
 * them to the caller. Each switch case sets the target entity, the columns, the conditions and any
 * linked entities, and reads case-specific arguments from the values array. A few cases also need
 * a CrmConnection so they can read entity metadata through its MetadataCache, and UserCount reads
 * the static Configuration. The one shared instance is exposed as Generator. Every call writes
 * start, parameter, result and end lines to a CsvTracing tracer, keyed by the query type name, and
 * every query starts on the first page with 5000 records per page.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline
{
    /// <summary>
    /// Its only field is the tracer, and each call builds a new QueryExpression, so one instance
    /// can serve every caller.
    /// </summary>
    public class QueryGenerator
    {
        /// <summary>
        /// Forwards to the main overload with a null connection. As a result, CloseRecords throws
        /// ArgumentException, and AllWithAttributes keeps its attribute names without checking them
        /// against metadata.
        /// </summary>
        public async Task<QueryExpression> GetQuery(QueryType queryType, params string[] values)
        {
            return await GetQuery(queryType, null, values);
        }

        /// <summary>
        /// The shape of the query depends only on queryType, and values carries that case's
        /// arguments, such as an entity name, attribute names, ids or a lower date bound. The
        /// method is async because some cases await metadata from the connection. Any query type
        /// not listed here throws ArgumentOutOfRangeException.
        /// </summary>
        public async Task<QueryExpression> GetQuery(QueryType queryType, CrmConnection? connection = null, params string[] values)
        {
            // The correlation id is just the enum name, for example "Privileges". Trace lines from
            // different query types can be told apart, but calls of the same type share one id.
            var correlationId = $"{queryType}";
            _tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            _tracing.Trace("queryType", 1, TracingCategory.Parameters, correlationId, queryType);
            _tracing.Trace("values", 1, TracingCategory.Parameters, correlationId, values);

            // Page 1 with a null paging cookie describes the first page, so the caller has to
            // advance PageNumber and PagingCookie to read further pages. With
            // ReturnTotalRecordCount false, the response carries no total count.
            var query = new QueryExpression
            {
                PageInfo = new PagingInfo
            {
                // PageSize should always be set to its largest value of 5000 to ensure the paging process is as efficient as possible.
                // If this floor is removed, this tool will send out more server requests than necessary and slow down CtoO.
                Count = 5000,
                                PageNumber = 1,
                                PagingCookie = null,
                                ReturnTotalRecordCount = false
                            }
            };

            switch (queryType)
            {
                // EntityName is set from the first value only when at least one value is
                // non-blank; otherwise it stays unset. Every column is requested.
                case QueryType.All:
                    {
                        if (values.Any(item => !string.IsNullOrWhiteSpace(item)))
                        {
                            query.EntityName = values.First();
                        }
                        query.ColumnSet = new ColumnSet(true);
                        break;
                    }
                // Reads only the parent customer lookup of each contact, and adds no filter.
                case QueryType.ContactAccount:
                    {
                        query.EntityName = "contact";
                        query.ColumnSet = new ColumnSet("parentcustomerid");
                        break;
                    }
                case QueryType.Privileges:
                    {
                        // Reads every privilege with its name, id, version and the four depth
                        // flags that say at which access levels it can be granted.
                        query.EntityName = "privilege";
                        query.ColumnSet = new ColumnSet("name", "privilegeid", "versionnumber", "canbebasic", "canbedeep", "canbeglobal", "canbelocal");
                        break;
                    }
                // No criteria are added, so every systemuser row comes back with only its disabled
                // flag.
                case QueryType.IsUserActiveCheck:
                    {
                        query.EntityName = "systemuser";
                        query.ColumnSet = new ColumnSet("isdisabled");
                        break;
                    }
                case QueryType.BpfInstances:
                    {
                        // Uses the same rule as QueryType.All: the first value names the entity
                        // when any value is non-blank, and all columns are read.
                        if (values.Any(item => !string.IsNullOrWhiteSpace(item)))
                        {
                            query.EntityName = values.First();
                        }
                        query.ColumnSet = new ColumnSet(true);
                        break;
                    }
                // All values are matched against uniquename with In, so one query resolves several
                // processes at once.
                case QueryType.FindBpfProcess:
                    {
                        query.EntityName = "workflow";
                        query.Criteria.AddCondition("uniquename", ConditionOperator.In, values);
                        query.ColumnSet = new ColumnSet("workflowid", "statecode", "primaryentity", "uniquename");
                        break;
                    }
                case QueryType.ProcessStages:
                    {
                        // Only the first value is read as the process id, and any further values
                        // are ignored.
                        query.EntityName = "processstage";
                        query.ColumnSet = new ColumnSet("primaryentitytypecode");
                        query.Criteria.AddCondition("processid", ConditionOperator.Equal, values.FirstOrDefault());
                        break;
                    }
                // Finds enabled users with no role, leaving out last names SYSTEM and INTEGRATION.
                // This is done with a left outer join to systemuserroles plus a null test on the
                // joined roleid.
                case QueryType.ActiveUsersWithoutRoles:
                    {
                        query.EntityName = "systemuser";
                        query.ColumnSet = new ColumnSet("fullname", "systemuserid");
                        // "Role" refers to the alias set on the link below. The null test works
                        // only while the two names match exactly, and a user with at least one
                        // role row fails it.
                        query.Criteria.AddCondition("Role", "roleid", ConditionOperator.Null);
                        query.Criteria.AddCondition("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION");
                        query.Criteria.AddCondition("isdisabled", ConditionOperator.Equal, false);

                        // A left outer join keeps users who have no systemuserroles row. An inner
                        // join would drop exactly the users this query is meant to find.
                        var link = query.AddLink("systemuserroles", "systemuserid", "systemuserid", JoinOperator.LeftOuter);
                        link.EntityAlias = "Role";
                        break;
                    }

                case QueryType.FiscalYearSettings:
                    {
                        // Reads only the fiscal calendar settings of the organization row, with no
                        // filter.
                        query.EntityName = "organization";
                        query.ColumnSet = new ColumnSet("fiscalcalendarstart", "fiscalperiodformat", "fiscalyearformatsuffix", "fiscalyeardisplaycode", "fiscalyearformat", "fiscalperiodtype", "fiscalyearformatprefix", "fiscalperiodformatperiod", "fiscalyearformatyear", "fiscalyearperiodconnect", "isfiscalperiodmonthbased");
                        break;
                    }
                case QueryType.CheckUserIsAdmin:
                    {
                        // EqualUserId matches the user the connection runs as. No columns are
                        // requested, so a returned row only shows that this user holds a role
                        // built from the admin role template.
                        query.EntityName = "systemuser";
                        query.Criteria.AddCondition("systemuserid", ConditionOperator.EqualUserId);
                        // AddLink returns the link it creates, so the second call hangs role off
                        // systemuserroles, and link ends up as the role link. The condition below
                        // therefore tests the role's template id.
                        var link = query
                            .AddLink("systemuserroles", "systemuserid", "systemuserid", JoinOperator.Inner)
                            .AddLink("role", "roleid", "roleid", JoinOperator.Inner);
                        link.LinkCriteria.AddCondition("roletemplateid", ConditionOperator.Equal, EntityInformationCollection.AdminRoleTemplateGuid);
                        break;
                    }
                case QueryType.CloseRecords:
                    {
                        if (connection == null)
                        {
                            // CloseRecords reads entity metadata later on, so it refuses to run
                            // without a connection.
                            throw new ArgumentException("Connection Required.", nameof(connection));
                        }

                        // values[0] names the entity, and First throws InvalidOperationException
                        // when values is empty.
                        var entityName = values.First();
                        query.EntityName = entityName;
                        // values[1] is an optional lower bound for modifiedon. Without it, the
                        // query returns every record of the entity with the default columns.
                        if (values.Length > 1 && values[1] != null)
                        {
                            // The close information's KeyEntity names the entity whose
                            // modifications decide which close records to read. When it is absent,
                            // no date filter is added.
                            var close = EntityInformationCollection.Target[entityName]?.CloseInformation;
                            if (close != null)
                            {
                                var metadata = await connection.MetadataCache.GetEntityMetadata(entityName);

                                // Picks the first many-to-one relationship from this entity to
                                // KeyEntity. For entity X with a lookup to K, it inner joins X's
                                // referencing attribute to K's referenced attribute and keeps only
                                // rows whose K.modifiedon is on or after values[1].
                                var relationship = metadata.ManyToOneRelationships.FirstOrDefault(relation => relation.ReferencedEntity == close.KeyEntity);
                                // If no such relationship exists, the query falls back to
                                // returning all records of the entity without a date filter.
                                if (relationship != null)
                                {
                                    LinkEntity value;
                                    query.LinkEntities.Add(value = new LinkEntity(relationship.ReferencingEntity, relationship.ReferencedEntity, relationship.ReferencingAttribute, relationship.ReferencedAttribute, JoinOperator.Inner));
                                    value.LinkCriteria.Conditions.Add(new ConditionExpression("modifiedon", ConditionOperator.GreaterEqual, values[1]));
                                }
                            }
                        }

                        break;
                    }
                case QueryType.CloseCleanupResolution:
                    {
                        // values[0] names the entity. The columns are createdon plus the key
                        // attribute named by the entity's close information.
                        var entityName = values.First();
                        query.EntityName = entityName;
                        query.ColumnSet = new ColumnSet("createdon", EntityInformationCollection.Target[entityName].CloseInformation.KeyEntityAttributeName);
                        if (values.Length > 1 && values[1] != null)
                        {
                            // transferred close records keep the createdon of the source, so only the ones created since the last run are checked
                            query.Criteria.AddCondition("createdon", ConditionOperator.GreaterEqual, values[1]);
                        }

                        break;
                    }
                case QueryType.CancelledResolutions:
                    {
                        // values[0] is the entity and values[1] is a prefix for a lookup column.
                        // For example, {"x", "incident"} reads the column "incidentid" along with
                        // createdon, modifiedon and modifiedby.
                        query.EntityName = values[0];
                        query.ColumnSet = new ColumnSet("createdon", "modifiedon", "modifiedby", values[1] + "id");
                        // Only rows whose statuscode equals 3 are returned.
                        query.Criteria.AddCondition(new ConditionExpression("statuscode", ConditionOperator.Equal, 3));
                        break;
                    }
                // Goal: the inactive marketing lists that quick campaigns (bulkoperation) regard
                case QueryType.Goal:
                case QueryType.InactiveMarketingLists:
                    {
                        // Goal has no body of its own and falls through to this one, so Goal and
                        // InactiveMarketingLists build identical queries: lists with statecode 1,
                        // read with id and state columns.
                        query.EntityName = "list";
                        query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 1);
                        query.ColumnSet = new ColumnSet("listid", "statecode", "statuscode");
                        break;
                    }
                case QueryType.ActivePlugInSteps:
                    {
                        query.EntityName = "sdkmessageprocessingstep";
                        query.ColumnSet = new ColumnSet("name");
                        // Sorting by name gives a stable order between runs.
                        query.AddOrder("name", OrderType.Ascending);
                        query.Criteria.AddCondition("ishidden", ConditionOperator.Equal, false);
                        query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Filter: Active Steps
                        query.Criteria.AddCondition("stage", ConditionOperator.In, 10, 20, 40); // Filter: the Pre-Validation, Pre-Operation and Post-Operation stages
                                                                                                //All these filters prevent system steps from being listed, and System steps should not be migrated.

                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "sdkmessageprocessingstep",
                            LinkFromAttributeName = "sdkmessagefilterid",
                            LinkToEntityName = "sdkmessagefilter",
                            LinkToAttributeName = "sdkmessagefilterid",
                            EntityAlias = "Entity", // For Entity name retrieval
                            Columns = new ColumnSet("primaryobjecttypecode"), // For Entity name retrieval
                            JoinOperator = JoinOperator.LeftOuter
                        });
                        break;
                    }
                // The result is active, unparented processes that match one of three branches:
                // category 4 or 5, category 2 with trigger scope 2, or category 0 with at least
                // one trigger. Rows are ordered by category and then by name.
                case QueryType.ActiveProcesses:
                    {
                        query.EntityName = "workflow";
                        query.ColumnSet = new ColumnSet("primaryentity", "name", "workflowid", "category");
                        query.AddOrder("category", OrderType.Ascending);
                        query.AddOrder("name", OrderType.Ascending);
                        query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 1);

                        // Active Classic Workflows and Real-Time WorkFlows will both have a parent workflow, so we must filter to ensure CTO does not try to migrate a duplicate process.
                        query.Criteria.AddCondition("parentworkflowid", ConditionOperator.Null);
                        // AddFilter adds an Or child under the root criteria, which default to
                        // And. The branches below are OR-ed with each other, and the whole group
                        // is AND-ed with the statecode and parentworkflowid conditions.
                        var filter = query.Criteria.AddFilter(LogicalOperator.Or);

                        // First get real time processes that are meant to be returned like Active Real-Time WorkFlows and Active Action Workflows
                        filter.AddCondition("category", ConditionOperator.In, 4, 5);
                        // A FilterExpression without an operator defaults to And, so both the
                        // category and the trigger scope conditions must hold.
                        filter.AddFilter(new FilterExpression
                        {
                            Conditions = {
                            new ConditionExpression("category", ConditionOperator.Equal, 2), // Active Action Workflows
                            new ConditionExpression("processtriggerscope", ConditionOperator.Equal, 2) // Real-Time WorkFlows that execute on Server
                        }
                        });

                        // Second get the Active Classic Workflows and filter the hidden ones using the below conditions:
                        // WorkFlow Event Scope is set to "Organization"
                        // Any of the Start Whenever a record is(...) checkboxes are ticked
                        filter.AddFilter(new FilterExpression
                        {
                            Conditions = {
                            // Active Classic Workflows
                            new ConditionExpression("category", ConditionOperator.Equal, 0)
                        },
                            Filters = {
                            new FilterExpression(LogicalOperator.Or) {
                                // This nested filter is Or, so a single trigger is enough, while
                                // the surrounding filter still requires category 0.
                                Conditions = {
                                    new ConditionExpression("triggeroncreate", ConditionOperator.Equal, true),
                                    new ConditionExpression("triggerondelete", ConditionOperator.Equal, true),
                                    new ConditionExpression("triggeronupdateattributelist", ConditionOperator.NotNull)
                                }
                            }
                        }
                        });

                        break;
                    }
                case QueryType.AdminUsers:
                    {
                        // Built like CheckUserIsAdmin but without the EqualUserId condition, so it
                        // returns every user linked through systemuserroles to a role whose
                        // template is the admin role template.
                        query.EntityName = "systemuser";
                        var link = query
                            .AddLink("systemuserroles", "systemuserid", "systemuserid", JoinOperator.Inner)
                            .AddLink("role", "roleid", "roleid", JoinOperator.Inner);
                        link.LinkCriteria.AddCondition("roletemplateid", ConditionOperator.Equal, EntityInformationCollection.AdminRoleTemplateGuid);
                        break;
                    }
                case QueryType.UserSettings:
                    {
                        // A LinkEntity without a JoinOperator defaults to Inner. So users without
                        // a usersettings row, or whose time zone code has no definition, are
                        // dropped.
                        query.EntityName = "systemuser";
                        query.ColumnSet = new ColumnSet("fullname");
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "systemuser",
                            LinkFromAttributeName = "systemuserid",
                            LinkToEntityName = "usersettings",
                            LinkToAttributeName = "systemuserid",
                            EntityAlias = "Settings",
                            Columns = new ColumnSet("timezonecode", "uilanguageid"),
                            LinkEntities =
                        {
                            new LinkEntity
                            {
                                // This nested link starts from usersettings, so the time zone is
                                // looked up by the user's own timezonecode.
                                LinkFromEntityName = "usersettings",
                                LinkFromAttributeName = "timezonecode",
                                LinkToEntityName = "timezonedefinition",
                                LinkToAttributeName = "timezonecode",
                                EntityAlias = "TimeZone",
                                Columns = new ColumnSet("standardname")
                            }
                        }
                        });
                        break;
                    }
                case QueryType.DefaultTeams:
                    {
                        // Returns one row per team flagged isdefault, together with its business
                        // unit.
                        query.EntityName = "team";
                        query.ColumnSet = new ColumnSet("teamid", "businessunitid");
                        query.Criteria.AddCondition("isdefault", ConditionOperator.Equal, true);
                        break;
                    }
                case QueryType.BaseUomName:
                    {
                        query.EntityName = "uom";
                        // values[0] is the unit schedule id. Only the unit in that schedule whose
                        // own baseuom lookup is empty matches, and only its name is read.
                        query.Criteria.AddCondition("uomscheduleid", ConditionOperator.Equal, values.FirstOrDefault());
                        query.Criteria.AddCondition("baseuom", ConditionOperator.Null);
                        query.ColumnSet = new ColumnSet("name");
                        break;
                    }
                case QueryType.TeamMembership:
                    {
                        // The team link is an inner join, so only memberships of teams with a
                        // regardingobjectid and teamtype 1 are returned. The rows also carry
                        // Team.teamtemplateid and Team.regardingobjectid.
                        query.EntityName = "teammembership";
                        query.ColumnSet = new ColumnSet("systemuserid");
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "teammembership",
                            LinkFromAttributeName = "teamid",
                            LinkToEntityName = "team",
                            LinkToAttributeName = "teamid",
                            EntityAlias = "Team",
                            Columns = new ColumnSet("teamtemplateid", "regardingobjectid"),
                            LinkCriteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("regardingobjectid", ConditionOperator.NotNull),
                                new ConditionExpression("teamtype", ConditionOperator.Equal, 1)
                            }
                        }
                        });
                        break;
                    }
                case QueryType.DeleteRecord:
                    {
                        query.EntityName = "talsaro_deletrecord";
                        query.ColumnSet = new ColumnSet("talsaro_entityname", "talsaro_entityid");
                        // Ordering by createdon ascending hands these records back in the order
                        // they were created.
                        query.AddOrder("createdon", OrderType.Ascending);
                        break;
                    }
                case QueryType.TimeZones:
                    {
                        // Reads every time zone definition with its name and code, which lets a
                        // code be matched to a name.
                        query.EntityName = "timezonedefinition";
                        query.ColumnSet = new ColumnSet("standardname", "timezonecode");
                        break;
                    }
                case QueryType.ConversionContextUsersSettings:
                    {
                        // Reads the time zone code of every usersettings row, with no filter.
                        query.EntityName = "usersettings";
                        query.ColumnSet = new ColumnSet("timezonecode");
                        break;
                    }
                case QueryType.AllWithAttributes:
                    {
                        {
                            // At least one non-blank value is required. Otherwise no entity name
                            // exists and ArgumentException is thrown.
                            var parameters = values.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                            if (!parameters.Any())
                            {
                                throw new ArgumentException("EntityName missing", nameof(values));
                            }
                        }

                        query.EntityName = values.First();

                        // A lone entity name means all columns are read, and any further values
                        // are read as attribute logical names.
                        if (values.Length == 1)
                        {
                            query.ColumnSet = new ColumnSet(true);
                        }
                        else
                        {
                            List<string> attributeNames = values.Skip(1).ToList();

                            // Without a connection, the attribute names are passed through
                            // unchecked.
                            if (connection == null)
                            {
                                query.ColumnSet = new ColumnSet(attributeNames.ToArray());
                            }
                            else
                            {
                                var entityMetadata = await connection.MetadataCache.GetEntityMetadata(query.EntityName);

                                // Names missing from the entity metadata are dropped by exact
                                // string match. For example, {"account", "name", "nosuch"} yields
                                // ColumnSet("name"). If every name is dropped, the ColumnSet is
                                // left with no columns.
                                var columns = attributeNames.Where(item => entityMetadata.Attributes.Any(attribute => attribute.LogicalName == item)).ToArray();
                                query.ColumnSet = new ColumnSet(columns);
                            }
                        }

                        break;
                    }
                case QueryType.UsedEntitlementEntiyAllocationTypeMappings:
                    {
                        query.EntityName = "entitlement";
                        // Distinct collapses the entitlements into one row per pair of
                        // allocationtypecode and entitytype.
                        query.Distinct = true;
                        query.ColumnSet = new ColumnSet("allocationtypecode", "entitytype");
                        break;
                    }
                case QueryType.ConfiguredEntitlementEntityAllocationTypeMappings:
                    {
                        // Reads every configured mapping row. Here the allocation column is named
                        // allocationtype rather than allocationtypecode.
                        query.EntityName = "entitlemententityallocationtypemapping";
                        query.ColumnSet = new ColumnSet("allocationtype", "entitytype");
                        break;
                    }
                case QueryType.AllBusinessProcessWorkflows:
                    {
                        query.EntityName = "workflow";
                        query.ColumnSet = new ColumnSet("formid", "primaryentity", "name", "uniquename", "processroleassignment", "workflowid");
                        // Uses the same category 4 filter as the workflow link in
                        // AllBusinessProcessStages, so both queries cover the same set of
                        // processes.
                        query.Criteria.AddCondition("category", ConditionOperator.Equal, 4);
                        break;
                    }
                case QueryType.AllBusinessProcessStages:
                    {
                        query.EntityName = "processstage";
                        query.ColumnSet = new ColumnSet("primaryentitytypecode", "processstageid", "processid", "stagename", "stagecategory");
                        // The workflow link uses the default inner join and reads no columns. It
                        // only restricts the stages to processes of category 4.
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "processstage",
                            LinkFromAttributeName = "processid",
                            LinkToEntityName = "workflow",
                            LinkToAttributeName = "workflowid",
                            LinkCriteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("category", ConditionOperator.Equal, 4)
                            }
                        }
                        });
                        break;
                    }
                case QueryType.Organization:
                    {
                        // Reads the id and name of the organization row.
                        query.EntityName = "organization";
                        query.ColumnSet = new ColumnSet("organizationid", "name");
                        break;
                    }
                case QueryType.LicenceKey:
                    {
                        // Both conditions must match, and only the string value column is read.
                        query.EntityName = "talsaro_configuration";
                        query.ColumnSet = new ColumnSet("talsaro_value_str");
                        query.Criteria.AddCondition("talsaro_name", ConditionOperator.Equal, "LicenceKey");
                        query.Criteria.AddCondition("talsaro_application_opt", ConditionOperator.Equal, 946410018);
                        break;
                    }
                case QueryType.CtoSolution:
                    {
                        query.EntityName = "solution";
                        query.ColumnSet = new ColumnSet("version");
                        query.Criteria.AddCondition("uniquename", ConditionOperator.Equal, "crmtoonlineinterface");
                        // Descending order puts the highest version, as the server sorts it, in
                        // the first row.
                        query.AddOrder("version", OrderType.Descending);
                        break;
                    }
                case QueryType.InActiveParentRecord:
                    {
                        {
                            // At least one non-blank value is required, otherwise
                            // ArgumentException is thrown.
                            var parameters = values.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                            if (!parameters.Any())
                            {
                                throw new ArgumentException("EntityName missing", nameof(values));
                            }
                        }

                        var entityName = values.First();

                        string parentAttributeName;
                        string parentEntityName;
                        // Maps each supported line-item entity to its parent lookup and parent
                        // entity. Any other name throws InvalidOperationException with no message.
                        switch (entityName)
                        {
                            case "opportunityproduct":
                                {
                                    parentAttributeName = "opportunityid";
                                    parentEntityName = "opportunity";
                                    break;
                                }

                            case "quotedetail":
                                {
                                    parentAttributeName = "quoteid";
                                    parentEntityName = "quote";
                                    break;
                                }
                            case "salesorderdetail":
                                {
                                    parentAttributeName = "salesorderid";
                                    parentEntityName = "salesorder";
                                    break;
                                }
                            case "invoicedetail":
                                {
                                    parentAttributeName = "invoiceid";
                                    parentEntityName = "invoice";
                                    break;
                                }
                            case "contractdetail":
                                {
                                    parentAttributeName = "contractid";
                                    parentEntityName = "contract";
                                    break;
                                }
                            case "entitlementchannel":
                                {
                                    parentAttributeName = "entitlementid";
                                    parentEntityName = "entitlement";
                                    break;
                                }
                            default:
                                {
                                    throw new InvalidOperationException();
                                }
                        }

                        query.EntityName = entityName;
                        query.ColumnSet = new ColumnSet(parentAttributeName);
                        query.Distinct = true;
                        // In all six pairs, the child's lookup and the parent's key have the same
                        // name, so parentAttributeName serves both sides of the link. For
                        // "quotedetail", for example, the result is one distinct quoteid per quote
                        // whose statecode is not 0.
                        query.LinkEntities.Add(new LinkEntity(entityName, parentEntityName, parentAttributeName, parentAttributeName, JoinOperator.Inner)
                        {
                            LinkCriteria =
                            {
                                Conditions =
                                {
                                    new ConditionExpression("statecode", ConditionOperator.NotEqual, 0)
                                }
                            }
                        });

                        break;
                    }
                case QueryType.MetricWithInactiveGoals:
                    {
                        query.EntityName = "metric";
                        query.ColumnSet = new ColumnSet("metricid");
                        // Each metric is left outer joined to its goals under the alias Goal, and
                        // goalid is read.
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "metric",
                            LinkFromAttributeName = "metricid",
                            LinkToEntityName = "goal",
                            LinkToAttributeName = "metricid",
                            EntityAlias = "Goal",
                            Columns = new ColumnSet("goalid"),
                            JoinOperator = JoinOperator.LeftOuter
                        });
                        // LinkEntities[0] is the link just added, because the query had no links
                        // before. The condition sits in the link criteria of a left outer join, so
                        // it restricts which goals join, not which metrics return. A metric with
                        // no goal whose statecode differs from 0 still appears, with no
                        // Goal.goalid.
                        query.LinkEntities[0].LinkCriteria.Conditions.Add(new ConditionExpression("statecode", ConditionOperator.NotEqual, 0));

                        break;
                    }
                case QueryType.UserCount:
                    {
                        query.EntityName = "systemuser";
                        // Excludes users whose accessmode is 1, 3, 4 or 5, and this condition is
                        // AND-ed with the enabled-user test below.
                        query.Criteria.AddCondition("accessmode", ConditionOperator.NotIn, 1, 3, 4, 5);

                        // When inactive users are mapped and the mapping is non-empty, users whose
                        // ids appear among the mapping values also count, even if disabled. They
                        // must still pass the accessmode test.
                        if (Configuration.InactiveUserMapping && Configuration.UserMapping.Any())
                        {
                            var filter = query.Criteria.AddFilter(LogicalOperator.Or);
                            filter.Conditions.Add(new ConditionExpression("isdisabled", ConditionOperator.Equal, false));
                            filter.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.In, Configuration.UserMapping.Values.ToArray()));
                        }
                        else
                        {
                            query.Criteria.AddCondition("isdisabled", ConditionOperator.Equal, false);
                        }
                        break;
                    }
                case QueryType.PlugInType:
                    {
                        {
                            // At least one non-blank value is required, otherwise
                            // ArgumentException is thrown.
                            var parameters = values.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                            if (!parameters.Any())
                            {
                                throw new ArgumentException("Plugin Type Name missing", nameof(values));
                            }
                        }

                        query.EntityName = "plugintype";
                        query.ColumnSet = new ColumnSet("name");

                        // OfType<object> drops null entries while building the object array for
                        // In, so the names that remain are all matched, blank ones included.
                        query.Criteria.AddCondition("name", ConditionOperator.In, values.OfType<object>().ToArray());
                        // Ordering by version descending puts the newest version of each type name
                        // first.
                        query.AddOrder("version", OrderType.Descending);
                        break;
                    }
                case QueryType.SdkMessage:
                    {
                        {
                            // At least one non-blank value is required, otherwise
                            // ArgumentException is thrown.
                            var parameters = values.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                            if (!parameters.Any())
                            {
                                throw new ArgumentException("Message Name missing", nameof(values));
                            }
                        }

                        // Only the first value is used, matched exactly against the message name.
                        // No columns are requested.
                        var messageName = values.First();
                        query.EntityName = "sdkmessage";
                        query.Criteria.AddCondition("name", ConditionOperator.Equal, messageName);

                        break;
                    }
                case QueryType.SdkMessageFilter:
                    {
                        {
                            // At least one non-blank value is required, otherwise
                            // ArgumentException is thrown.
                            var parameters = values.Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                            if (!parameters.Any())
                            {
                                throw new ArgumentException("Parameter missing", nameof(values));
                            }
                        }

                        // values[0] is matched against primaryobjecttypecode and values[1] is the
                        // message id. Together they select the filter for one entity and message
                        // pair.
                        var messagetypeCode = values[0];
                        var messageId = values[1];
                        query.EntityName = "sdkmessagefilter";
                        query.Criteria.AddCondition("primaryobjecttypecode", ConditionOperator.Equal, messagetypeCode);
                        query.Criteria.AddCondition("sdkmessageid", ConditionOperator.Equal, messageId);
                        break;
                    }
                case QueryType.PlugInStep:
                    {
                        query.EntityName = "sdkmessageprocessingstep";
                        // Returns the id, name and stage of each step registered for a plugin type
                        // named in values, plus the type name, the message name and the filtered
                        // entity.
                        query.ColumnSet = new ColumnSet("sdkmessageprocessingstepid", "name", "stage");

                        // This link and the message link use the default inner join, so steps
                        // without a matching plugin type or message are dropped. OfType<object>
                        // leaves null names out of the In list.
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "sdkmessageprocessingstep",
                            LinkFromAttributeName = "plugintypeid",
                            LinkToEntityName = "plugintype",
                            LinkToAttributeName = "plugintypeid",
                            EntityAlias = "plugin",
                            Columns = new ColumnSet("name"),
                            LinkCriteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("name", ConditionOperator.In,
                                    values.OfType<object>().ToArray())
                            }
                        }
                        });

                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "sdkmessageprocessingstep",
                            LinkFromAttributeName = "sdkmessageid",
                            LinkToEntityName = "sdkmessage",
                            LinkToAttributeName = "sdkmessageid",
                            EntityAlias = "message",
                            Columns = new ColumnSet("name")
                        });


                        // The filter link is left outer, so steps registered without an entity
                        // filter still appear, with no filter.primaryobjecttypecode.
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "sdkmessageprocessingstep",
                            LinkFromAttributeName = "sdkmessagefilterid",
                            LinkToEntityName = "sdkmessagefilter",
                            LinkToAttributeName = "sdkmessagefilterid",
                            EntityAlias = "filter",
                            Columns = new ColumnSet("primaryobjecttypecode"),
                            JoinOperator = JoinOperator.LeftOuter
                        });

                        break;
                    }
                case QueryType.ActiveUsers:
                    {
                        // values[0] names an entity. Its metadata supplies the name of its Read
                        // privilege, which the innermost link compares against.
                        var entityMetadata = await connection.MetadataCache.GetEntityMetadata(values.First());
                        query.EntityName = "systemuser";
                        // A user holding several roles that grant the privilege would otherwise
                        // appear once per role, and Distinct collapses those rows.
                        query.Distinct = true;
                        query.Criteria.AddCondition("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION");
                        // Only enabled users with accessmode 0 whose last name is not SYSTEM or
                        // INTEGRATION are considered.
                        query.Criteria.AddCondition("accessmode", ConditionOperator.Equal, 0);
                        query.Criteria.AddCondition("isdisabled", ConditionOperator.Equal, false);
                        query.LinkEntities.Add(new LinkEntity
                        {
                            LinkFromEntityName = "systemuser",
                            LinkFromAttributeName = "systemuserid",
                            LinkToEntityName = "systemuserroles",
                            LinkToAttributeName = "systemuserid",
                            JoinOperator = JoinOperator.Inner,
                            LinkEntities =
                            {
                                new LinkEntity
                                {
                                    LinkFromEntityName = "systemuserroles",
                                    LinkFromAttributeName = "roleid",
                                    LinkToEntityName = "role",
                                    LinkToAttributeName = "roleid",
                                    JoinOperator = JoinOperator.Inner,
                                    LinkEntities =
                                    {
                                        new LinkEntity
                                        {
                                            // The join goes through parentrootroleid, so a role is
                                            // matched by the privileges recorded for its root role
                                            // rather than by its own roleid.
                                            LinkFromEntityName = "role",
                                            LinkFromAttributeName = "parentrootroleid",
                                            LinkToEntityName = "roleprivileges",
                                            LinkToAttributeName = "roleid",
                                            JoinOperator = JoinOperator.Inner,
                                            LinkEntities =
                                                {
                                                    new LinkEntity
                                                    {
                                                        // Every link in this chain is an inner join, so a
                                                        // user is returned only when some role of theirs
                                                        // leads to a privilege with the chosen name.
                                                        LinkFromEntityName = "roleprivileges",
                                                        LinkFromAttributeName = "privilegeid",
                                                        LinkToEntityName = "privilege",
                                                        LinkToAttributeName = "privilegeid",
                                                        JoinOperator = JoinOperator.Inner,
                                                        LinkCriteria =
                                                        {
                                                            Conditions =
                                                            {
                                                                new ConditionExpression("name", ConditionOperator.Equal,
                                                                    entityMetadata.Privileges
                                                                        .Where(priv => priv.PrivilegeType == Microsoft.Xrm.Sdk.Metadata.PrivilegeType.Read)
                                                                        .Select(priv => priv.Name)
                                                                        .FirstOrDefault())
                                                            }
                                                        }
                                                    }
                                                }
                                        }
                                    }
                                }
                            }
                        });
                        break;
                    }
                case QueryType.ProductState:
                    {
                        // Reads the status code of every product.
                        query.EntityName = "product";
                        query.ColumnSet = new ColumnSet("statuscode");
                        break;
                    }
                case QueryType.RecurringAppointments:
                    {
                        query.EntityName = "appointment";
                        // values become the starting columns, and the three checks below add
                        // activityid, seriesid and scheduledstart only when they are missing. For
                        // example, {"subject", "seriesid"} becomes subject, seriesid, activityid,
                        // scheduledstart.
                        query.ColumnSet = new ColumnSet(values);
                        if (!query.ColumnSet.Columns.Contains("activityid"))
                        {
                            query.ColumnSet.AddColumn("activityid");
                        }
                        if (!query.ColumnSet.Columns.Contains("seriesid"))
                        {
                            query.ColumnSet.AddColumn("seriesid");
                        }
                        if (!query.ColumnSet.Columns.Contains("scheduledstart"))
                        {
                            query.ColumnSet.AddColumn("scheduledstart");
                        }
                        // Only appointments whose instancetypecode is not 0 are returned.
                        query.Criteria.AddCondition("instancetypecode", ConditionOperator.NotEqual, 0);
                        break;
                    }

                case QueryType.PrincipalObjectAccess:
                    {
                        // Reads all columns of the access rows whose principal type code is 8 or 9
                        // and whose object type code is not 8, 150 or 4200.
                        query.EntityName = "principalobjectaccess";
                        query.ColumnSet = new ColumnSet(true);
                        query.Criteria.AddCondition("principaltypecode", ConditionOperator.In, 8, 9);
                        query.Criteria.AddCondition("objecttypecode", ConditionOperator.NotIn, 8, 150, 4200);
                        break;
                    }

                default:
                    // Reached for any QueryType value without a case above, so a new enum member
                    // must get a case before it can be used.
                    throw new ArgumentOutOfRangeException(nameof(queryType), queryType, null);
            }

            // The finished query object itself is handed to the tracer as the result.
            _tracing.Trace("query", 1, TracingCategory.Results, correlationId, query);
            _tracing.Trace("End", 1, TracingCategory.Timing, correlationId);

            return query;
        }

        /// <summary>
        /// One tracer is created together with the instance and shared by every call, with
        /// correlation ids keeping the calls apart.
        /// </summary>
        private readonly CsvTracing _tracing = CsvTracing.Create(CtoStage.Start, "QueryGenerator", true);
        /// <summary>
        /// The private constructor leaves Generator as the only way to obtain an instance.
        /// </summary>
        private QueryGenerator() { }

        /// <summary>
        /// Created once when the type is initialized, and shared by every caller.
        /// </summary>
        public static QueryGenerator Generator { get; } = new();
    }
}
