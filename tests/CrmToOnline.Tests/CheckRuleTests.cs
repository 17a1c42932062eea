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
                    Assert.Equal("", ErrorLog.GetErrors("OptionSetValueCheck") + ErrorLog.GetErrors("StringLengthCheck"));

                    await run.Source.Execute(new UpdateRequest { Target = new Entity("account", Contoso) { ["industrycode"] = new OptionSetValue(99), ["name"] = new string('x', 161), ["accountnumber"] = new string('9', 21) } });
                    await run.Source.Execute(new UpdateRequest { Target = new Entity("new_project", Relaunch) { ["new_category"] = new OptionSetValue(5) } });

                    Assert.Equal((StoppingPoint.OnWarnings, StoppingPoint.OnWarnings), await RunChecks(run));
                    // an undefined option is reported with its record; a value that the mapping turns into a target option is not
                    var options = ErrorLog.GetErrors("OptionSetValueCheck");
                    Assert.Contains($"OptionSetValueCheck of account with id {Contoso}", options);
                    Assert.Contains("Value 99 is undefined", options);
                    Assert.DoesNotContain(Relaunch.ToString(), options);
                    // a text longer than the target's attribute is reported, unless the attribute is excluded
                    var lengths = ErrorLog.GetErrors("StringLengthCheck");
                    Assert.Contains($"({Contoso})", lengths);
                    Assert.Contains("maxlength of 160", lengths);
                    Assert.DoesNotContain("maxlength of 20.", lengths);
                }
            });

        /// <summary>Runs the two checks anew, created and shown as ProcessScheduler.PreCheck does, and returns their results.</summary>
        private static async Task<(StoppingPoint optionSets, StoppingPoint lengths)> RunChecks(StageRun run)
        {
            var scheduler = new ProcessScheduler(Harness.Form);
            var optionSets = new OptionSetValueCheck(run.Source, run.Target);
            var lengths = new StringLengthCheck(run.Source, run.Target);
            foreach (var check in new ProcessBase[] { optionSets, lengths })
            {
                typeof(ProcessScheduler).GetMethod("AddToForm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scheduler, new object[] { CtoStage.PreCheck, check });
            }
            // the trackers stand on the form before the checks report to them
            Harness.OnUi(() => 0);
            return (await optionSets.Execute(), await lengths.Execute());
        }
    }
}
