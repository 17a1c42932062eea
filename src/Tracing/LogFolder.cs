/*
 * Gives the trace files of each run their own subfolder named after a timestamp, and creates the
 * base and run folders whenever the path is read. GenerateNewFolder switches to a new timestamp
 * and recycles the trace log. CloseLogs copies the configuration files into the current folder and
 * then closes the CSV logs.
 */
using CrmToOnline.UserControls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CrmToOnline
{
    public class LogFolder
    {
        /// <summary>
        /// Resolution is one second, so two calls within the same second produce the same folder
        /// name.
        /// </summary>
        static string _currentDirectory = $"Log - {DateTime.Now:yyyy.MM.dd HH-mm-ss}";

        public static string Path
        {
            get
            {
                // Uses a relative Log folder under the working directory when no configuration is
                // loaded or it sets no folder.
                var folder = Config.Configuration?.LogFolder ?? ".\\Log";

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var path = System.IO.Path.Combine(folder, _currentDirectory);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }
        }

        public static void GenerateNewFolder()
        {
            _currentDirectory = $"Log - {DateTime.Now:yyyy.MM.dd HH-mm-ss}";
            Config.Configuration.RecycleTraceLog();
        }

        public static Task CloseLogs()
        {
            var copyFiles = new List<string>
            {
                "configuration.xml",
                "counter.xml",
                "mapping.xml",
                "statistics.csv"
            };

            foreach (var file in copyFiles)
            {
                var cpath = ".\\Configuration\\" + file;
                if (File.Exists(cpath))
                {
                    // Overwrite is on, so closing twice in one run replaces the earlier copies.
                    File.Copy(cpath, Path + "\\" + file, true);
                }
            }

            return CsvTracing.CloseAllLogs();
        }
    }
}
