/*
 * Re-activates the workflow processes listed in .\Configuration\processes.xml, the file
 * DisableProcessesProcess writes. It sends a SetStateRequest with state 1 for each one through a
 * batch handler. Entries are loaded into _processRecords keyed by Id, and BatcherOnBatchCompleted
 * drops each entry whose response carries no fault. The finally block rewrites the file from what
 * is left: after a full success it lists no processes, and after a partial failure it keeps only
 * those still to be enabled. Nothing happens when Configuration.EnableWorkflows is off.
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
    public sealed class EnableProcessesProcess : CtoProcess
    {
        public const string ProcessesFileName = "processes.xml";

        private readonly ProgressTracker _processTracker;
        private readonly BatchHandler _batcher;
        /// <summary>
        /// Keyed by Id. The category text travels in KeyAttributes under CategoyName so it can be
        /// written back to the file.
        /// </summary>
        private readonly Dictionary<Guid, EntityReference> _processRecords;

        public EnableProcessesProcess(TargetCrmConnection targetConnection, string name = null) : base(CtoStage.Finish, "Enable Processes", name)
        {
            _processTracker = new ProgressTracker("Enable Processes", current: 0);
            _processRecords = new Dictionary<Guid, EntityReference>();
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker = new EntityProgressTracker("Enable Processes", trackers: new[] { _processTracker });
            var batchHandlerFactory = new BatchCompletedHandlerFactory(Tracing, "Enable Processes");
            _batcher = new BatchHandler(Stage, "Enable Processes", targetConnection, HandleRetryExecution);
            _batcher.BatchCompleted += batchHandlerFactory.GetTrackerHandler(_processTracker, "workflow");
            _batcher.BatchCompleted += batchHandlerFactory.GetErrorHandler(EntityProgressTracker);
            // Subscribed last, so the tracker and error handlers process a batch before its
            // successful entries are removed here.
            _batcher.BatchCompleted += BatcherOnBatchCompleted;            
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // When this is off, processes.xml is neither read nor rewritten.
            if (!Configuration.EnableWorkflows)
            {
                EntityProgressTracker.Status = ProcessStatus.Finished;
                Tracing.Trace("End - skip", 1, TracingCategory.Timing, Name);
                return;
            }
            EntityProgressTracker.Status = ProcessStatus.Running;

            var processesPath = Path.Combine(".\\Configuration", ProcessesFileName);
            Tracing.Trace(nameof(processesPath), 1, TracingCategory.Values, Name, processesPath);
            if (File.Exists(processesPath))
            {
                var processesXml = XDocument.Parse(File.ReadAllText(processesPath));
                foreach (var processNode in processesXml.Descendants("Process"))
                {
                    // A node is kept only if its Id parses and hasn't been seen before. A node
                    // with a bad or repeated Id is dropped and won't appear in the rewritten file.
                    if (Guid.TryParse(processNode.Attribute("Id")?.Value, out var recordId) && !_processRecords.ContainsKey(recordId))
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

                        _processRecords.Add(recordId, processReference);
                    }
                }
            }

            try
            {
                // Copied to a list because the completion handler can remove dictionary entries
                // while requests are still being queued.
                var processesToEnable = _processRecords.Values.ToList();

                _processTracker.Total = processesToEnable.Count;
                _processTracker.Status = ProcessStatus.Running;
                foreach (var process in processesToEnable)
                {
                    // Every listed process gets state 1 with status -1. Nothing is filtered here,
                    // unlike in the disabling step.
                    await _batcher.AddAsync(new SetStateRequest
                    {
                        EntityMoniker = process,
                        State = new OptionSetValue(1),
                        Status = new OptionSetValue(-1)
                    }, _processTracker);
                }

                await _batcher.Finish(_processTracker);
                _processTracker.Status = ProcessStatus.Finished;
            }
            catch (Exception)
            {
                if (File.Exists(processesPath))
                {
                    // The old file is kept under a timestamped backup name before the exception is
                    // rethrown.
                    File.Move(processesPath, Path.Combine(".\\Configuration", $"{ProcessesFileName}.backup_{DateTime.Now:yyyyMMddHHmmss}"));
                }
                throw;
            }
            finally
            {
                // This runs even after a failure, so the file is replaced by whatever is still
                // unfinished. Example: with 10 processes listed and 7 succeeding, the new file
                // holds 3.
                var automationXml = new XDocument();
                var rootNode = new XElement("Processes",
                    new XAttribute("source", Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    new XAttribute("target", Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')));
                automationXml.Add(rootNode);
                foreach (var processRecord in _processRecords.Values)
                {
                    string categoryName = null;
                    // The category falls back to n/a when the key is absent or its value isn't a
                    // string.
                    if (processRecord.KeyAttributes?.ContainsKey("CategoyName") ?? false)
                    {
                        categoryName = processRecord.KeyAttributes["CategoyName"] as string;
                    }
                    rootNode.Add(new XElement("Process",
                        new XAttribute("LogicalName", processRecord.LogicalName),
                        new XAttribute("Id", processRecord.Id),
                        new XAttribute("Category", categoryName ?? "n/a"),
                        new XAttribute("Name", processRecord.Name)));
                    categoryName = null;
                }
                using (var fileStream = File.Create(processesPath))
                {
                    automationXml.Save(fileStream);
                }
                // The log-folder copy records which processes remained after this enabling run.
                File.Copy(processesPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(ProcessesFileName)}-post-activation{Path.GetExtension(ProcessesFileName)}"));
            }

            // This line is reached only on success, because the catch rethrows.
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        private void BatcherOnBatchCompleted(BatchHandler sender, BatchCompletedEventArgs args)
        {
            foreach (var response in args.Responses)
            {
                // Failed responses leave their entry in place so that the rewritten file still
                // lists them.
                if (response.Fault == null && _processRecords.ContainsKey(response.ItemReference.Id))
                {
                    _processRecords.Remove(response.ItemReference.Id);
                }
            }
        }
    }
}
