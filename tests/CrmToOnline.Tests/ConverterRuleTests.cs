/*
 * Exercises the configured value converters through ConverterManager and ConverterBase. Each rule
 * test loads an XML configuration fragment with RuleSupport.WithConfiguration, logs in to both
 * organizations and converts in-memory entities into a fresh target entity, so only attributes a
 * converter wrote are present. The metadata test needs no connection: it builds a converter
 * straight from an XML element and reads the errors and warnings of its MetadataComparor over
 * hand-made attribute metadata.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace CrmToOnline.Tests
{
    /// <summary>The value converters of the configuration: the values they write, and the target metadata they accept.</summary>
    public class ConverterRuleTests
    {
        private static readonly Guid Sam = new Guid("00000000-0000-0000-0003-000000000002");

        /// <summary>
        /// Logs in to both organizations of the harness under the given name and returns a
        /// converter context over their connections, plus the source connection so a test can
        /// change source data before converting.
        /// </summary>
        private static async Task<(ConverterContext context, SourceCrmConnection source)> Context(string name)
        {
            var (source, target) = await Harness.LoginBoth(name);
            var sourceCrm = source.GetConnection<SourceCrmConnection>();
            return (new ConverterContext(sourceCrm, target.GetConnection<TargetCrmConnection>()), sourceCrm);
        }

        [Fact]
        public Task OptionSetAndNumberConvertersWriteTheConfiguredValues() => RuleSupport.WithConfiguration(
            "<OptionSetValueMapping><Mapping SourceEntity='account' SourceAttribute='industrycode' TargetEntity='account'>" +
            "<Value source='1' target='3' /><Value source='2' target='-1' /><Value source='-1' target='2' /></Mapping></OptionSetValueMapping>" +
            "<ValueConverter><Converter Type='IntegerToDecimal' SourceEntity='account' SourceAttribute='numberofemployees' TargetEntity='account' /></ValueConverter>",
            async () =>
            {
                var (context, _) = await Context("rules-values");

                var converted = new Entity("account");
                // Trace: industrycode 1 is mapped to 3, and the integer 250 becomes the decimal
                // 250m through IntegerToDecimal.
                await ConverterManager.ConvertAttributes(new Entity("account") { ["industrycode"] = new OptionSetValue(1), ["numberofemployees"] = 250 }, converted, context, null);
                Assert.Equal(3, converted.GetAttributeValue<OptionSetValue>("industrycode")?.Value);
                Assert.Equal(250m, converted["numberofemployees"]);

                // an empty source value takes the value mapped from -1; an empty one without converted value stays away
                var empty = new Entity("account");
                Assert.True(ConverterManager.HasConversions(empty, "account"));
                converted = new Entity("account");
                await ConverterManager.ConvertAttributes(empty, converted, context, null);
                Assert.Equal(2, converted.GetAttributeValue<OptionSetValue>("industrycode")?.Value);
                Assert.False(converted.Contains("numberofemployees"));

                // a value mapped to -1 is left empty, an unmapped one is kept
                async Task<int?> Single(int value) => ((OptionSetValue)await ConverterManager.ConvertAttribute(new Entity("account") { ["industrycode"] = new OptionSetValue(value) }, "account", "industrycode", context))?.Value;
                // Source 2 is mapped to -1, so no option comes back and Single returns null; 3 has
                // no mapping and is returned unchanged.
                Assert.Null(await Single(2));
                Assert.Equal(3, await Single(3));
            });

        [Fact]
        public Task DateTimeConverterShiftsDatesIntoTheOwnersTimeZone() => RuleSupport.WithConfiguration(
            "<DateTimeConversions>new_project.new_startdate,OwnerTimeZone</DateTimeConversions><DefaultTimeZoneCode>191</DefaultTimeZoneCode>",
            async () =>
            {
                var start = new DateTime(2021, 4, 1, 8, 0, 0, DateTimeKind.Utc);
                // Zone returns the first system time zone whose UTC offset at start equals the
                // given hours; picking by the offset at that instant keeps daylight saving from
                // changing the match, and First throws if the machine has no such zone.
                TimeZoneInfo Zone(double hours) => TimeZoneInfo.GetSystemTimeZones().First(zone => zone.GetUtcOffset(start) == TimeSpan.FromHours(hours));

                var (context, source) = await Context("rules-dates");
                // the source's time zones under the names of this machine's; Sam works in the first
                await source.Execute(new CreateRequest { Target = new Entity("timezonedefinition") { ["standardname"] = Zone(5.5).Id, ["timezonecode"] = 190 } });
                // Code 191 is also the configured DefaultTimeZoneCode, so an owner without user
                // settings falls back to this nine-hour zone.
                await source.Execute(new CreateRequest { Target = new Entity("timezonedefinition") { ["standardname"] = Zone(9).Id, ["timezonecode"] = 191 } });
                await source.Execute(new UpdateRequest { Target = new Entity("usersettings", Sam) { ["timezonecode"] = 190 } });

                // the owner is read along with the date
                Assert.Contains("ownerid", ConverterManager.GetRequiredAttributes("new_project", "new_project"));

                async Task<DateTime> Converted(Guid owner)
                {
                    var converted = new Entity("new_project");
                    await ConverterManager.ConvertAttributes(new Entity("new_project") { ["new_startdate"] = start, ["ownerid"] = new EntityReference("systemuser", owner) }, converted, context, null);
                    return (DateTime)converted["new_startdate"];
                }

                // the owner's time zone, else the configured default one; the result stays marked as UTC
                var owners = await Converted(Sam);
                // Worked: 08:00 UTC plus 5.5 hours gives 13:30, still of kind Utc.
                Assert.Equal((start.AddHours(5.5), DateTimeKind.Utc), (owners, owners.Kind));
                // A fresh GUID matches no user settings, so the default code 191 applies: 08:00
                // plus 9 hours gives 17:00.
                Assert.Equal(start.AddHours(9), await Converted(Guid.NewGuid()));
            });

        [Fact]
        public void MetadataComparisonFlagsTargetsThatCannotTakeTheSourceValues()
        {
            var tracing = CsvTracing.Create(CtoStage.PreCheck, "ConverterRuleTests");
            // Compare parses a converter element and wraps its metadata comparison, with the
            // shared tracing, as a delegate over source and target metadata.
            DifferenceOf Compare(string converter) => (source, target) =>
                ConverterBase.GetConverter(XElement.Parse(converter)).MetadataComparor(source, target, tracing);
            // Options builds a picklist metadata named industrycode whose options carry the given
            // values, each labelled with its number in language 1033.
            PicklistAttributeMetadata Options(params int[] values) => new PicklistAttributeMetadata
            {
                LogicalName = "industrycode",
                OptionSet = new OptionSetMetadata(new OptionMetadataCollection(values.Select(value => new OptionMetadata(new Label(value.ToString(), 1033), value)).ToList())) { Name = "industrycode" }
            };

            // text: a shorter target is an error, a longer one (even of the other type) is not
            var text = Compare("<Converter Type='StringMemo' SourceEntity='account' SourceAttribute='name' TargetEntity='account' />");
            Assert.True(text(new StringAttributeMetadata { LogicalName = "name", MaxLength = 200 }, new StringAttributeMetadata { LogicalName = "name", MaxLength = 100 }).HasErrors());
            Assert.False(text(new StringAttributeMetadata { LogicalName = "name", MaxLength = 200 }, new MemoAttributeMetadata { LogicalName = "name", MaxLength = 2000 }).HasErrors());

            // whole numbers: a target range narrower than the source's is a warning
            var number = Compare("<Converter Type='IntegerToDecimal' SourceEntity='account' SourceAttribute='numberofemployees' TargetEntity='account' />");
            // Narrower compares an integer source range with a decimal target range and reports
            // whether the comparison raised a warning.
            bool Narrower(int min, int max, decimal targetMin, decimal targetMax) => number(new IntegerAttributeMetadata { LogicalName = "numberofemployees", MinValue = min, MaxValue = max },
                new DecimalAttributeMetadata { LogicalName = "numberofemployees", MinValue = targetMin, MaxValue = targetMax }).HasWarnings();
            // The source minimum -10 lies below the target minimum 0, so the target is narrower at
            // the low end; the next case is narrower at the high end.
            Assert.True(Narrower(-10, 100, 0, 100));
            Assert.True(Narrower(0, 1000, 0, 100));
            // The target range -10 to 1000 covers 0 to 100 completely, so no warning is raised.
            Assert.False(Narrower(0, 100, -10, 1000));

            // option sets: every source option needs a target option, of its own value or mapped (-1: left empty)
            var options = Compare("<Mapping SourceEntity='account' SourceAttribute='industrycode' TargetEntity='account'><Value source='2' target='30' /><Value source='5' target='-1' /></Mapping>");
            // Trace: 1 exists in the target, 2 is mapped to 30 which exists, and 5 is mapped to -1
            // and so needs no option.
            Assert.False(options(Options(1, 2, 5), Options(1, 30)).HasErrors());
            // Option 4 has neither a target option of its own value nor a mapping, so the
            // comparison reports an error.
            Assert.True(options(Options(1, 2, 4), Options(1, 30)).HasErrors());
        }

        /// <summary>
        /// Shape of a metadata comparison; the returned DifferenceInformation is what the
        /// assertions read with HasErrors and HasWarnings.
        /// </summary>
        private delegate Processes.DifferenceInformation DifferenceOf(AttributeMetadata source, AttributeMetadata target);
    }
}
