using System;
using System.Reflection;
using System.Threading.Tasks;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Xunit;

namespace CrmToOnline.Tests
{
    /// <summary>The pre-check's data checks, and the decision to stop after the pre-check.</summary>
    public class CheckRuleTests
    {
        /// <summary>
        /// An account and a new_project record of the sample data, changed below to make the checks
        /// fail.
        /// </summary>
        private static readonly Guid Contoso = new Guid("00000000-0000-0000-0010-000000000001");
        private static readonly Guid Relaunch = new Guid("00000000-0000-0000-0012-000000000001");

        [Theory]
        [InlineData(StoppingPoint.Never, "Critical Error.")]
        [InlineData(StoppingPoint.OnErrors, "Errors occured during pre checks.")]
        [InlineData(StoppingPoint.OnWarnings, "Errors or warnings occured during pre checks.")]
        [InlineData(StoppingPoint.Always, "Planned stop after pre checks.")]
        public async Task WithoutLicenceEveryStoppingPointStopsAfterThePreCheck(StoppingPoint stoppingPoint, string fault)
        {
            // the refused licence is the lowest result of the checks, so none of the stopping points lets the run go on
            var configured = Config.Configuration.StoppingPoint;
            Config.Configuration.StoppingPoint = stoppingPoint;
            try
            {
                // Each case gets its own run name, such as rules-stop-onwarnings.
                using (var run = await StageRun.PreCheckAsync("rules-stop-" + stoppingPoint.ToString().ToLowerInvariant()))
                {
                    Assert.Equal(fault, Assert.Single(run.PreCheckEnd.ProcessFaults));
                }
            }
            finally
            {
                Config.Configuration.StoppingPoint = configured;
            }
        }

        [Fact]
        public Task OptionSetAndStringLengthChecksReportTheValuesTheTargetCannotTake() => RuleSupport.WithConfiguration(
            "<OptionSetValueMapping><Converter Type='OptionSetValue' SourceEntity='new_project' SourceAttribute='new_category' TargetEntity='new_project'>" +
            "<Value source='5' target='100000000' /></Converter></OptionSetValueMapping><ExcludedAttributes>account.accountnumber</ExcludedAttributes>",
            async () =>
            {
                using (var run = await StageRun.PreCheckAsync("rules-checks"))
                {
                    // the sample data fits the target
                    Assert.Equal((StoppingPoint.Always, StoppingPoint.Always), await RunChecks(run));
                    // The two error lists are joined, so a single empty string shows that neither
                    // check logged anything.
                    Assert.Equal("", ErrorLog.GetErrors("OptionSetValueCheck") + ErrorLog.GetErrors("StringLengthCheck"));

                    // a status that does not belong to the record's state is a warning too
                    await run.Source.Execute(new UpdateRequest { Target = new Entity("account", Contoso) { ["statuscode"] = new OptionSetValue(2) } });
                    Assert.Equal(StoppingPoint.OnWarnings, (await RunChecks(run)).optionSets);
                    Assert.Contains("Status 2 is not valid for State 0", ErrorLog.GetErrors("OptionSetValueCheck"));

                    // 161 characters exceed the name's maxlength of 160. The 21 digits exceed
                    // accountnumber's 20, but the configuration excludes accountnumber.
                    // industrycode 99 is not an option.
                    await run.Source.Execute(new UpdateRequest { Target = new Entity("account", Contoso) { ["industrycode"] = new OptionSetValue(99), ["name"] = new string('x', 161), ["accountnumber"] = new string('9', 21) } });
                    // Category 5 is mapped to 100000000 by the configuration, so for this record
                    // only the 101-character new_name is reported.
                    await run.Source.Execute(new UpdateRequest { Target = new Entity("new_project", Relaunch) { ["new_category"] = new OptionSetValue(5), ["new_name"] = new string('x', 101) } });

                    Assert.Equal((StoppingPoint.OnWarnings, StoppingPoint.OnWarnings), await RunChecks(run));
                    // an undefined option is reported with its record; a value that the mapping turns into a target option is not
                    var options = ErrorLog.GetErrors("OptionSetValueCheck");
                    Assert.Contains($"OptionSetValueCheck of account with id {Contoso}", options);
                    Assert.Contains("Value 99 is undefined", options);
                    Assert.DoesNotContain(Relaunch.ToString(), options);
                    // a text longer than the target's attribute is reported, unless the attribute is excluded
                    var lengths = ErrorLog.GetErrors("StringLengthCheck");
                    Assert.Contains($"({Contoso})", lengths);
                    Assert.Contains($"({Relaunch})", lengths);
                    Assert.Contains("maxlength of 160", lengths);
                    Assert.DoesNotContain("maxlength of 20.", lengths);
                }
            });

        [Fact]
        public Task AConfigurationThatFailedToLoadStopsTheRunWhateverTheLaterChecksFind() => RuleSupport.WithConfiguration(
            "<FallBackUserId>nobody</FallBackUserId>",
            async () =>
            {
                using (var run = await StageRun.PreCheckAsync("rules-configuration"))
                {
                    Assert.True(Config.Configuration.ErrorOnLoad);
                    // created and handed the metadata as ProcessScheduler.PreCheck does (the class is internal)
                    var type = typeof(ProcessScheduler).Assembly.GetType("CrmToOnline.Processes.ConfigurationCheckProcess");
                    // If the class or one of its properties is renamed, these lookups give null,
                    // and the test fails only at run time.
                    var check = (CtoProcess<StoppingPoint>)Activator.CreateInstance(type, run.Target);
                    type.GetProperty("SourceMetadata").SetValue(check, run.Metadata.source);
                    type.GetProperty("TargetMetadata").SetValue(check, run.Metadata.target);
                    Show(check);
                    // a batch size above the maximum, a warning of its own (the pre-check has lowered it already)
                    Config.Configuration.BatchSize = 2000;
                    // The failed load outweighs the batch-size warning, so the check answers
                    // Never.
                    Assert.Equal(StoppingPoint.Never, await check.Execute());
                }
            });

        /// <summary>Runs the two checks anew, created and shown as ProcessScheduler.PreCheck does, and returns their results.</summary>
        private static async Task<(StoppingPoint optionSets, StoppingPoint lengths)> RunChecks(StageRun run)
        {
            var optionSets = new OptionSetValueCheck(run.Source, run.Target);
            var lengths = new StringLengthCheck(run.Source, run.Target);
            Show(optionSets, lengths);
            return (await optionSets.Execute(), await lengths.Execute());
        }

        /// <summary>Puts the checks' trackers on the form, as ProcessScheduler.PreCheck does.</summary>
        private static void Show(params ProcessBase[] checks)
        {
            var scheduler = new ProcessScheduler(Harness.Form);
            foreach (var check in checks)
            {
                // AddToForm is private to ProcessScheduler. If it is renamed, GetMethod gives null
                // and Invoke throws a NullReferenceException.
                typeof(ProcessScheduler).GetMethod("AddToForm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scheduler, new object[] { CtoStage.PreCheck, check });
            }
            // the trackers stand on the form before the checks report to them
            Harness.OnUi(() => 0);
        }
    }
}
