using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.InformationEntities;

namespace CrmToOnline.Tests
{
    /// <summary>What the rule tests share: a configuration of their own, loaded as the program loads configuration.xml.</summary>
    internal static class RuleSupport
    {
        /// <summary>
        ///     Runs <paramref name="test" /> with the configuration file's elements of the same names replaced by
        ///     <paramref name="elements" /> and loaded; the file, the configuration and the record mapping's user mapping are
        ///     restored afterwards.
        /// </summary>
        public static async Task WithConfiguration(string elements, Func<Task> test)
        {
            _ = Harness.Form; // up before the configuration changes: its start reads the configuration
            var saved = File.ReadAllText(Config.ConfigFilePath);
            // Load keeps these two when the file names none
            var (fallBackUser, updateSourceUsers) = (Config.Configuration.FallBackUser, Config.Configuration.UpdateSourceUsers.ToList());
            var changed = XDocument.Parse(saved);
            foreach (var element in XElement.Parse($"<Configuration>{elements}</Configuration>").Elements())
            {
                // Elements of the same name are removed, so each element appears once; the
                // elements not named stay untouched.
                changed.Root.Elements(element.Name).Remove();
                changed.Root.Add(element);
            }
            File.WriteAllText(Config.ConfigFilePath, changed.ToString());
            try
            {
                // Load runs inside the try, so a Load that throws still restores the file.
                Config.Configuration.Load();
                await test();
            }
            finally
            {
                // The order is file, Load, then the two values; otherwise Load would keep the
                // test's fallback user and source users.
                File.WriteAllText(Config.ConfigFilePath, saved);
                Config.Configuration.Load();
                (Config.Configuration.FallBackUser, Config.Configuration.UpdateSourceUsers) = (fallBackUser, updateSourceUsers);
                // The record mapping holds the user mapping the test loaded, so it is emptied and
                // reset.
                RecordMappingCollection.Mapping.Mappings.Clear();
                await RecordMappingCollection.Mapping.Reset();
            }
        }
    }
}
