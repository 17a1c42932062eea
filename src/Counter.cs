/*
 * Keeps per-entity record counts for a source and a target system, plus last-update times, and
 * persists them in counter.xml under .\Configuration. The constructor loads the file into an
 * in-memory list, falling back to writing a fresh file. Callers then update items through the Set
 * methods and read them through the Get methods. Every lookup and list change goes through
 * _itemsLock. SaveData (also run by Dispose) adds a "countersum" total item and rewrites the whole
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CrmToOnline
{
    public class CounterItem
    {
        public string EntityName;
        public int? SourceCounter;
        public int? TargetCounter;
        /// <summary>
        /// Held only in memory: the constructor never reads it and SaveData never writes it;
        /// SetLastUpdate prefers it over its own argument.
        /// </summary>
        public DateTime? RetriveStartTime;
        public DateTime? LastFullUpdate;
        /// <summary>
        /// In-memory flag; once true, SetRetrieveStart and SetLastUpdate leave the item's times
        /// unchanged for the rest of the run.
        /// </summary>
        public bool? ErrorByCreate;
    }

    public sealed class Counter : IDisposable
    {
        const string CounterFile = "counter.xml";
        const string RootXmlTag = "counter";
        const string SourceXmlTag = "source";
        const string TargetXmlTag = "target";
        const string SumXmlTag = "countersum";
        const string UpdateStart = "updatestart";

        /// <summary>
        /// Replaced by the loaded list when the file parses; otherwise this initializer's empty
        /// list stays in use.
        /// </summary>
        private readonly List<CounterItem> _items = new List<CounterItem>();

        /// <summary>
        /// Serializes file writes, which happen outside _itemsLock after the XML tree has been
        /// built.
        /// </summary>
        private readonly object _lockSaveConfigFile = new object();
        private readonly object _itemsLock = new object();

        private string GetFullFileName()
        {
            return Path.Combine(".\\Configuration", CounterFile);
        }

        public Counter()
        {
            try
            {
                var fileName = GetFullFileName();

                if (!File.Exists(fileName))
                {
                    CreateEmptyFile();
                    return;
                }

                var xmlDoc = XDocument.Parse(File.ReadAllText(fileName));

                // Each child of the root becomes one item named after the element. A missing or
                // empty source, target or updatestart element gives null through the failed
                // TryParse. Dates are read with the invariant culture and adjusted to UTC.
                _items = xmlDoc.Root?.Elements().Select(e => new CounterItem
                {
                    EntityName = e.Name.ToString(),
                    SourceCounter = int.TryParse(e.Descendants(SourceXmlTag).FirstOrDefault()?.Value, out var i) ? i : (int?)null,
                    TargetCounter = int.TryParse(e.Descendants(TargetXmlTag).FirstOrDefault()?.Value, out var j) ? j : (int?)null,
                    LastFullUpdate = DateTime.TryParse(e.Descendants(UpdateStart).FirstOrDefault()?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d : (DateTime?)null
                }).ToList() ?? new List<CounterItem>();
            }
            catch (LowDiskSpaceException)
            {
                // Low disk space is passed to the caller; every other load failure falls through
                // to rewriting an empty file.
                throw;
            }
            catch
            {
                // Overwrites an unreadable file, so its earlier counts are lost and _items stays
                // empty.
                CreateEmptyFile();
            }
        }

        private void CreateEmptyFile()
        {
            // Root carries the source and target addresses with any trailing slash removed, and
            // has no item elements.
            var doc = new XDocument(new XElement(RootXmlTag,
                new XAttribute(SourceXmlTag, Config.Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                new XAttribute(TargetXmlTag, Config.Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/'))));
            doc.Save(GetFullFileName());
        }

        public void SetCounter(string entity, CrmHerkunft art, int anzahl)
        {
            var item = GetCounterItem(entity);

            // An unknown entity gets a new item, so a later GetCounter for it returns this value.
            if (item == null)
            {
                item = new CounterItem { EntityName = entity };
                lock (_itemsLock)
                {
                    _items.Add(item);
                }
            }

            // Only the counter for the given side changes; the other side keeps its previous value
            // or null.
            switch (art)
            {
                case CrmHerkunft.Target:
                    item.TargetCounter = anzahl;
                    break;
                case CrmHerkunft.Source:
                    item.SourceCounter = anzahl;
                    break;
            }
        }

        private CounterItem GetCounterItem(string entity)
        {
            CounterItem item;
            lock (_itemsLock)
            {
                item = _items.FirstOrDefault(e => e.EntityName == entity);
            }
            return item;
        }

        public int? GetCounter(string entity, CrmHerkunft art)
        {
            int? counter = null;
            var item = GetCounterItem(entity);
            if (item != null)
            {
                switch (art)
                {
                    case CrmHerkunft.Source:
                        counter = item.SourceCounter;
                        break;
                    case CrmHerkunft.Target:
                        counter = item.TargetCounter;
                        break;
                }
            }
            return counter;
        }

        public void SetRetrieveStart(string entityName, DateTime retrieveStart)
        {
            var item = GetCounterItem(entityName);
            if (item != null)
            {
                if (item.ErrorByCreate != true)
                {
                    item.RetriveStartTime = retrieveStart;
                }
            }
            else
            {
                lock (_itemsLock)
                {
                    _items.Add(new CounterItem { EntityName = entityName, RetriveStartTime = retrieveStart });
                }
            }
        }

        public void SetLastUpdate(string entity, DateTime lastUpdate)
        {
            var item = GetCounterItem(entity);
            if (item != null)
            {
                if (item.ErrorByCreate != true)
                {
                    // A retrieve start recorded earlier wins over the passed time. For example, a
                    // start of 10:00 and lastUpdate 10:05 store 10:00.
                    item.LastFullUpdate = item.RetriveStartTime ?? lastUpdate;
                }
            }
            else
            {
                lock (_itemsLock)
                {
                    // A new item takes lastUpdate directly, since it has no retrieve start to
                    // prefer.
                    _items.Add(new CounterItem { EntityName = entity, LastFullUpdate = lastUpdate, SourceCounter = null, TargetCounter = null });
                }
            }
        }

        public DateTime? GetLastUpdate(string entity)
        {
            DateTime? date = null;
            var item = GetCounterItem(entity);
            if (item != null)
            {
                date = item.LastFullUpdate;
            }
            return date;
        }

        public void SetErrorByCreate(string entity)
        {
            var item = GetCounterItem(entity);
            if (item != null)
            {
                // Items that already exist keep their counters; only the flag is set.
                item.ErrorByCreate = true;
            }
            else
            {
                lock (_itemsLock)
                {
                    _items.Add(new CounterItem { EntityName = entity, LastFullUpdate = null, SourceCounter = null, TargetCounter = null, ErrorByCreate = true });
                }
            }
        }

        public void SaveData()
        {
            XElement root;
            lock (_itemsLock)
            {
                // Excludes the previous total so it is not summed into itself. Nulls are skipped
                // and an all-null list gives 0, so counters 3, null, 5 sum to 8.
                var sum_source = _items.Where(item => item.EntityName != SumXmlTag).Sum(item => item.SourceCounter);
                var sum_target = _items.Where(item => item.EntityName != SumXmlTag).Sum(item => item.TargetCounter);

                // The total is stored as an ordinary item, so a reload reads it back like any
                // entity and this branch then updates it in place.
                if (_items.Any(item => item.EntityName == SumXmlTag))
                {
                    var sumItem = _items.First(item => item.EntityName == SumXmlTag);
                    sumItem.SourceCounter = sum_source;
                    sumItem.TargetCounter = sum_target;
                }
                else
                {
                    _items.Add(new CounterItem { EntityName = SumXmlTag, SourceCounter = sum_source, TargetCounter = sum_target });
                }

                // Entity names become element names, so each must be a valid XML name. A null
                // counter or date writes an empty element, which loads back as null. Dates use the
                // "u" pattern, which formats the stored value without converting it to UTC.
                root = new XElement(RootXmlTag,
                    new XAttribute(SourceXmlTag, Config.Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    new XAttribute(TargetXmlTag, Config.Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    _items.Select(i => new XElement(i.EntityName,
                        new XElement(SourceXmlTag, i.SourceCounter),
                        new XElement(TargetXmlTag, i.TargetCounter),
                        new XElement(UpdateStart, i.LastFullUpdate?.ToString("u")))));
            }

            lock (_lockSaveConfigFile)
            {
                var doc = new XDocument(root);
                doc.Save(GetFullFileName());
            }
        }

        public void Dispose()
        {
            // Disposing always writes the file, including a refreshed countersum item.
            SaveData();
        }
    }
}
