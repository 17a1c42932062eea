/*
 * Writes trace entries as semicolon-separated CSV lines into rotating log files, one series of
 * files per instance, and moves each finished file into a zip archive beside it. Each Trace call
 * filters by level and category, turns its arguments into text through CrmSerializer and hands the
 * line to WriteToCsvFile. WriteToCsvFile first lets CreateCsvFile start a new file when needed,
 * then appends the write to a chain of tasks so lines reach disk in call order. Rotation queues
 * the close and zipping of the old file behind pending writes, and CloseLog drains that chain
 * before adding an entity error export to the archive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using static CrmToOnline.Processes.StringLengthCheck;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline
{
    /// <summary>
    /// Instances can only be made through Create, which also registers them in the static list so
    /// CloseAllLogs can reach every one of them.
    /// </summary>
    public class CsvTracing
    {
        private const long MinimumFreeDiskSpaceBytes = 2147483648; /* 2 GB */
        /// <summary>
        /// Shared by all instances and only ever added to in this class, so CloseAllLogs closes
        /// every instance that Create has returned.
        /// </summary>
        private static readonly List<CsvTracing> TracingObjects = new List<CsvTracing>();

        /// <summary>
        /// When set, CloseLog uses this name to fetch an error export and adds it to the zip
        /// archive.
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// Entries with a level above this value are dropped, and CrmSerializer uses it to decide
        /// how much detail nested objects get.
        /// </summary>
        private readonly int _traceLevel;
        /// <summary>
        /// Acts as a bit mask: an entry passes only if every flag of its category is also set here.
        /// </summary>
        private readonly TracingCategory _tracingCategories;

        private readonly string _applicationName;
        private readonly string _logFolder;
        /// <summary>
        /// Tail of the task chain that does all file I/O; each write, header, close and zip is
        /// appended with ContinueWith, so they run one after another in the order they were queued.
        /// It starts as a completed task so the first continuation runs at once.
        /// </summary>
        private Task _csvQueue = Task.CompletedTask;
        /// <summary>
        /// Null before the first entry and after CloseLog, and CreateCsvFile treats null as a
        /// reason to open a new file.
        /// </summary>
        private StreamWriter _currentCsvWriter;
        private string _currentLogFile;

        /// <summary>
        /// Guards _currentCsvWriter, _currentLogFile and _csvQueue, which are read and replaced
        /// together when a file rotates.
        /// </summary>
        private readonly object _writeLock = new object();
        private readonly bool _checkFreeDiskSpace;

        /// <summary>
        /// Dies wird <b>nicht</b> vom Application-Log leiten!
        /// </summary>
        /// <param name="stage"></param>
        /// <param name="applicationName"></param>
        /// <param name="checkFreeDiskSpace"><b>Default: <c>true</c></b></param>
        /// <returns></returns>
        public static CsvTracing Create(CtoStage stage, string applicationName, bool checkFreeDiskSpace = true)
        {
            // The new instance is added to the static list before it is returned, which is what
            // lets CloseAllLogs close it later.
            var newObject = new CsvTracing(stage, applicationName, checkFreeDiskSpace);
            TracingObjects.Add(newObject);
            return newObject;
        }

        public static Task CloseAllLogs()
        {
            // Starts CloseLog on each registered instance at once and completes when all have
            // finished; ToArray forces every close to start before WhenAll waits.
            return Task.WhenAll(TracingObjects.Select(tracing => tracing.CloseLog()).ToArray());
        }

        /// <summary>
        /// Only reads configuration and paths; no file is opened until the first entry is traced.
        /// </summary>
        private CsvTracing(CtoStage stage, string applicationName, bool checkFreeDiskSpace)
        {
            _applicationName = applicationName;

            // With no configuration, level 5 is used, so entries of level 5 and below are kept.
            _traceLevel = Config.Configuration?.TracingLevel ?? 5;
            // With no configuration, -1 sets every bit of the mask, so HasFlag in Trace lets every
            // category pass.
            _tracingCategories = (TracingCategory)((int?)Config.Configuration?.TracingCategories ?? -1);

            _checkFreeDiskSpace = checkFreeDiskSpace;

            _logFolder = LogFolder.Path;
            // Each stage other than None gets its own subfolder, named after the enum value, under
            // the shared log folder.
            if (stage != CtoStage.None)
            {
                _logFolder = Path.Combine(LogFolder.Path, stage.ToString());
            }
        }

        [SuppressMessage("Usage", "CC0057:Unused DisposableConstructor", Justification = "Is disposed in RotateMethod")]
        private void CreateCsvFile()
        {
            // The size check and the swap of the writer happen under one lock, so two threads that
            // cross the limit at the same moment do not both open a new file.
            lock (_writeLock)
            {
                // A writer that is under 100000000 bytes keeps being used. When the writer is null
                // the lifted comparison is false, so the first call and the first call after
                // CloseLog fall through and open a file.
                if (_currentCsvWriter?.BaseStream.Position < 100000000)
                {
                    return;
                }

                // Suffix counter for name clashes: 0 means no suffix, then (1), (2) and so on.
                int newLogNumber = 0;

                string newLog;
                do
                {
                    if (!Directory.Exists(_logFolder))
                    {
                        Directory.CreateDirectory(_logFolder);
                    }

                    // The timestamp is read again on each pass, so a retry can also get a later
                    // second rather than only a higher suffix.
                    newLog = Path.Combine(_logFolder, $"{_applicationName} - {DateTime.Now:yyyy.MM.dd HH-mm-ss}{(newLogNumber > 0 ? $"({newLogNumber})" : string.Empty)}.csv");

                    newLogNumber++;
                    // The counter is raised after each candidate is built, so once the name
                    // without a suffix and the names (1) through (99) all exist, building
                    // candidate (100) ends in the exception before it is checked.
                    if (newLogNumber > 100)
                    {
                        throw new InvalidOperationException("Can not create Tracefile for " + _applicationName);
                    }
                }
                while (File.Exists(newLog));

                // Windows-1252 is used for the file's text, and AutoFlush pushes every WriteLine
                // to the file at once, so the position read in the size check tracks what has been
                // written.
                var result = new StreamWriter(File.Open(newLog, FileMode.Create, FileAccess.Write), Encoding.GetEncoding(1252)) { AutoFlush = true };

                // Rotation must come before the header is queued, so the old file's close and zip
                // sit in the chain ahead of the new file's first line.
                RotateLogFile(result, newLog);

                // Runs after the new file exists; when free space is too low the exception leaves
                // this method and the Trace call that led here.
                CheckFreeDiskSpace();

                //csv-header schreiben
                _csvQueue = _csvQueue.ContinueWith(t =>
                {
                    // The header is written through the same queue as entries, so it is always the
                    // first line of the new file.
                    result.WriteLine(CsvFormat(';', '"', "Timestamp", "TraceLevel", "Categories", "Categorie Names", "Task Id", "Thread Id", "Correlation Id", "MemberName", "Message", "Data"));
                });
            }
        }

        /// <summary>
        /// Queues one finished CSV line; the line itself was already built by the calling Trace
        /// overload.
        /// </summary>
        private void WriteToCsvFile(string entry)
        {
            //Check, if current CsvFile is "old"
            CreateCsvFile();

            lock (_writeLock)
            {
                // The writer is taken while the lock is held, so the line goes to the file that
                // was current when it was queued even if a later rotation swaps the field before
                // the task runs. That rotation's close is queued after this write, so the writer
                // is still open when the line is written.
                var currentWriter = _currentCsvWriter;

                // ContinueWith with default options runs after the previous task whatever its
                // outcome, so one failed write does not stop the lines queued after it.
                this._csvQueue = _csvQueue.ContinueWith(t =>
                {
                    currentWriter.WriteLine(entry);
                });
            }
        }

        private void ZipLogFile(string logFile)
        {
            // Rotation passes a null path when there was no previous file; File.Exists returns
            // false for null, so nothing is zipped.
            if (!File.Exists(logFile))
            {
                return;
            }

            // All files of one application name in one folder go into a single archive named after
            // that application, which is opened or created on each call.
            using (var zipFile = new FileStream(Path.Combine(_logFolder, _applicationName + ".zip"), FileMode.OpenOrCreate))
            {
                using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Update))
                {
                    // The entry keeps only the file name, and the CSV file is deleted once it has
                    // been added to the archive.
                    zip.CreateEntryFromFile(logFile, Path.GetFileName(logFile));
                    File.Delete(logFile);
                }
            }
        }

        /// <summary>
        /// Adds stream content as a new archive entry under the given name without touching any
        /// file; a null stream adds nothing.
        /// </summary>
        private void ZipLogFile(Stream logStream, string fileName)
        {
            if (logStream == null)
            {
                return;
            }

            using (var zipFile = new FileStream(Path.Combine(_logFolder, _applicationName + ".zip"), FileMode.OpenOrCreate))
            {
                using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Update))
                {
                    var entry = zip.CreateEntry(fileName);
                    // The stream is copied from its current position to its end into the entry.
                    logStream.CopyTo(entry.Open());
                }
            }
        }

        /// <summary>
        /// Core of all public overloads: filters, formats one row and queues it. The first nine
        /// columns are fixed, and each item in data becomes one more column after them.
        /// </summary>
        private void Trace(string message, int traceLevel, TracingCategory tracingCategories, string memberName, string correlationId, object[] data)
        {
            // Example: with the default configuration (level 5, all bits set) a level 6 entry is
            // dropped and any level 1 to 5 entry passes. If the configured mask lacks even one
            // flag of the entry's category, the entry is dropped.
            if (traceLevel > _traceLevel || !_tracingCategories.HasFlag(tracingCategories))
            {
                return;
            }

            // Task.CurrentId is null outside a running task, and a null int? turns into an empty
            // string here, so the Task Id column then holds an empty quoted value.
            var threadId = Task.CurrentId;
            var managedThreadId = Thread.CurrentThread.ManagedThreadId;

            // The timestamp uses the round-trip format o. Each data item goes through the instance
            // CrmSerializer, so it gets the detail that the configured level allows.
            var entry = CsvFormat(';', '"', new[] { DateTime.Now.ToString("o"), traceLevel.ToString(), ((int)tracingCategories).ToString(), tracingCategories.ToString(), threadId.ToString(), managedThreadId.ToString(), correlationId, memberName, message }.Concat((data ?? new object[] { }).Select(item => CrmSerializer(item))).ToArray());
            WriteToCsvFile(entry);
        }

        public void Trace(string message, int traceLevel, TracingCategory tracingCategories, string correlationId, object data = null, [CallerMemberName] string memberName = null)
        {
            // A null data gives an empty array, so no extra column is added; any other value
            // becomes exactly one extra column.
            Trace(message, traceLevel, tracingCategories, memberName, correlationId, data != null ? new[] { data } : new object[] { });
        }

        public void Trace(string message, int traceLevel, TracingCategory tracingCategories)
        {
            // Uses the application name as the correlation id and adds no data column.
            Trace(message, traceLevel, tracingCategories, _applicationName);
        }

        public void Trace(object data, [CallerMemberName] string memberName = null)
        {
            // A string argument is written as the message with no data column; any other object
            // leaves the message empty and is serialized into the data column, always at level 5
            // with the Values category.
            Trace(data as string, 5, TracingCategory.Values, _applicationName, data is string ? null : data, memberName);
        }

        /// <summary>
        /// Each non-null value is wrapped in the delimiter with inner delimiters doubled; a null
        /// value leaves its field empty. Example with ';' and '"': values a, null and b"c give
        /// "a";;"b""c".
        /// </summary>
        private static string CsvFormat(char seperator, char delimiter, params string[] values)
        {
            var result = new StringBuilder();

            for (var i = 0; i < values.Length; i++)
            {
                var entry = values[i];

                // A null field writes nothing, not even quotes, which differs from an empty
                // string, which writes "".
                if (entry != null)
                {
                    result.Append($"{delimiter}{entry.Replace(delimiter.ToString(), $"{delimiter}{delimiter}")}{delimiter}");
                }

                // Separators go only between fields, so n values give n-1 separators and no
                // trailing one.
                if (i < values.Length - 1)
                {
                    result.Append(seperator);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Recursive worker that turns any object into readable text, passing traceLevel down so
        /// nested lists and entities follow the same detail limits.
        /// </summary>
        private static string CrmSerializer(object obj, int traceLevel)
        {
            //Rekursiver Aufruf (originale Funktion nur zum externen Aufruf)
            //keine Serialisierung, wenn Objekt bereits ein String ist
            if (obj is string str)
            {
                // Example: an 800 character string is cut to its first 500 characters followed by
                // <truncated(800)>. The string check comes before the IEnumerable case, so strings
                // are never listed character by character.
                if (str.Length > 500)
                {
                    str = $"{str.Substring(0, 500)}<truncated({str.Length})>";
                }

                return str;
            }

            // Null values show as [null], so nested members that are missing stay visible in the
            // output.
            if (obj == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            // Every non-null, non-string value starts with its runtime type name, e.g. an
            // OptionSetValue of 3 becomes OptionSetValue: 3.
            result.Append(obj.GetType().Name + ": ");

            // Cases are tested top to bottom, so any type that implements IEnumerable is taken by
            // the list case before any later case that might also match it.
            switch (obj)
            {
                //Plugin Execution Context
                case IPluginExecutionContext context:
                    result.AppendLine();

                    result.AppendLine("MessageName: " + context.MessageName);
                    result.AppendLine("PrimaryEntityName: " + context.PrimaryEntityName);
                    result.AppendLine($"{nameof(context.PrimaryEntityId)}: {context.PrimaryEntityId}");
                    result.AppendLine($"{nameof(context.Stage)}: {context.Stage}");
                    result.AppendLine($"{nameof(context.Mode)}: {context.Mode}");
                    result.AppendLine($"{nameof(context.IsolationMode)}: {context.IsolationMode}");
                    result.AppendLine($"{nameof(context.Depth)}: {context.Depth}");
                    result.AppendLine($"{nameof(context.InitiatingUserId)}: {context.InitiatingUserId}");
                    result.AppendLine($"{nameof(context.UserId)}: {context.UserId}");
                    break;

                //Andere Listen
                case IEnumerable objs:
                    //wie viele werden ausgegeben
                    var objOutputCount = (int)Math.Pow(10, traceLevel - 4);
                    //wie viele sind insgesamt in der Liste
                    var objListCount = 0;

                    // Items are built here first, because the total count is only known after the
                    // whole sequence has been read.
                    var objList = new StringBuilder();

                    foreach (var item in objs)
                    {
                        objListCount++;

                        // The limit comes from 10 to the power of traceLevel minus 4: level 5
                        // lists 10 items, level 4 lists 1, and level 3 gives 0.1, which the cast
                        // turns into 0, so only the count is shown. The loop still runs to the end
                        // to count every item.
                        if (objOutputCount <= 0)
                        {
                            continue;
                        }

                        objOutputCount--;
                        objList.AppendLine(CrmSerializer(item, traceLevel) + "; ");
                    }

                    // Example at level 5 for a list of 1, 2 and 3: the result is the type name,
                    // Count: 3, then each item on its own line followed by a semicolon. TrimEnd
                    // removes the space and line break after the last item. An empty list gives
                    // only Count: 0.
                    if (objListCount > 0)
                    {
                        result.AppendLine($"Count: {objListCount}");
                        result.Append(objList.ToString().TrimEnd());
                    }
                    else
                    {
                        result.Append($"Count: {objListCount}");
                    }

                    break;

                case KeyValuePair<string, object> keyValue:
                    // Only these two exact lower-case keys are hidden; List.Contains compares
                    // strings by exact value, so other casings are printed.
                    var omitKeys = new List<string> { "body", "documentbody" };
                    if (omitKeys.Contains(keyValue.Key))
                    {
                        result.Append(keyValue.Key + ": <omitted>");
                    }
                    else
                    {
                        result.Append(keyValue.Key + ": " + CrmSerializer(keyValue.Value, traceLevel));
                    }
                    break;

                case OptionSetValue optionSet:
                    result.Append($"{optionSet.Value}");
                    break;

                case Money money:
                    // The invariant culture keeps a dot as the decimal sign, e.g. 1234.5, whatever
                    // the machine's culture.
                    result.Append($"{money.Value.ToString(CultureInfo.InvariantCulture)}");
                    break;

                case EntityReference reference:
                    result.Append($"LogicalName: {reference.LogicalName} | Id: {reference.Id} | Name: {reference.Name}");
                    break;

                case Entity entity:
                    result.Append($"LogicalName: {entity.LogicalName} | Id: {entity.Id}");

                    // Below level 4 an entity shows only its logical name and id; from level 4 on,
                    // each attribute follows on its own tab-indented line.
                    if (traceLevel >= 4)
                    {
                        result.AppendLine();
                        var omitKeysEntity = new List<string> { "body", "documentbody" };
                        foreach (var field in entity.Attributes)
                        {
                            if (omitKeysEntity.Contains(field.Key))
                            {
                                result.AppendLine("\t" + field.Key + ": <omitted>");
                                continue;
                            }

                            // When the entity carries a formatted value for the attribute, it is
                            // appended after a bar, e.g. a status value followed by its label.
                            var formatted = entity.FormattedValues.ContainsKey(field.Key) ? " | " + entity.FormattedValues[field.Key] : string.Empty;

                            result.AppendLine("\t" + field.Key + ": " + CrmSerializer(field.Value, traceLevel) + formatted);
                        }
                    }

                    break;

                case EntityCollection collection:
                    result.AppendLine("Entities:");
                    // Goes through the Entities list, so the count limit of the list case also
                    // applies to collections.
                    result.Append(CrmSerializer(collection.Entities, traceLevel));
                    break;

                //Querys
                case QueryExpression query:
                    result.AppendLine();
                    result.AppendLine("EntityName: " + query.EntityName);
                    result.AppendLine($"Distinct: {query.Distinct}");
                    result.AppendLine($"NoLock: {query.NoLock}");
                    result.AppendLine($"TopCount: {query.TopCount}");
                    // Replacing each line break with a line break plus a tab indents nested
                    // multi-line output one level under its label; the same pattern is used by the
                    // cases below.
                    result.AppendLine("ColumnSet: " + CrmSerializer(query.ColumnSet, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Criteria: " + CrmSerializer(query.Criteria, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));

                    if (query.LinkEntities?.Any() == true)
                    {
                        result.AppendLine("LinkEntities: " + CrmSerializer(query.LinkEntities, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    if (query.Orders?.Any() == true)
                    {
                        result.AppendLine("Orders: " + CrmSerializer(query.Orders, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    result.Append("PageInfo: " + CrmSerializer(query.PageInfo, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case ColumnSet columnSet:
                    // A column set with AllColumns prints that word; one with no columns prints
                    // only the type name prefix.
                    if (columnSet.AllColumns)
                    {
                        result.Append("AllColumns");
                    }
                    else if (columnSet.Columns.Any())
                    {
                        result.AppendLine();
                        result.Append(CrmSerializer(columnSet.Columns, traceLevel));
                    }

                    break;

                case FilterExpression filterExpression:
                    result.AppendLine();
                    result.Append($"FilterOperator: {filterExpression.FilterOperator}");
                    // Conditions and nested filters are printed only when present, so an empty
                    // filter shows just its operator.
                    if (filterExpression.Conditions?.Any() == true)
                    {
                        result.AppendLine();
                        result.Append("Conditions: " + CrmSerializer(filterExpression.Conditions, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    if (filterExpression.Filters?.Any() == true)
                    {
                        result.AppendLine();
                        result.Append("Filters: " + CrmSerializer(filterExpression.Filters, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    break;

                case ConditionExpression conditionExpression:
                    result.Append($"{conditionExpression.AttributeName} {conditionExpression.Operator}");

                    // A single value is written on the same line after the operator; several
                    // values go through the list case on indented lines, and no values leave just
                    // the attribute name and operator.
                    if (conditionExpression.Values.Count == 1)
                    {
                        result.Append(" ");
                        result.Append(CrmSerializer(conditionExpression.Values.FirstOrDefault(), traceLevel));
                    }
                    else if (conditionExpression.Values.Any())
                    {
                        result.AppendLine();
                        result.Append(CrmSerializer(conditionExpression.Values, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    break;

                case LinkEntity linkEntity:
                    result.AppendLine();
                    result.AppendLine("LinkToEntityName: " + linkEntity.LinkToEntityName);
                    result.AppendLine("LinkToAttributeName: " + linkEntity.LinkToAttributeName);
                    result.AppendLine("LinkFromEntityName: " + linkEntity.LinkFromEntityName);
                    result.AppendLine("LinkFromAttributeName: " + linkEntity.LinkFromAttributeName);
                    result.AppendLine("EntityAlias: " + linkEntity.EntityAlias);
                    result.AppendLine($"JoinOperator: {linkEntity.JoinOperator}");
                    result.AppendLine("Columns: " + CrmSerializer(linkEntity.Columns, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    // Columns and criteria are always printed for a link, while nested links and
                    // orders appear only when present.
                    result.Append("LinkCriteria: " + CrmSerializer(linkEntity.LinkCriteria, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));

                    if (linkEntity.LinkEntities?.Any() == true)
                    {
                        result.AppendLine();
                        result.Append("LinkEntities: " + CrmSerializer(linkEntity.LinkEntities, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    if (linkEntity.Orders?.Any() == true)
                    {
                        result.AppendLine();
                        result.Append("Orders: " + CrmSerializer(linkEntity.Orders, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    break;

                case OrderExpression orderExpression:
                    result.Append($"{orderExpression.AttributeName} - {orderExpression.OrderType}");
                    break;

                case PagingInfo pagingInfo:
                    result.AppendLine();
                    result.AppendLine($"Count: {pagingInfo.Count}");
                    result.AppendLine($"PageNumber: {pagingInfo.PageNumber}");
                    result.AppendLine("PagingCookie: " + pagingInfo.PagingCookie);
                    result.Append($"ReturnTotalRecordCount: {pagingInfo.ReturnTotalRecordCount}");
                    break;

                case QueryByAttribute queryByAttribute:
                    result.AppendLine();

                    result.AppendLine("EntityName: " + queryByAttribute.EntityName);
                    result.AppendLine($"TopCount: {queryByAttribute.TopCount}");
                    result.AppendLine("ColumnSet: " + CrmSerializer(queryByAttribute.ColumnSet, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Attributes: " + CrmSerializer(queryByAttribute.Attributes, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Values: " + CrmSerializer(queryByAttribute.Values, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    if (queryByAttribute.Orders?.Any() == true)
                    {
                        result.AppendLine("Orders: " + CrmSerializer(queryByAttribute.Orders, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    result.Append("PageInfo: " + CrmSerializer(queryByAttribute.PageInfo, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                // Metadata objects are reduced to their logical names, which keeps traces of
                // metadata lists short.
                case EntityMetadata entityMdt:
                    result.Append(entityMdt.LogicalName);
                    break;

                case ManyToManyRelationshipMetadata relMdt:
                    result.Append(relMdt.Entity1LogicalName + " - " + relMdt.IntersectEntityName + " - " + relMdt.Entity2LogicalName);
                    break;

                case AttributeMetadata attMdt:
                    result.Append(attMdt.LogicalName);
                    break;

                //Helpers
                case ChangeInformation ciHelper:
                    result.AppendLine();
                    // The item reference comes first, and extended attributes are added only from
                    // level 4 on, in line with the entity case.
                    result.AppendLine(CrmSerializer(ciHelper.ItemReference, traceLevel));
                    result.AppendLine($"ModifiedOn: {ciHelper.ModifiedOn}");
                    result.AppendLine($"Status: {ciHelper.Status?.Value}");
                    if (traceLevel >= 4)
                    {
                        result.AppendLine(CrmSerializer(ciHelper.ExtendedAttributes, traceLevel));
                    }

                    break;

                case CloseData closeHelper:
                    result.AppendLine();
                    result.AppendLine("CloseReference: " + CrmSerializer(closeHelper.CloseReference, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine($"{nameof(closeHelper.ModifiedOn)}: {closeHelper.ModifiedOn}");
                    result.AppendLine("State: " + CrmSerializer(closeHelper.State, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Status: " + CrmSerializer(closeHelper.Status, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.Append("Resolutions: " + CrmSerializer(closeHelper.Resolutions, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case ResolutionData resHelper:
                    result.AppendLine();
                    result.AppendLine("ResolutionReference: " + CrmSerializer(resHelper.ResolutionReference, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine($"{nameof(resHelper.CreatedOn)}: {resHelper.CreatedOn}");
                    result.AppendLine($"{nameof(resHelper.ModifiedOn)}: {resHelper.ModifiedOn}");
                    result.AppendLine("State: " + CrmSerializer(resHelper.State, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.Append("Status: " + CrmSerializer(resHelper.Status, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case RelationshipInformation relHelper:
                    result.AppendLine("Reference1: " + CrmSerializer(relHelper.Reference1, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Reference2: " + CrmSerializer(relHelper.Reference2, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("ExtendedAttributes: " + CrmSerializer(relHelper.ExtendedAttributes, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case EntityInformation eiHelper:
                    result.Append(eiHelper.EntityName);

                    if (traceLevel > 3)
                    {
                        result.AppendLine();
                        result.AppendLine($"{nameof(eiHelper.IsBpf)}: {eiHelper.IsBpf}");
                        result.AppendLine($"{nameof(eiHelper.IsExcluded)}: {eiHelper.IsExcluded}");
                        result.AppendLine($"{nameof(eiHelper.CreateOrder)}: {eiHelper.CreateOrder}");
                        result.AppendLine($"{nameof(eiHelper.UpdateOrder)}: {eiHelper.UpdateOrder}");
                        result.Append($"{nameof(eiHelper.ObjectTypeCode)}: {eiHelper.ObjectTypeCode}");
                    }

                    break;

                case RetryExecutionHandler retry:
                    result.Append(retry.Method.Name);
                    break;

                case RetryExecutionEventArgs retryArg:
                    result.AppendLine();
                    result.AppendLine($"{nameof(retryArg.Source)}: {retryArg.Source}");
                    result.AppendLine($"{nameof(retryArg.RetryCount)}: {retryArg.RetryCount}");
                    // The whole exception text, stack trace included, is indented under its label.
                    result.Append("Exception:" + Environment.NewLine + "\t" + retryArg.Exception.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case ResponseTupel response:
                    result.AppendLine();
                    result.AppendLine("RequestName: " + response.RequestName);
                    result.AppendLine("ItemReference: " + CrmSerializer(response.ItemReference, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("RelatedItemReference: " + CrmSerializer(response.RelatedItemReference, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.Append("Fault: " + response.Fault.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case ServiceLogin service:
                    result.AppendLine();
                    result.Append($"{nameof(service.IsEmpty)}: {service.IsEmpty}");
                    if (!service.IsEmpty)
                    {
                        result.AppendLine();
                        result.AppendLine($"{nameof(service.Version)}: {service.Version}");
                        result.AppendLine($"{nameof(service.Address)}: {service.Address}");
                        // Address, version and credentials are printed only for a login that is
                        // not empty, and the credentials go through the case below.
                        result.Append("Credentials: " + CrmSerializer(service.Credentials, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    }

                    break;

                case System.ServiceModel.Description.ClientCredentials credentials:
                    result.AppendLine();
                    // Only the user name of the credentials is written.
                    result.Append("UserName: " + credentials.UserName.UserName);
                    break;

                case ProgressTracker tracker:
                    result.AppendLine();
                    result.AppendLine("Name: " + tracker.Name);
                    result.Append($"{nameof(tracker.Status)}: {tracker.Status}");
                    break;

                case ProcessBase process:
                    result.Append(process.Name);
                    break;

                case ExecuteTransactionRequest execTrans:
                    result.AppendLine("Requests: " + CrmSerializer(execTrans.Requests, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case ExecuteMultipleRequest execMulti:
                    result.AppendLine("Requests: " + CrmSerializer(execMulti.Requests, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case SetStateRequest stateRequest:
                    result.AppendLine("EntityMoniker: " + CrmSerializer(stateRequest.EntityMoniker, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("State: " + CrmSerializer(stateRequest.State, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    result.AppendLine("Status: " + CrmSerializer(stateRequest.Status, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case UpdateRequest updateRequest:
                    result.AppendLine("Target: " + CrmSerializer(updateRequest.Target, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case CreateRequest updateRequest:
                    result.AppendLine("Target: " + CrmSerializer(updateRequest.Target, traceLevel).Replace(Environment.NewLine, Environment.NewLine + "\t"));
                    break;

                case EntityCheck entityCheck:
                    result.AppendLine();
                    result.AppendLine("LogicalName: " + entityCheck.LogicalName);
                    result.AppendLine("DisplayName: " + entityCheck.DisplayName);
                    result.AppendLine("PrimaryNameAttribute: " + entityCheck.PrimaryNameAttribute);
                    result.AppendLine("AttributeChecks: " + CrmSerializer(entityCheck.AttributeChecks, traceLevel));
                    break;

                case AttributeCheck attributeCheck:
                    result.AppendLine();
                    result.AppendLine("LogicalName: " + attributeCheck.LogicalName);
                    result.AppendLine("DisplayName: " + attributeCheck.DisplayName);
                    result.AppendLine($"{nameof(attributeCheck.MaxLength)}: {attributeCheck.MaxLength}");
                    break;

                // ReSharper disable once RedundantNameQualifier
                //this is a generic name from version 1, let it stay like this
                case System.ValueTuple<int, CtoProcess> tuple:
                    // Prints the number, a dash and the process name on one line.
                    result.AppendLine($"{tuple.Item1} - {tuple.Item2.Name}");
                    break;

                default:
                    // Any other type falls back to its ToString text after the type name prefix.
                    result.Append(obj);
                    break;
            }

            return result.ToString();
        }

        /// <summary>
        /// Funktion, die von außen aufgerufen wird.<br />
        /// Hierüber soll jedes Objekt in einen String schön(er) serialisert werden können
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string CrmSerializer(object obj)
        {
            // Uses the level of this instance, so the same object gives more or less detail
            // depending on the configured tracing level.
            return CrmSerializer(obj, _traceLevel);
        }

        private void RotateLogFile(StreamWriter newWriter, string newLog)
        {
            // Callers hold _writeLock, so the swap of the fields and the queuing of the close
            // cannot interleave with a write or another rotation. Passing null for both, as
            // CloseLog does, leaves no current file, so the next entry opens a new one.
            var oldWriter = _currentCsvWriter;
            var oldLogFile = _currentLogFile;

            _currentCsvWriter = newWriter;
            _currentLogFile = newLog;

            // The close is queued behind every write already queued for the old writer, so no
            // pending line is lost, and zipping waits until the file handle is released.
            _csvQueue = _csvQueue.ContinueWith(_ =>
            {
                oldWriter?.Close();
                oldWriter?.Dispose();
                ZipLogFile(oldLogFile);
            });
        }

        private void CheckFreeDiskSpace()
        {
            // in order to make the plugin more efficient, we may skip this check internally
            if (!_checkFreeDiskSpace)
            {
                return;
            }

            // Drive names take the form of a root such as C:\, so the log folder is reduced to its
            // root and both sides are upper-cased before comparing.
            var logfilePathRoot = Path.GetPathRoot(LogFolder.Path).ToUpperInvariant();

            // depending on the configuration, Path.GetPathRoot might return an empty string; for this case, we search the current path instead as fallback to avoid proceeding with empty checks
            if (string.IsNullOrWhiteSpace(logfilePathRoot))
            {
                logfilePathRoot = Path.GetPathRoot(Directory.GetCurrentDirectory()).ToUpperInvariant();
            }

            // check all drives for fitting to the root path of the logfile
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only the drive that holds the log folder is checked; if no drive name matches
                // the root, no check happens and no exception is thrown.
                if (drive.Name.ToUpperInvariant() != logfilePathRoot)
                {
                    continue;
                }

                // Throws when less than 2147483648 bytes are free on that drive, and the exception
                // carries the folder, the free bytes and the limit.
                if (drive.AvailableFreeSpace < MinimumFreeDiskSpaceBytes)
                {
                    throw new LowDiskSpaceException(LogFolder.Path, drive.AvailableFreeSpace, MinimumFreeDiskSpaceBytes);
                }
            }
        }

        public async Task CloseLog()
        {
            Task queueTask;

            // Rotating to null queues the close and zip of the current file; taking the tail of
            // the queue under the same lock makes sure that tail includes this close.
            lock (_writeLock)
            {
                RotateLogFile(null, null);
                queueTask = _csvQueue;
            }

            // Waits until every queued write, the close and the zip have run, so the CSV file is
            // in the archive before the error export is added.
            await queueTask;

            // The error export is fetched only when an entity name was set; otherwise only the
            // trace log is closed.
            if (!string.IsNullOrWhiteSpace(EntityName))
            {
                var errorStream = await ErrorLog.GetEntityErrors(EntityName);
                // The entry name holds the entity name and a timestamp with a date part and a time
                // part, so repeated closes add separate entries to the same archive.
                ZipLogFile(errorStream, $"Errors - {EntityName} - {DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv");
            }
        }
    }
}
