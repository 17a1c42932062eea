/*
 * Deactivates active plug-in steps in the target and keeps a record of them in pluginsteps.xml in
 * the config folder. Process first loads the references already listed in that file, so the saved
 * list accumulates across runs. It then retrieves the active steps and skips those of unrelated or
 * excluded entities, the tool's own steps and those configured to stay active. For the rest it
 * sends a statecode update through a batcher of 50 requests. Whether the run succeeds or fails,
 * the finally block rewrites the file from the accumulated list and copies it to the log folder;
 * on failure the previous file is first renamed to a timestamped backup.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk.Messages;
using Sdk = Microsoft.Xrm.Sdk;

namespace CrmToOnline.Processes
{
    public sealed class DisablePlugInStepsProcess : CtoProcess
    {
        #region Fields

        private readonly ProgressTracker _getPlugInStepsTracker;
        private readonly ProgressTracker _disablePlugInStepsTracker;

        readonly TargetCrmConnection _targetConnection;
        private readonly BatchHandler _batcher;

        /// <summary>
        /// Union of steps read from the saved file and steps picked in this run; the finally block
        /// writes it back, so a step deactivated in an earlier run stays listed.
        /// </summary>
        private readonly List<EntityReference> _plugInStepRecords;

        /// <summary>
        /// File name under the config folder; its base name and extension also build the pre- and
        /// post-deactivation copies in the log folder.
        /// </summary>
        public const string PlugInStepsFileName = @"pluginsteps.xml";

        #endregion



        #region Constructor, Destructor

        /// <summary>
        /// Runs in the Administration stage; name is optional and passed to the base as is.
        /// </summary>
        public DisablePlugInStepsProcess(TargetCrmConnection targetConnection, string name = null) : base(CtoStage.Administration, "Disable Plug-In Steps", name)
        {
            _getPlugInStepsTracker = new ProgressTracker("Retrieve Plug-In Steps");
            _disablePlugInStepsTracker = new ProgressTracker("Disable Plug-In Steps", null, null, 0);

            _plugInStepRecords = new List<EntityReference>();

            _targetConnection = targetConnection;

            Tracing.Trace(TraceStart, 1, TracingCategory.Timing, Name);

            EntityProgressTracker = new EntityProgressTracker("Disable PlugIn Steps", null, _getPlugInStepsTracker, _disablePlugInStepsTracker);

            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, "Disable Automation");

            // Update requests go out in batches of 50, and the tracker handler is bound to the
            // sdkmessageprocessingstep logical name.
            _batcher = new BatchHandler(Stage,"Disable Automation", _targetConnection, HandleRetryExecution, batchSize: 50);
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_disablePlugInStepsTracker, "sdkmessageprocessingstep");
            _batcher.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);

            Tracing.Trace(TraceEnd, 1, TracingCategory.Timing, Name);
        }

        #endregion

        #region Methods

        #region public methods

        public override async Task Process()
        {
            Tracing.Trace(TraceStart, 1, TracingCategory.Timing, Name);

            EntityProgressTracker.Status = ProcessStatus.Running;

            // Load Saved Information
            var automationPath = Path.Combine(Config.ConfigFolderPath, PlugInStepsFileName);
            Tracing.Trace(nameof(automationPath), 1, TracingCategory.Values, Name, automationPath);

            // With no saved file the list starts empty and no pre-deactivation copy is made.
            if (File.Exists(automationPath))
            {
                var automationXml = XDocument.Parse(File.ReadAllText(automationPath));

                foreach (var automationNode in automationXml.Descendants("AutomationRecord"))
                {
                    // Nodes whose Id is missing or not a Guid are skipped; missing LogicalName or
                    // Name attributes become null.
                    if (Guid.TryParse(automationNode.Attribute("Id")?.Value, out Guid recordId))
                    {
                        var plugInReference = new EntityReference
                        {
                            LogicalName = automationNode.Attribute("LogicalName")?.Value,
                            Id = recordId,
                            Name = automationNode.Attribute("Name")?.Value
                        };

                        // List.Contains relies on EntityReference equality to detect a reference
                        // that is already listed.
                        if (!_plugInStepRecords.Contains(plugInReference))
                        {
                            _plugInStepRecords.Add(plugInReference);
                        }
                    }
                }

                // Keeps the file as it was before this run in the log folder, next to the
                // post-deactivation copy written in finally.
                File.Copy(automationPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(PlugInStepsFileName)}-pre-deactivation{Path.GetExtension(PlugInStepsFileName)}"));
            }

            try
            {
                // Get Active Plugin steps
                _getPlugInStepsTracker.Status = ProcessStatus.Running;
                var activeSteps = await _targetConnection.RetrieveRecords(QueryType.ActivePlugInSteps, tracker: _getPlugInStepsTracker);
                Tracing.Trace(nameof(activeSteps), 1, TracingCategory.Values, Name, activeSteps);
                // The total is set only after retrieval, from the number of active steps returned.
                _getPlugInStepsTracker.Total = activeSteps.Count;

                var stepsToDisable = new List<EntityReference>();

                // Get releated Plug-In Steps
                foreach (var activeStep in activeSteps)
                {
                    Tracing.Trace(nameof(activeStep), 3, TracingCategory.Values, Name, activeStep);

                    // The step's primary entity comes from an aliased column of the linked entity.
                    // A blank name does not skip the step, so steps not bound to an entity stay
                    // candidates.
                    var entityName = (string)activeStep.GetAttributeValue<Sdk.AliasedValue>(@"Entity.primaryobjecttypecode")?.Value;
                    Tracing.Trace(nameof(entityName), 3, TracingCategory.Values, Name, entityName);
                    // A named entity is skipped when the target entity information lacks it or
                    // marks it excluded.
                    if (!string.IsNullOrWhiteSpace(entityName) && (!EntityInformationCollection.Target.Contains(entityName) || EntityInformationCollection.Target[entityName].IsExcluded))
                    {
                        // Skip entities which are not synced or are not relevant
                        Tracing.Trace("unrelated or excluded entity -> skip", 1, TracingCategory.Timing, Name);
                        continue;
                    }

                    var stepName = activeStep.Contains("name") ? (string)activeStep["name"] : "n/a";
                    Tracing.Trace(nameof(stepName), 3, TracingCategory.Values, Name, stepName);

                    // Steps whose name begins with either of the tool's own prefixes are left
                    // running.
                    if (stepName.StartsWith("Torvarix.Crm.CrmToOnline") ||
                        stepName.StartsWith("Torvarix.CrmToOnline."))
                    {
                        Tracing.Trace("CTO Plug-In -> skip", 1, TracingCategory.Timing, Name);
                        continue;
                    }

                    // Step ids listed in the configuration's ActivePlugInSteps are left running
                    // too.
                    if (Configuration.ActivePlugInSteps.Contains(activeStep.Id))
                    {
                        Tracing.Trace("Step is listen in ActivePlugInSteps -> skip", 1, TracingCategory.Timing, Name);
                        continue;
                    }

                    var stepReference = new EntityReference
                    {
                        Id = activeStep.Id,
                        LogicalName = activeStep.LogicalName,
                        Name = stepName
                    };

                    // Steps join the saved list before any update is sent, so a step whose update
                    // later fails is still written to the file.
                    if (!_plugInStepRecords.Contains(stepReference))
                    {
                        _plugInStepRecords.Add(stepReference);
                    }

                    // stepsToDisable holds only this run's steps; references loaded from the file
                    // are not sent again.
                    stepsToDisable.Add(stepReference);
                }

                _getPlugInStepsTracker.Status = ProcessStatus.Finished;
                _disablePlugInStepsTracker.Total = stepsToDisable.Count;
                _disablePlugInStepsTracker.Status = ProcessStatus.Running;

                foreach (var step in stepsToDisable)
                {
                    // statecode 1 is sent to deactivate the step record, with progress reported to
                    // the disable tracker.
                    await _batcher.AddAsync(new UpdateRequest
                                            {
                                                Target = new Entity(step.LogicalName, step.Id)
                                                         {
                                                             ["statecode"] = new OptionSetValue(1) // Deactivate
                                                         }
                                            },
                                            _disablePlugInStepsTracker);
                }

                // Flushes the last partial batch of updates.
                await _batcher.Finish(_disablePlugInStepsTracker);

                _disablePlugInStepsTracker.Status = ProcessStatus.Finished;

                EntityProgressTracker.Status = ProcessStatus.Finished;

                Tracing.Trace(TraceEnd, 1, TracingCategory.Timing, Name);
            }
            catch (Exception)
            {
                // Remove Saved Information if there is a problem..
                if (File.Exists(automationPath))
                {
                    // The catch runs before finally, so the old file is renamed first with a
                    // local-time yyyyMMddHHmmss suffix. Finally then creates a fresh file at the
                    // original path, and the exception propagates after that.
                    File.Move(automationPath, Path.Combine(Config.ConfigFolderPath, $@"{PlugInStepsFileName}.backup_{DateTime.Now:yyyyMMddHHmmss}"));
                }

                throw;
            }
            finally
            {
                // Save Information
                var automationXml = new XDocument();

                // The root records the source and target addresses without a trailing slash.
                var rootNode = new XElement("AutomationRecords",
                                            new XAttribute("source", Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/')),
                                            new XAttribute("target", Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/')));

                automationXml.Add(rootNode);

                foreach (var automationRecord in _plugInStepRecords)
                {
                    rootNode.Add(new XElement("AutomationRecord",
                                              new XAttribute("LogicalName", automationRecord.LogicalName),
                                              new XAttribute("Id", automationRecord.Id),
                                              new XAttribute("Name", automationRecord.Name)));
                }

                // File.Create overwrites any existing file at the path.
                using (var fileStream = File.Create(automationPath))
                {
                    automationXml.Save(fileStream);
                }

                // Copies the written file to the log folder as the post-deactivation snapshot.
                File.Copy(automationPath, Path.Combine(LogFolder.Path, $"{Path.GetFileNameWithoutExtension(PlugInStepsFileName)}-post-deactivation{Path.GetExtension(PlugInStepsFileName)}"));
            }
        }

        #endregion

        #region private methods

        #endregion

        #endregion
    }
}
