/*
 * Finds the workflow process records on the target connection that should be switched off, sends a
 * SetStateRequest for each one through a batch handler, and keeps a list of them in
 * .\Configuration\processes.xml. Entries already in that file are loaded into _processRecords
 * first. The active processes are then retrieved, filtered and added, so the list grows across
 * reruns instead of being replaced by the latest set. The constructor wires the batch handler's
 * completion events to the disable tracker and the error handler. Whether the batch succeeds or
 * fails, the finally block rewrites the file from _processRecords and copies it to the log folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using static CrmToOnline.InformationEntities.EntityInformationCollection;

namespace CrmToOnline.Processes
{
    public sealed class DisableProcessesProcess : CtoProcess
    {
        /// <summary>
        /// Same file name as in EnableProcessesProcess, which reads this file back to re-enable the
        /// processes listed in it.
        /// </summary>
        public const string ProcessesFileName = "processes.xml";

        private readonly ProgressTracker _getProcessesTracker;
        private readonly ProgressTracker _disableProcessesTracker;
        private readonly TargetCrmConnection _targetConnection;
        private readonly BatchHandler _batcher;
        /// <summary>
        /// Every reference that ends up in processes.xml: the ones read from an earlier file plus
        /// the ones selected in this run.
        /// </summary>
        private readonly List<EntityReference> _processRecords;


        public DisableProcessesProcess(TargetCrmConnection targetConnection, string name = null) : base(CtoStage.Administration, "Disable Processes", name)
        {
            _getProcessesTracker = new ProgressTracker("Retrieve Processes");
            _disableProcessesTracker = new ProgressTracker("Disable Processes", current: 0);
            _processRecords = new List<EntityReference>();
            _targetConnection = targetConnection;
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker = new EntityProgressTracker("Disable Processes", null, _getProcessesTracker, _disableProcessesTracker);
            var batchHandlerFactory = new BatchCompletedHandlerFactory(Tracing, "Disable Processes");
            _batcher = new BatchHandler(Stage, "Disable Processes", _targetConnection, HandleRetryExecution);
            // On each completed batch the handlers run in subscription order: first the tracker
            // handler counts workflow results, then the error handler reports failures to the
            // overall tracker.
            _batcher.BatchCompleted += batchHandlerFactory.GetTrackerHandler(_disableProcessesTracker, "workflow");
            _batcher.BatchCompleted += batchHandlerFactory.GetErrorHandler(EntityProgressTracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker.Status = ProcessStatus.Running;

            // The path is relative to the working directory, so the file's location depends on
            // where the program is started.
            var processesPath = Path.Combine(".\\Configuration", ProcessesFileName);
            Tracing.Trace(nameof(processesPath), 1, TracingCategory.Values, Name, processesPath);
            if (File.Exists(processesPath))
            {
                var processesXml = XDocument.Parse(File.ReadAllText(processesPath));
                foreach (var processNode in processesXml.Descendants("Process"))
                {
                    // Nodes whose Id is missing or can't be parsed are skipped without notice.
                    if (Guid.TryParse(processNode.Attribute("Id")?.Value, out var recordId))
                    {
                        var processReference = new EntityReference
                        {
                            LogicalName = processNode.Attribute("LogicalName")?.Value,
                            Id = recordId,
                            Name = processNode.Attribute("Name")?.Value,
                            KeyAttributes = new KeyAttributeCollection
                            {
                                {"CategoyName", processNode.Attribute("Category")?.Value}
                            }
                        };
                        // The Contains check relies on EntityReference equality, so a node that
                        // repeats an earlier entry is added only once.
                        if (!_processRecords.Contains(processReference))
                        {
                            _processRecords.Add(processReference);
                        }
                    }
                }
                // This snapshot is taken before anything changes, because the finally block later
                // overwrites the file in .\Configuration.
                File.Copy(processesPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(ProcessesFileName)}-pre-deactivation{Path.GetExtension(ProcessesFileName)}"));
            }

            try
            {
                _getProcessesTracker.Status = ProcessStatus.Running;
                var activeProcesses = await _targetConnection.RetrieveRecords(QueryType.ActiveProcesses, null, _getProcessesTracker);
                Tracing.Trace(nameof(activeProcesses), 1, TracingCategory.Values, Name, activeProcesses);
                _getProcessesTracker.Total = activeProcesses.Count;
                var processesToDisable = new List<EntityReference>();
                foreach (var activeProcess in activeProcesses)
                {
                    Tracing.Trace(nameof(activeProcess), 3, TracingCategory.Values, Name, activeProcess);
                    var entityName = activeProcess.GetAttributeValue<string>("primaryentity");
                    Tracing.Trace(nameof(entityName), 3, TracingCategory.Values, Name, entityName);
                    // A process without a category gets -1, so it falls through to the entity
                    // check below.
                    var category = activeProcess.GetAttributeValue<OptionSetValue>("category")?.Value ?? -1;
                    var categoryName = activeProcess.FormattedValues.ContainsKey("category") ? activeProcess.FormattedValues["category"] : "n/a"; 
                    // Categories 4 and 5 are kept whatever their entity is. Any other process is
                    // kept only if its primary entity is in Target and isn't excluded. Example: a
                    // category 1 process on an excluded entity is skipped, but a category 4
                    // process on the same entity is disabled.
                    if (category != 4 && category != 5 && (!Target.Contains(entityName) || Target[entityName].IsExcluded))
                    {
                        Tracing.Trace("unrelated or excluded entity -> skip", 1, TracingCategory.Timing, Name);
                        continue;
                    }

                    var processName = activeProcess.Contains("name") ? (string)activeProcess["name"] : "n/a";
                    Tracing.Trace(nameof(processName), 3, TracingCategory.Values, Name, processName);

                    // Ids listed in Configuration.ActiveWorkflows are neither disabled nor added
                    // to the saved list.
                    if (Configuration.ActiveWorkflows.Contains(activeProcess.Id))
                    {
                        Tracing.Trace("Step is listen in ActiveProcesses -> skip", 1, TracingCategory.Timing, Name);
                        continue;
                    }
                    var processReference = new EntityReference
                    {
                        Id = activeProcess.Id,
                        LogicalName = activeProcess.LogicalName,
                        Name = processName,
                        KeyAttributes = new KeyAttributeCollection
                        {
                            {"CategoyName", categoryName}
                        }
                    };
                    // A process already loaded from the file isn't added again, but it is still
                    // queued for disabling below.
                    if (!_processRecords.Contains(processReference))
                    {
                        _processRecords.Add(processReference);
                    }

                    processesToDisable.Add(processReference);
                }
                _getProcessesTracker.Status = ProcessStatus.Finished;
                // Total counts only the processes that passed the filters, not everything
                // retrieved.
                _disableProcessesTracker.Total = processesToDisable.Count;
                _disableProcessesTracker.Status = ProcessStatus.Running;

                foreach (var process in processesToDisable)
                {
                    // Each request asks for state 0 with status -1. Finish is awaited after the
                    // last AddAsync, before the trackers are marked Finished.
                    await _batcher.AddAsync(new SetStateRequest
                    {
                        EntityMoniker = process,
                        State = new OptionSetValue(0),
                        Status = new OptionSetValue(-1)
                    }, _disableProcessesTracker);
                }

                await _batcher.Finish(_disableProcessesTracker);
                _disableProcessesTracker.Status = ProcessStatus.Finished;
                EntityProgressTracker.Status = ProcessStatus.Finished;
                Tracing.Trace("End", 1, TracingCategory.Timing, Name);
            }
            catch (Exception)
            {
                if (File.Exists(processesPath))
                {
                    // The previous file is moved aside with a timestamp suffix down to seconds
                    // before the exception is rethrown. The finally block then still writes a
                    // fresh file at the original path.
                    File.Move(processesPath, Path.Combine(".\\Configuration", $"{ProcessesFileName}.backup_{DateTime.Now:yyyyMMddHHmmss}"));
                }
                throw;
            }
            finally
            {
                // This runs on success and failure alike, so processes.xml always reflects
                // _processRecords, including entries collected before an exception.
                var processXml = new XDocument();
                var rootNode = new XElement("Processes",
                    new XAttribute("source", Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    new XAttribute("target", Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')));
                processXml.Add(rootNode);
                foreach (var processRecordsKey in _processRecords)
                {
                    string categoryName = null;
                    // The category falls back to n/a when the key is absent or its value isn't a
                    // string.
                    if (processRecordsKey.KeyAttributes?.ContainsKey("CategoyName") ?? false)
                    {
                        categoryName = processRecordsKey.KeyAttributes["CategoyName"] as string;
                    }
                    rootNode.Add(new XElement("Process",
                        new XAttribute("LogicalName", processRecordsKey.LogicalName),
                        new XAttribute("Id", processRecordsKey.Id),
                        new XAttribute("Category", categoryName ?? "n/a"),
                        new XAttribute("Name", processRecordsKey.Name)));
                    categoryName = null;
                }
                // File.Create truncates any existing file at this path.
                using (var fileStream = File.Create(processesPath))
                {
                    processXml.Save(fileStream);
                }

                // This post-run snapshot sits next to the pre-deactivation copy in the log folder,
                // so the two can be compared.
                File.Copy(processesPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(ProcessesFileName)}-post-deactivation{Path.GetExtension(ProcessesFileName)}"));
            }
        }
    }
}
