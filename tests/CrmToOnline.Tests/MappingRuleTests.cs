using System;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CrmToOnline.Tests
{
    /// <summary>The user mapping with its fallback user, and the entity and attribute mappings of the configuration.</summary>
    public class MappingRuleTests
    {
        /// <summary>
        /// Ada and Sam are users of the source organization.
        /// </summary>
        private static readonly Guid Ada = new Guid("00000000-0000-0000-0003-000000000001");
        private static readonly Guid Sam = new Guid("00000000-0000-0000-0003-000000000002");
        /// <summary>
        /// Tina is a user of the target organization.
        /// </summary>
        private static readonly Guid Tina = new Guid("00000000-0000-0000-1003-000000000001");

        /// <summary>A reference as the asserts compare it (xunit can't show an SDK object).</summary>
        internal static string Name(EntityReference reference) => reference == null ? "none" : $"{reference.LogicalName} {reference.Id}";

        [Fact]
        public async Task UsersMapAsConfiguredAndOthersFallBackToTheFallBackUser()
        {
            // The id is new, so a mapping can only return it by way of the configuration.
            var fallBackUser = Guid.NewGuid();
            await RuleSupport.WithConfiguration(
                $"<FallBackUserId>{fallBackUser}</FallBackUserId><UserMapping><Mapping sourceUser='{Sam}' targetUser='{Tina}' />" +
                $"<Mapping sourceUser='{Ada}' targetUser='{Guid.Empty}' /><Mapping sourceUser='nobody' targetUser='{Tina}' /></UserMapping>",
                async () =>
                {
                    // an entry that names no user is left out and reported
                    Assert.True(Config.Configuration.ErrorOnLoad);
                    // 'nobody' is not a Guid, so Load reports it and keeps no entry for it.
                    Assert.Contains("Invalid Guid in UserMapping Source Guid 'nobody'", ErrorLog.GetErrors("Config"));

                    // as the pre-check sets them up
                    var (_, target) = await Harness.LoginBoth("rules-users");
                    var mapping = RecordMappingCollection.Mapping;
                    await mapping.SetCallingUser(target.GetConnection<TargetCrmConnection>());

                    // This is the configured entry, Sam to Tina.
                    Assert.Equal($"systemuser {Tina}", Name(await mapping.Map(new EntityReference("systemuser", Sam))));
                    // a user mapped to the empty id is dropped from the records
                    Assert.Equal("none", Name(await mapping.Map(new EntityReference("systemuser", Ada))));
                    // an unmapped user becomes the configured fallback user, unless the caller keeps it
                    var stranger = new EntityReference("systemuser", Guid.NewGuid());
                    Assert.Equal($"systemuser {fallBackUser}", Name(await mapping.Map(stranger)));
                    // With false, an unmapped user is kept as it is.
                    Assert.Equal(Name(stranger), Name(await mapping.Map(stranger, false)));
                    // other unmapped records keep their reference
                    var account = new EntityReference("account", Guid.NewGuid());
                    Assert.Equal(Name(account), Name(await mapping.Map(account)));
                });
        }

        [Fact]
        public Task EntityAndAttributeMappingsNameTheTargets() => RuleSupport.WithConfiguration(
            "<EntityMappings>Lead-Contact;lead-account</EntityMappings>" +
            "<AttributeMappings>account.telephone1-account.telephone2;lead.companyname-account.name;garbage</AttributeMappings>",
            async () =>
            {
                var configuration = Config.Configuration;
                Assert.Contains("Invalid Attribute Mapping 'garbage'", ErrorLog.GetErrors("Config"));

                // a source entity may go to several targets (entity names in lower case); others keep their name, both ways
                Assert.Equal(new[] { "contact", "account" }, configuration.MapEntity("lead"));
                Assert.Equal(new[] { "incident" }, configuration.MapEntity("incident"));
                Assert.Equal(new[] { "lead" }, configuration.ReverseMapEntity("contact"));
                Assert.Equal(new[] { "incident" }, configuration.ReverseMapEntity("incident"));

                // a mapped attribute (source name in any case) gets the target's name, and back
                Assert.Equal("telephone2", configuration.MapAttribute("account", "account", "Telephone1"));
                Assert.Equal("telephone1", configuration.ReverseMapAttribute("account", "account", "telephone2"));
                Assert.Equal("name", configuration.ReverseMapAttribute("account", "account", "name"));
                // unmapped attributes keep their name within an entity; between two entities only with fallback
                Assert.Equal("name", configuration.MapAttribute("account", "account", "name", false));
                // lead.companyname is mapped to account.name by the configuration.
                Assert.Equal("name", configuration.MapAttribute("lead", "account", "companyname", false));
                // Without fallback, an unmapped attribute between two entities has no name.
                Assert.Null(configuration.MapAttribute("lead", "account", "subject", false));
                Assert.Null(configuration.MapAttribute("lead", "contact", "subject", false));
                // Fallback defaults to true, so the source name is kept.
                Assert.Equal("subject", configuration.MapAttribute("lead", "account", "subject"));

                // references go to the requested target of the entity mapping (else its first), never outside it
                var lead = new EntityReference("lead", Guid.NewGuid());
                // This is the requested target, which is one of the lead's mapped entities.
                Assert.Equal($"account {lead.Id}", Name(await configuration.MapEntityReference(lead, true, "account")));
                Assert.Equal($"contact {lead.Id}", Name(await configuration.MapEntityReference(lead)));
                // incident is not among the lead's targets.
                Assert.Equal("none", Name(await configuration.MapEntityReference(lead, true, "incident")));
                // incident has no entity mapping to contact.
                Assert.Equal("none", Name(await configuration.MapEntityReference(new EntityReference("incident", Guid.NewGuid()), true, "contact")));
            });
    }
}
