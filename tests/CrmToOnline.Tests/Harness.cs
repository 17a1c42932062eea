using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmToOnline.Tests
{
    /// <summary>
    ///     What the program's start sets up, for the tests: the main window on a message-pumping STA thread as the
    ///     trackers' form, and logins (as LoginControl builds them) to fresh copies of the stand-in's sample organizations.
    /// </summary>
    internal static class Harness
    {
        /// <summary>
        /// One main window for all tests, started on first use; the assembly attribute keeps tests
        /// from running in parallel on it.
        /// </summary>
        private static readonly Lazy<MainForm> LazyForm = new Lazy<MainForm>(StartMainForm);
        /// <summary>
        /// A folder new to each test process, so organizations of earlier processes are never read.
        /// </summary>
        private static readonly string Organizations = Path.Combine(Path.GetTempPath(), "cto-tests-" + Guid.NewGuid().ToString("N"));

        public static MainForm Form => LazyForm.Value;

        private static MainForm StartMainForm()
        {
            MainForm form = null;
            var shown = new ManualResetEventSlim();
            // The form is built on the thread that runs its message loop, because Windows Forms
            // controls belong to the thread that created them.
            var thread = new Thread(() =>
            {
                form = new MainForm();
                // The trackers reach the form through these, so they are set before the loop
                // starts.
                ProgressTracker.FormContext = form;
                EntityProgressTracker.FormContext = form;
                // Waiting for Shown means the window handle exists, which Invoke requires.
                form.Shown += (sender, args) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive while Application.Run still
            // loops.
            thread.IsBackground = true;
            thread.Start();
            shown.Wait();
            return form;
        }

        /// <summary>Runs the function on the main window's thread.</summary>
        public static T OnUi<T>(Func<T> function) => (T)Form.Invoke(function);

        /// <summary>
        ///     Copies the sample organizations to a folder of the tests' own under the organization name
        ///     <paramref name="name" />, so that each test starts from the untouched samples.
        /// </summary>
        public static (string source, string target) FreshOrganizations(string name)
        {
            Directory.CreateDirectory(Organizations);
            // This is set on every call, so logins find their organization files in this folder.
            Environment.SetEnvironmentVariable("CRM_STANDIN_ORGS", Organizations);
            var samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "orgs");
            foreach (var side in new[] { "source", "target" })
            {
                // The overwrite lets a second use of the same name start again from the samples.
                // The plain copies are what ScreenTests edits.
                File.Copy(Path.Combine(samples, $"localhost_{side}.json"), Path.Combine(Organizations, $"localhost_{side}.json"), true);
                File.Copy(Path.Combine(samples, $"localhost_{side}.json"), Path.Combine(Organizations, $"localhost_{name}_{side}.json"), true);
            }
            // The name and side in the URL pick the file localhost_{name}_{side}.json.
            return ($"http://localhost/{name}/source", $"http://localhost/{name}/target");
        }

        /// <summary>A login as LoginControl builds it, tried.</summary>
        public static async Task<ServiceLogin> Login(string url)
        {
            var login = new ServiceLogin(url) { SingleAccount = new CrmClientSecretCredentials { ClientId = "cto", ClientSecret = "secret" } };
            // The URL is the failure message, so a failed login names its organization.
            Assert.True(await login.TryLogin(), url);
            return login;
        }

        /// <summary>
        ///     The logins of a fresh pair of organizations, held by the configuration as Start hands them on, with the
        ///     main window up for the trackers.
        /// </summary>
        public static async Task<(ServiceLogin source, ServiceLogin target)> LoginBoth(string name)
        {
            // The main window comes up first, because the trackers post to it.
            _ = Form;
            // a new migration: no errors, mapping, delta dates or saved automation of an earlier one
            ErrorLog.ClearErrors();
            // the logs earlier tests left open are closed first: two of one name in one log folder (named by the
            // second) would collide when a run closes all logs
            await Task.WhenAny(LogFolder.CloseLogs());
            LogFolder.GenerateNewFolder();
            foreach (var file in new[] { "mapping.xml", "counter.xml", "pluginsteps.xml", "processes.xml" })
            {
                // Both the working directory's Configuration folder and the configured folder are
                // cleared. A missing file is no error.
                File.Delete(".\\Configuration\\" + file);
                File.Delete(Path.Combine(Config.ConfigFolderPath, file));
            }
            // The cached mappings are cleared before Reset.
            RecordMappingCollection.Mapping.Mappings.Clear();
            await RecordMappingCollection.Mapping.Reset();
            var (sourceUrl, targetUrl) = FreshOrganizations(name);
            var source = await Login(sourceUrl);
            var target = await Login(targetUrl);
            Config.Configuration.SourceCredentials = source;
            Config.Configuration.TargetCredentials = target;
            return (source, target);
        }
    }
}
