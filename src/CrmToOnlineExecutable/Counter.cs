/*
 * Keeps per-entity source and target record counts and last-update times in memory and stores them
 * in an XML file in a Configuration folder beside the executing assembly. The constructor loads
 * that file once. The setters look up or append one CounterItem per entity name under _itemsLock.
 * SaveData, which Dispose also runs, recomputes a totals entry and rewrites the whole file.
 * SetRetrieveStart should come before SetLastUpdate for an entity, because a recorded start time
 * replaces the time passed later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CrmToOnlineExecutable
{
    /// <summary>
    /// One entity's state; a null field means the value was never set or could not be parsed.
    /// RetriveStartTime and ErrorByCreate are neither written to nor read from the file, so they
    /// last only for this process.
    /// </summary>
    public class CounterItem
    {
        public string EntityName;
        public int? SourceCounter;
        public int? TargetCounter;
        public DateTime? RetriveStartTime;
        public DateTime? LastFullUpdate;
        public bool? ErrorByCreate;
    }

    public class Counter : IDisposable
    {
        /// <summary>
        /// Lookups return the first item whose name matches; list reads and appends happen under
        /// _itemsLock.
        /// </summary>
        private readonly List<CounterItem> _items;

        private const string CounterFile = "counter.xml";
        private const string RootXmlTag = "counter";
        private const string SourceXmlTag = "source";
        private const string TargetXmlTag = "target";
        private const string SumXmlTag = "countersum";
        private const string UpdateStart = "updatestart";
        private const string ConfigFolder = "Configuration";

        private string GetFullFileName()
        {
            // Resolves to <assembly directory>/Configuration/counter.xml, falling back to a path
            // rooted at "/" when no directory can be determined.
            var dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(dll ?? "/", ConfigFolder, CounterFile);
        }

        public Counter()
        {
            _items = new List<CounterItem>();
            _lockSaveConfigFile = new object();
            _itemsLock = new object();

            try
            {
                // Each child of the root becomes an item named after the element; a missing or
                // unparsable source, target or updatestart child leaves that field null. Dates are
                // read with the invariant culture and adjusted to UTC.
                var def = XDocument.Load(GetFullFileName());
                _items = def.Root?.Elements().Select(e => new CounterItem
                {
                    EntityName = e.Name.ToString(),
                    SourceCounter = int.TryParse(e.Descendants(SourceXmlTag).FirstOrDefault()?.Value, out var s)
                        ? s
                        : (int?)null,
                    TargetCounter = int.TryParse(e.Descendants(TargetXmlTag).FirstOrDefault()?.Value, out var t)
                        ? t
                        : (int?)null,
                    LastFullUpdate = DateTime.TryParse(e.Descendants(UpdateStart).FirstOrDefault()?.Value,
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var u)
                        ? u
                        : (DateTime?)null
                }).ToList();
                // A document without a root element makes the query yield null, so fall back to an
                // empty list.
                _items = _items ?? new List<CounterItem>();
            }
            catch (Exception)
            {
                // Any load failure leaves the list empty and writes an empty counter root in place
                // of the file.
                var def = new XDocument(new XElement(RootXmlTag));
                def.Save(GetFullFileName());
            }
        }

        public void SetCounter(string entity, CrmHerkunft art, int anzahl)
        {
            var item = GetCounterItem(entity);
            if (item == null)
            {
                item = new CounterItem {EntityName = entity};
                lock (_itemsLock)
                {
                    _items.Add(item);
                }
            }

            // Only Source and Target change a field; the other counter keeps its value.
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

        /// <summary>
        /// Returns null both for an unknown entity and for a known one whose counter of this kind
        /// was never set.
        /// </summary>
        public int? GetCounter(string entity, CrmHerkunft art)
        {
            int? result = null;
            var counterItem = GetCounterItem(entity);
            if (counterItem != null)
            {
                switch (art)
                {
                    case CrmHerkunft.Source:
                        result = counterItem.SourceCounter;
                        break;
                    case CrmHerkunft.Target:
                        result = counterItem.TargetCounter;
                        break;
                }
            }

            return result;
        }

        public void SetRetrieveStart(string entityName, DateTime retrieveStart)
        {
            var item = GetCounterItem(entityName);
            if (item != null)
            {
                if (item.ErrorByCreate != true)
                    item.RetriveStartTime = retrieveStart;
            }
            else
            {
                lock (_itemsLock)
                {
                    _items.Add(new CounterItem {EntityName = entityName, RetriveStartTime = retrieveStart});
                }
            }
        }

        public void SetLastUpdate(string entity, DateTime lastUpdate)
        {
            var item = GetCounterItem(entity);
            if (item != null)
            {
                // A recorded retrieve start wins over the passed time: with a start of 10:00 and
                // lastUpdate 12:00, 10:00 is stored. Entities flagged by SetErrorByCreate keep
                // their previous time.
                if (item.ErrorByCreate != true)
                    item.LastFullUpdate = item.RetriveStartTime ?? lastUpdate;
            }
            else
            {
                lock (_itemsLock)
                {
                    _items.Add(new CounterItem {EntityName = entity, LastFullUpdate = lastUpdate});
                }
            }
        }

        public DateTime? GetLastUpdate(string entity)
        {
            DateTime? result = null;
            var counterItem = GetCounterItem(entity);
            if (counterItem != null)
            {
                result = counterItem.LastFullUpdate;
            }

            return result;
        }

        public void SetErrorByCreate(string entity)
        {
            var item = GetCounterItem(entity);
            if (item != null)
            {
                // Once flagged, SetRetrieveStart and SetLastUpdate no longer change this entity's
                // times.
                item.ErrorByCreate = true;
            }
            else
            {
                lock (_itemsLock)
                {
                    _items.Add(new CounterItem {EntityName = entity, ErrorByCreate = true});
                }
            }
        }

        /// <summary>
        /// _lockSaveConfigFile serialises writes of the file, while _itemsLock guards the item
        /// list.
        /// </summary>
        private readonly object _lockSaveConfigFile;
        private readonly object _itemsLock;

        public void SaveData()
        {
            var xml = new XElement(RootXmlTag);
            lock (_itemsLock)
            {
                // The sums skip null counters and the totals entry itself, so repeated saves do
                // not count the total twice. With A=5, B=3 and C unset, the source total is 8;
                // all-null counters give 0.
                int? sumSource = _items.Where(item => item.EntityName != SumXmlTag).Sum(item => item.SourceCounter);
                int? sumTarget = _items.Where(item => item.EntityName != SumXmlTag).Sum(item => item.TargetCounter);
                // The totals entry is updated in place if present, including one loaded from the
                // file, and appended otherwise.
                if (_items.Any(item => item.EntityName == SumXmlTag))
                {
                    var sumItem = _items.First(item => item.EntityName == SumXmlTag);
                    sumItem.SourceCounter = sumSource;
                    sumItem.TargetCounter = sumTarget;
                }
                else
                {
                    _items.Add(new CounterItem {EntityName =  SumXmlTag,
                        SourceCounter = sumSource,
                        TargetCounter = sumTarget});
                }

                // Each item becomes an element named after its entity, so entity names must be
                // valid XML names. Null counters and times become empty child elements, which the
                // constructor reads back as null.
                xml = new XElement(RootXmlTag,
                    _items.Select(i => new XElement(i.EntityName,
                        new XElement(SourceXmlTag, i.SourceCounter),
                        new XElement(TargetXmlTag, i.TargetCounter),
                        new XElement(UpdateStart, i.LastFullUpdate?.ToString("u")))));
            }

            // The XML is built under _itemsLock and written outside it, so the file write does not
            // block the setters.
            lock (_lockSaveConfigFile)
            {
                var def = new XDocument(xml);
                def.Save(GetFullFileName());
            }
        }

        public void Dispose()
        {
            SaveData();
        }
    }
}
