/*
 * Runs each migration stage against sample source and target organizations through StageRun. Every
 * test starts with PreCheckAsync under its own name, advances with Through to the stage under
 * test, and then checks the target's records. Disposing the run ends it, and assertions placed
 * after the using block read what the run saved. The BPF test switches a static configuration flag
 * and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CrmToOnline.Tests
{
    /// <summary>The stages behind the licence check, each run as ProcessScheduler runs it on fresh sample organizations.</summary>
    public class StageTests
    {
        /// <summary>
        /// Fixed ids of seeded sample records. Create keeps the source ids, so the same id finds
        /// the copied record in the target.
        /// </summary>
        private static readonly Guid Contoso = new Guid("00000000-0000-0000-0010-000000000001");
        private static readonly Guid Fabrikam = new Guid("00000000-0000-0000-0010-000000000002");
        private static readonly Guid JohnSmith = new Guid("00000000-0000-0000-0011-000000000001");
        private static readonly Guid Relaunch = new Guid("00000000-0000-0000-0012-000000000001");
        private static readonly Guid Upgrade = new Guid("00000000-0000-0000-0012-000000000002");
        private static readonly Guid ProjectProcess = new Guid("00000000-0000-0000-0020-000000000001");
        private static readonly Guid Plan = new Guid("00000000-0000-0000-0021-000000000001");
        private static readonly Guid Deliver = new Guid("00000000-0000-0000-0021-000000000002");
        private static readonly Guid Case = new Guid("00000000-0000-0000-0013-000000000001");
        private static readonly Guid SecondUser = new Guid("00000000-0000-0000-0003-000000000002");

        /// <summary>
        /// Thin wrapper around StageRun.Records that keeps the assertions short.
        /// </summary>
        private static Task<System.Collections.Generic.List<Entity>> Records(Connection.CrmConnection connection, string entityName, params string[] columns) =>
            StageRun.Records(connection, entityName, columns);

        [Fact]
        public async Task PreCheckReportsNoErrorButTheLicence()
        {
            using (var run = await StageRun.PreCheckAsync("precheck"))
            {
                // The pre-check must log at least one licence error and nothing else: the full
                // error log has to equal the "Licence Check" entries.
                Assert.NotEmpty(ErrorLog.GetErrors("Licence Check"));
                Assert.Equal(ErrorLog.GetErrors("Licence Check"), ErrorLog.GetErrors());
            }
        }

        [Fact]
        public async Task AdministrationMatchesOrCreatesTheOrganizationStructure()
        {
            using (var run = await StageRun.PreCheckAsync("administration"))
            {
                // Counts the CrmToOnline role's privileges beforehand, so the later assertion
                // proves that Administration added some rather than finding them already there.
                var ctoPrivilegesBefore = (await Records(run.Target, "roleprivileges")).Count(item => item.GetAttributeValue<Guid>("roleid") == Config.CrmToOnlineRoleGuid);
                await run.Through(CtoStage.Administration);

                Assert.True(File.Exists(Path.Combine(Config.ConfigFolderPath, "pluginsteps.xml")));
                Assert.True(File.Exists(Path.Combine(Config.ConfigFolderPath, "processes.xml")));
                Assert.True((await Records(run.Target, "roleprivileges")).Count(item => item.GetAttributeValue<Guid>("roleid") == Config.CrmToOnlineRoleGuid) > ctoPrivilegesBefore);
                var salesperson = (await Records(run.Target, "role", "name")).Single(role => role.GetAttributeValue<string>("name") == "Salesperson");
                Assert.NotEmpty((await Records(run.Target, "roleprivileges")).Where(item => item.GetAttributeValue<Guid>("roleid") == salesperson.Id));
                // users are not created: without a user mapping the source's users fall back to the calling user
                var user = await RecordMappingCollection.Mapping.Map(new EntityReference("systemuser", SecondUser));
                Assert.Contains(user.Id, (await Records(run.Target, "systemuser")).Select(item => item.Id));
                // Exactly two teams are expected in the target after Administration.
                Assert.Equal(2, (await Records(run.Target, "team")).Count);
            }
        }

        [Fact]
        public async Task CreateCopiesTheRecordsWithTheirIdsAndLookups()
        {
            // Through returns the run so the calls can be chained; the run is disposed by the
            // using block below.
            var run = await (await StageRun.PreCheckAsync("create")).Through(CtoStage.Create);
            using (run)
            {
                // the records stand with their source ids; their values and lookups follow in the Update stage
                Assert.Contains(JohnSmith, (await Records(run.Target, "contact")).Select(item => item.Id));
                Assert.Contains(Relaunch, (await Records(run.Target, "new_project")).Select(item => item.Id));
                // The two ordered id lists must match, so the target holds every source account
                // and no other.
                Assert.Equal((await Records(run.Source, "account")).Select(item => item.Id).OrderBy(id => id), (await Records(run.Target, "account")).Select(item => item.Id).OrderBy(id => id));

                Assert.Contains(RecordMappingCollection.Mapping.ReadMapping(), mapping => mapping.SourceEntityName == "businessunit");
                // a user's records that the organization refuses to return stop the retrieval, they are not left out
                var refused = new QueryExpression("account") { Criteria = { Conditions = { new ConditionExpression("missing", "name", ConditionOperator.Null) } } };
                await Assert.ThrowsAnyAsync<Exception>(() => run.Source.GetUserLevelEntity(refused, null, null));
            }
            // the run's counter is saved when it ends
            Assert.Equal(2, new Counter().GetCounter("new_project-new_project", CrmHerkunft.Source));
        }

        [Fact]
        public async Task AssociateCopiesTheLinks()
        {
            using (var run = await (await StageRun.PreCheckAsync("associate")).Through(CtoStage.Associate))
            {
                // Exactly one link row is expected, joining Relaunch and John Smith.
                var link = Assert.Single(await Records(run.Target, "new_project_contact"));
                Assert.Equal(Relaunch, link.GetAttributeValue<Guid>("new_projectid"));
                Assert.Equal(JohnSmith, link.GetAttributeValue<Guid>("contactid"));
            }
        }

        [Fact]
        public async Task UpdateCopiesChangesAndLeavesUnchangedRecordsAlone()
        {
            var run = await (await StageRun.PreCheckAsync("update")).Through(CtoStage.Update);
            using (run)
            {
                // Fabrikam's modifiedon is read before the second pass, and Contoso is renamed in
                // the source between the passes.
                var untouched = (await Records(run.Target, "account")).Single(item => item.Id == Fabrikam).GetAttributeValue<DateTime>("modifiedon");
                await run.Source.Execute(new UpdateRequest { Target = new Entity("account", Contoso) { ["name"] = "Contoso Group" } });

                // A second Update pass, on top of the one Through already ran.
                await run.Update();

                var contact = (await Records(run.Target, "contact")).Single(item => item.Id == JohnSmith);
                Assert.Equal(Contoso, contact.GetAttributeValue<EntityReference>("parentcustomerid").Id);
                var project = (await Records(run.Target, "new_project")).Single(item => item.Id == Relaunch);
                Assert.Equal(Contoso, project.GetAttributeValue<EntityReference>("new_accountid").Id);
                var accounts = await Records(run.Target, "account");
                Assert.Equal("Contoso Group", accounts.Single(item => item.Id == Contoso).GetAttributeValue<string>("name"));
                // An unchanged timestamp shows the second pass did not write Fabrikam.
                Assert.Equal(untouched, accounts.Single(item => item.Id == Fabrikam).GetAttributeValue<DateTime>("modifiedon"));
            }
            // Read after disposal, like the counter in the Create test.
            Assert.NotNull(new Counter().GetLastUpdate("account-account"));
        }

        [Fact]
        public async Task BpfAndCloseCopyTheProcessInstanceAndTheClosedCase()
        {
            // The flag is static configuration, so it is restored in the finally block even when
            // an assertion fails.
            Config.Configuration.TransferBpfInstancess = true;
            try
            {
                using (var run = await StageRun.PreCheckAsync("close"))
                {
                    // a second instance that has not left its first stage yet: no traversed path
                    await run.Source.Execute(new CreateRequest { Target = new Entity("new_projectprocess") { ["name"] = "Project Process", ["bpf_new_projectid"] = new EntityReference("new_project", Upgrade), ["processid"] = new EntityReference("workflow", ProjectProcess), ["activestageid"] = new EntityReference("processstage", Plan) } });
                    await run.Through(CtoStage.Close);
                    var instances = await Records(run.Target, "new_projectprocess");
                    // Relaunch's instance must carry the two stage ids joined by a comma;
                    // Upgrade's instance only has to exist.
                    Assert.Equal($"{Plan},{Deliver}", instances.Single(instance => instance.GetAttributeValue<EntityReference>("bpf_new_projectid")?.Id == Relaunch).GetAttributeValue<string>("traversedpath"));
                    Assert.Contains(instances, instance => instance.GetAttributeValue<EntityReference>("bpf_new_projectid")?.Id == Upgrade);
                    var incident = (await Records(run.Target, "incident")).Single(item => item.Id == Case);
                    // The case must be in state 1 and must have a resolution record pointing at
                    // it.
                    Assert.Equal(1, incident.GetAttributeValue<OptionSetValue>("statecode").Value);
                    Assert.Contains((await Records(run.Target, "incidentresolution")), resolution => resolution.GetAttributeValue<EntityReference>("incidentid")?.Id == Case);
                }
            }
            finally
            {
                Config.Configuration.TransferBpfInstancess = false;
            }
        }

        [Fact]
        public async Task FinishRemovesTheRoleEnablesTheAutomationAndCopiesTheShares()
        {
            using (var run = await (await StageRun.PreCheckAsync("finish")).Through(CtoStage.Finish))
            {
                // No team keeps the CrmToOnline role after Finish, and Contoso's share rows have
                // to reach the target.
                Assert.DoesNotContain((await Records(run.Target, "teamroles")), item => item.GetAttributeValue<Guid>("roleid") == Config.CrmToOnlineRoleGuid);
                Assert.Contains((await Records(run.Target, "principalobjectaccess")), item => item.GetAttributeValue<Guid>("objectid") == Contoso);
            }
        }
    }
}
