using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CrmToOnline.InformationEntities;
using static CrmToOnline.Config;
using CrmToOnline.OrganizationService;

namespace CrmToOnline
{
    /// <summary>
    /// Wenn ein Fehler nicht behandelt werden kann, dann können diese in der ErrorLog Klasse zu einem CSV exportiert werden.
    /// Die Fehler sind thread-safe und die Änderungen werden sofort in die List geschrieben.
    /// Fehler können von anderen Threads dabei auch noch hinzugefügt werden.
    /// </summary>
    public class ErrorLog
    {
        /// <summary>
        /// Das Zugriffsobjekt.
        /// </summary>
        private static readonly object ErrorLock = new object();
        /// <summary>
        /// Wird gefüllt, wenn neue Fehler auftreten.
        /// Ist Thread-safe.
        /// </summary>
        private static readonly List<CtoError> Errors = new List<CtoError>();

        public static async Task WriteErrors()
        {
            List<CtoError> filteredErrors;
            lock (ErrorLock)
            {
                filteredErrors = Errors.ToList();
            }

            if (!filteredErrors.Any())
            {
                return;
            }

            using (var errorWriter = new StreamWriter(File.Open(Path.Combine(LogFolder.Path, "Errors - " + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv"), FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252))) //encoding to ANSI to be better readable in Excel 
            {
                await errorWriter.WriteLineAsync("\"Timestamp\";\"RequestName\";\"EntityName\";\"ID\";\"Links\";\"Message\";\"TraceText\"");
                foreach (var error in filteredErrors)
                {
                    await errorWriter.WriteLineAsync(await error.ToCsv());
                }
            }
        }

        public static async Task<Stream> GetEntityErrors(string entityName)
        {
            List<CtoError> filteredErrors;
            lock (ErrorLock)
            {
                filteredErrors = Errors.Where(item => string.IsNullOrWhiteSpace(entityName) || item.ItemReference?.LogicalName == entityName).ToList();
            }

            if (!filteredErrors.Any())
            {
                return null;
            }

            var errorStream = new MemoryStream();
            var errorWriter = new StreamWriter(errorStream, Encoding.GetEncoding(1252));//encoding to ANSI to be better readable in Excel
            await errorWriter.WriteLineAsync("\"Timestamp\";\"RequestName\";\"EntityName\";\"ID\";\"Links\";\"Message\";\"TraceText\"");
            foreach (var error in filteredErrors)
            {
                await errorWriter.WriteLineAsync(await error.ToCsv());
            }

            await errorWriter.FlushAsync();
            errorStream.Position = 0;
            return errorStream;
        }

        public static void AddError(ResponseTupel error)
        {
            lock (ErrorLock)
            {
                Errors.Add(new CtoError(error));
            }
        }

        public static void AddError(CtoError error)
        {
            lock (ErrorLock)
            {
                Errors.Add(error);
            }
        }

        public static string GetErrors(string requestName = null)
        {
            string result;
            lock (ErrorLock)
            {
                result = string.Join(Environment.NewLine, Errors.Where(error => string.IsNullOrWhiteSpace(requestName) || error.RequestName == requestName));
            }

            return result;
        }

        public static void ClearErrors(string requestName = null)
        {
            lock (ErrorLock)
            {
                if (string.IsNullOrWhiteSpace(requestName))
                {
                    Errors.Clear();
                }
                else
                {
                    foreach (var item in Errors.Where(error =>  error.RequestName== requestName).ToList())
                    {
                        Errors.Remove(item);
                    }
                }
            }
        }
    }
}
