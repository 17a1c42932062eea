/*
 * Tracks timing and record counts per entity for migration processes and appends each finished
 * entry as a semicolon-separated row to a statistics CSV. Callers Start an entry for an entity
 * name, then report progress through IncrementCount and IncrementErrorCount. End removes the
 * entry, stamps it completed and writes it. Abort writes every still-active entry as not
 * completed. The single shared instance keeps active entries in a list guarded by one lock, and
 * file writes are serialized by a second lock.
 */
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CrmToOnline
{
    public class Statistics
    {
        /// <summary>
        /// The only instance, since the constructor is private, so all callers share one active
        /// entry list.
        /// </summary>
        public static Statistics Stats = new Statistics();

        private readonly object _entriesLock = new object();
        /// <summary>
        /// Lookups match by LogicalName and take the first hit, so if one name has two active
        /// entries, counts and End go to the earlier one.
        /// </summary>
        private readonly List<StatisticsEntry> _activeEntries = new List<StatisticsEntry>();

        private Statistics() { }

        /// <summary>
        /// Starts a new timer entry for the given entityName
        /// </summary>
        /// <param name="entityName"></param>
        public async Task Start(string entityName, CrmConnection connection, string processName)
        {
            // Prefers information already collected for the source, then for the target, before
            // asking the connection for metadata.
            var entity = InformationEntities.EntityInformationCollection.Source.Contains(entityName)
                ? InformationEntities.EntityInformationCollection.Source[entityName]
                : InformationEntities.EntityInformationCollection.Target.Contains(entityName)
                    ? InformationEntities.EntityInformationCollection.Target[entityName]
                    : null;
            if (entity != null)
            { 
                lock (_entriesLock)
                {
                    _activeEntries.Add(new StatisticsEntry(entity) { Start = DateTime.Now, ProcessName = processName });
                }
            }
            else
            {
                // The metadata fetch is awaited outside the lock because C# does not allow await
                // inside a lock block.
                EntityMetadata entityInfo = await connection.MetadataCache.GetEntityMetadata(entityName);
                lock (_entriesLock)
                {
                    _activeEntries.Add(new StatisticsEntry(entityInfo) { Start = DateTime.Now, ProcessName = processName });
                } 
            }

        }


        /// <summary>
        /// Ends a timer entry for the given entity LogicalName. Stops the timer for the entity.
        /// </summary>
        /// <param name="logicalName"></param>
        public void End(string logicalName)
        {
            StatisticsEntry entry;
            lock (_entriesLock)
            {
                // A name with no active entry gives null, and List.Remove(null) then just returns
                // false without throwing.
                entry =
                    _activeEntries.FirstOrDefault(
                        item => string.Equals(item.LogicalName, logicalName));
                _activeEntries.Remove(entry);
            }
            // Crm Sync may not go through full pass for entityName
            if (entry == null)
            {
                return;
            }
            // Stop the timer
            entry.End = DateTime.Now;
            entry.IsCompleted = true;
            // Write the entry to the statistics file
            WriteEntry(entry);
        }

        private readonly object _fileLock = new object();

        /// <summary>
        /// Increments the counter for this entity
        /// </summary>
        /// <param name="logicalName"></param>
        /// <param name="count"></param>
        public void IncrementCount(string logicalName, int count)
        {
            StatisticsEntry entry;
            lock (_entriesLock)
            {
                entry =
                    _activeEntries.FirstOrDefault(
                        item => string.Equals(item.LogicalName, logicalName));
            }
            // Counts reported for a name with no active entry are dropped silently.
            entry?.IncrementCount(count);
        }

        /// <summary>
        /// Increments the error counter for this entity
        /// </summary>
        /// <param name="logicalName"></param>
        /// <param name="count"></param>
        public void IncrementErrorCount(string logicalName, int count)
        {
            StatisticsEntry entry;
            lock (_entriesLock)
            {
                entry =
                    _activeEntries.FirstOrDefault(
                        item => string.Equals(item.LogicalName, logicalName));
            }
            entry?.IncrementErrorCount(count);
        }

        /// <summary>
        /// Writes the given entry to the log file for reporting
        /// </summary>
        /// <param name="entry"></param>
        private void WriteEntry(StatisticsEntry entry)
        {
            // This is a relative path, so the file lands under the Configuration folder of the
            // current working directory.
            var statFilePath = Path.Combine(".\\Configuration", "statistics.csv");
            lock (_fileLock)
            {
                // Checked before opening because FileMode.Append creates a missing file, so the
                // header row is written only when the file did not exist beforehand.
                var isNewFile = !File.Exists(statFilePath);
                // Rows are written in the Windows-1252 code page.
                using (var logFile = new StreamWriter(
    File.Open(statFilePath, FileMode.Append, FileAccess.Write),
      Encoding.GetEncoding(1252)))
                {
                    if (isNewFile)
                    {
                        logFile.WriteLine(
                            "ProcessName;Start;End;IsCompleted;Count;Errors;LogicalName;DisplayName;IsActivity;IsCustom;IsAssociation;Duration;\"Rate (#/h)\";\"Speed (s/1000)\"");
                    }
                    logFile.WriteLine(entry.ToString());
                }
            }
        }

        /// <summary>
        /// Assumes migration was aborted Writes a new entry for each active entity and sets End DateTime to now.
        /// </summary>
        public void Abort()
        {
            lock (_entriesLock)
            {
                // Entries stay in the active list, and each write here takes the file lock while
                // the entry lock is already held.
                foreach (var entry in _activeEntries)
                {
                    entry.End = DateTime.Now;
                    entry.IsCompleted = false;
                    WriteEntry(entry);
                }
            }

        }
    }

    /// <summary>
    /// Represents a single entity process statistics entry
    /// </summary>
    public class StatisticsEntry
    {
        /// <summary>
        /// Each counter has its own lock, so record and error increments from different threads do
        /// not wait on each other.
        /// </summary>
        private int _count;
        private int _errorCount;

        #region Properties

        public string ProcessName { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsCompleted { get; set; }
        public string LogicalName { get; set; }
        public string DisplayName { get; set; }
        public bool IsActivity { get; set; }
        public bool IsCustom { get; set; }
        public bool IsAssociation { get; set; }
        public TimeSpan Duration => End - Start;
        /// <summary>
        /// Gives records per hour: 500 records over 60 seconds gives 500 / (1/60) = 30000. With
        /// zero elapsed time, the floating-point division yields Infinity or NaN instead of
        /// throwing.
        /// </summary>
        public double Rate => _count / (End - Start).TotalHours;
        /// <summary>
        /// Gives seconds per 1000 records: 500 records over 60 seconds gives 60 / 0.5 = 120. Zero
        /// records yields 0 instead of a division by zero.
        /// </summary>
        public double Speed => _count == 0 ? 0 : (End - Start).TotalSeconds / ((double)_count / 1000);

        #endregion

        private readonly object _countLock = new object();
        private readonly object _errorCountLock = new object();

        public StatisticsEntry(EntityMetadata entity)
        {
            LogicalName = entity.LogicalName;
            // A missing label falls back to the logical name, and nullable flags that are unset
            // count as false.
            DisplayName = entity.DisplayName?.UserLocalizedLabel?.Label ?? entity.LogicalName;
            IsActivity = entity.IsActivity ?? false;
            IsCustom = entity.IsCustomEntity ?? false;
            IsAssociation = entity.IsIntersect ?? false;
        }

        public StatisticsEntry(InformationEntities.EntityInformation entity)
        {
            LogicalName = entity.EntityName;
            // Unlike the metadata overload, this reads the label without null checks, so
            // DisplayName and its UserLocalizedLabel must be set.
            DisplayName = entity.DisplayName.UserLocalizedLabel.Label;
            IsActivity = entity.IsActivity;
            IsCustom = entity.IsCustom;
            IsAssociation = entity.IsAssociation;
        }

        public void IncrementCount(int increment)
        {
            lock (_countLock)
            {
                _count += increment;
            }
        }

        public void IncrementErrorCount(int increment)
        {
            lock (_errorCountLock)
            {
                _errorCount += increment;
            }
        }

        public override string ToString()
        {
            // Column order matches the header written in WriteEntry. DisplayName is quoted with
            // embedded quotes doubled, so semicolons or quotes in labels stay in one field.
            // Duration uses the general short format.
            return $"{ProcessName};{Start:yyyy-MM-dd HH:mm:ss};{End:yyyy-MM-dd HH:mm:ss};{IsCompleted};{_count};{_errorCount};{LogicalName};\"{DisplayName.Replace("\"", "\"\"")}\";{IsActivity};{IsCustom};{IsAssociation};{Duration:g};{Rate};{Speed}";
        }
    }
}
