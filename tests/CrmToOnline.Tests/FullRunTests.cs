/*
 * Runs a whole migration through the main window's BeginImport on fresh sample organizations. It
 * polls until the Completed panel shows an aborted run that names the licence, then checks that
 * the pre-check's licence traces were zipped into the log folder. Finally it checks that the error
 * CSV lists one error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CrmToOnline.Tests
{
    public class FullRunTests
    {
        [Fact]
        public async Task StartRunsThePreCheckAndStopsAtTheRefusedLicence()
        {
            var (source, target) = await Harness.LoginBoth("fullrun");
            var completed = Harness.Form.Panels[CtoStage.Completed];

            Harness.Form.BeginImport(this, source, target);

            var finished = SpinWait.SpinUntil(() => Harness.OnUi(() => completed.Visible), TimeSpan.FromMinutes(3));
            Assert.True(finished, "the run did not reach the Completed panel");
            var texts = Harness.OnUi(() => completed.Controls.Find("CompletedLabel", true).Single().Text + "|" + completed.Controls.Find("FaultsTextBox", true).Single().Text);
            Assert.StartsWith("Migration Aborted", texts);
            Assert.Contains("Licence", texts);

            var log = LogFolder.Path;
            // the traces are zipped when the logs are closed; the error list holds the refused licence alone
            Assert.Contains(Path.Combine(log, CtoStage.PreCheck.ToString(), "LicenceCheck.zip"), Directory.GetFiles(Path.Combine(log, CtoStage.PreCheck.ToString())));
            // The error file with the greatest name is read. Skip(1) drops the header row, and the
            // second semicolon-separated field, with its quotes trimmed, is the error's category.
            var errors = File.ReadAllLines(Directory.GetFiles(log, "Errors - *.csv").Max()).Skip(1).ToList();
            Assert.Equal("Licence Check", Assert.Single(errors).Split(';')[1].Trim('"'));
        }
    }
}
