/*
 * Re-activates the plug-in step records listed in .\Configuration\pluginsteps.xml by sending an
 * UpdateRequest that sets statecode 0 for each one, through a batch handler wired up in the
 * constructor. Records are loaded into _automationRecords keyed by Id. BatcherOnBatchCompleted
 * removes each record whose response has no fault, so afterwards the dictionary holds only the
 * steps that failed or were never sent. The finally block writes that remainder back to the same
 * file, which lets a later run retry just those steps. When Configuration.EnablePlugInSteps is
 * off, nothing is read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;

namespace CrmToOnline.Processes
{
    public sealed class EnablePlugInStepsProcess : CtoProcess
    {
        public const string PlugInStepsFileName = "pluginsteps.xml";

        private readonly ProgressTracker _plugInStepsTracker;
        private readonly BatchHandler _batcher;
        /// <summary>
        /// Keyed by record Id, so repeated nodes in the file collapse into one entry. The
        /// dictionary shrinks as successful responses arrive.
        /// </summary>
        private readonly Dictionary<Guid, EntityReference> _automationRecords;

        public EnablePlugInStepsProcess(TargetCrmConnection targetConnection, string name = null) : base(CtoStage.Finish, "Enable Plug-In Steps", name)
        {
            _plugInStepsTracker = new ProgressTracker("Enable Plug-In Steps", current: 0);
            _automationRecords = new Dictionary<Guid, EntityReference>();
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker = new EntityProgressTracker("Enable Plug-In Steps", trackers: new[] { _plugInStepsTracker });
            var batchHandlerFactory = new BatchCompletedHandlerFactory(Tracing, "Disable Plug-In Steps");
            _batcher = new BatchHandler(Stage, "Enable Plug-In Steps", targetConnection, HandleRetryExecution);
            _batcher.BatchCompleted += batchHandlerFactory.GetTrackerHandler(_plugInStepsTracker, "sdkmessageprocessingstep");
            _batcher.BatchCompleted += batchHandlerFactory.GetErrorHandler(EntityProgressTracker);
            // Subscribed last, so a record is removed only after the tracker and error handlers
            // have seen its batch.
            _batcher.BatchCompleted += BatcherOnBatchCompleted;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // Returning early leaves pluginsteps.xml untouched.
            if (!Configuration.EnablePlugInSteps)
            {
                EntityProgressTracker.Status = ProcessStatus.Finished;
                Tracing.Trace("End - skip", 1, TracingCategory.Timing, Name);
                return;
            }
            EntityProgressTracker.Status = ProcessStatus.Running;

            var automationPath = Path.Combine(".\\Configuration", PlugInStepsFileName);
            Tracing.Trace(nameof(automationPath), 1, TracingCategory.Values, Name, automationPath);
            if (File.Exists(automationPath))
            {
                var automationXml = XDocument.Parse(File.ReadAllText(automationPath));
                foreach (var automationNode in automationXml.Descendants("AutomationRecord"))
                {
                    // Ids that are missing or can't be parsed are ignored, and the first node for
                    // a given Id wins.
                    if (Guid.TryParse(automationNode.Attribute("Id")?.Value, out var recordId))
                    {
                        if (!_automationRecords.ContainsKey(recordId))
                        {
                            _automationRecords.Add(recordId, new EntityReference
                            {
                                LogicalName = automationNode.Attribute("LogicalName")?.Value,
                                Id = recordId,
                                Name = automationNode.Attribute("Name")?.Value
                            });
                        }
                    }
                }
            }

            try
            {
                // The values are copied to a list because the completion handler can remove
                // dictionary entries while this loop is still queuing requests.
                var stepsToEnable = _automationRecords.Values.ToList();

                _plugInStepsTracker.Total = stepsToEnable.Count;
                _plugInStepsTracker.Status = ProcessStatus.Running;
                foreach (var automationRecord in stepsToEnable)
                {
                    // Only statecode is set on the target entity, so no other column of the step
                    // is changed.
                    await _batcher.AddAsync(new UpdateRequest
                    {
                        Target = new Entity(automationRecord.LogicalName, automationRecord.Id)
                        {
                            ["statecode"] = new OptionSetValue(0)
                        }
                    }, _plugInStepsTracker);
                }

                await _batcher.Finish(_plugInStepsTracker);
                _plugInStepsTracker.Status = ProcessStatus.Finished;
            }
            catch (Exception)
            {
                if (File.Exists(automationPath))
                {
                    // The old file is kept under a timestamped backup name before the exception is
                    // rethrown.
                    File.Move(automationPath, Path.Combine(".\\Configuration", $"{PlugInStepsFileName}.backup_{DateTime.Now:yyyyMMddHHmmss}"));
                }
                throw;
            }
            finally
            {
                // The file is written even after a failure. If every step succeeded, it ends up
                // with only the root element and its source and target attributes.
                var automationXml = new XDocument();
                var rootNode = new XElement("AutomationRecords",
                    new XAttribute("source", Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                    new XAttribute("target", Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')));
                automationXml.Add(rootNode);
                foreach (var automationRecord in _automationRecords.Values)
                {
                    rootNode.Add(new XElement("AutomationRecord",
                        new XAttribute("LogicalName", automationRecord.LogicalName),
                        new XAttribute("Id", automationRecord.Id),
                        new XAttribute("Name", automationRecord.Name)));
                }
                using (var fileStream = File.Create(automationPath))
                {
                    automationXml.Save(fileStream);
                }
                // The copy in the log folder keeps the post-activation remainder for inspection.
                File.Copy(automationPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(PlugInStepsFileName)}-post-activation{Path.GetExtension(PlugInStepsFileName)}"));
            }

            // This line is reached only when no exception escaped, because the catch rethrows.
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        private void BatcherOnBatchCompleted(BatchHandler sender, BatchCompletedEventArgs args)
        {
            foreach (var response in args.Responses)
            {
                // Responses with a fault, or with an Id that isn't in the dictionary, are left
                // alone, so failed steps stay in the rewritten file.
                if (response.Fault == null && _automationRecords.ContainsKey(response.ItemReference.Id))
                {
                    _automationRecords.Remove(response.ItemReference.Id);
                }
            }
        }
    }
}
