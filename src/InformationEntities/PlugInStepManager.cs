/*
 * Registers, checks and removes Dynamics CRM plug-in processing steps through a CrmConnection,
 * driven by a fixed table that maps each CtoPlugInSteps value to a plug-in type name, a pipeline
 * stage and a message. CheckPlugInTypes confirms that every type named in the table exists on the
 * server. CreateStep looks up the type, the message and, when an entity is given, the message
 * filter, then creates a sdkmessageprocessingstep record and remembers it. StepCleanUp deletes one
 * step by id. AllStepCleanUp first adds the server's steps for the table's types to the remembered
 * list, then deletes all of them concurrently; that list is shared by these calls and guarded by
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.InformationEntities
{
    public class PlugInStepManager
    {
        /// <summary>
        /// Passed as the correlation id on every trace entry, so all lines written by this class
        /// can be grouped together.
        /// </summary>
        private const string CorrelationId = "PlugInSteps";
        /// <summary>
        /// Default value written to the configuration attribute of each created step; CreateStep
        /// replaces it whenever a configuration argument is supplied.
        /// </summary>
        public static string ConfigurationString = "5770C8EC-725C-E511-8A02-00155D001B38";
        private readonly CrmConnection _crmCon;

        /// <summary>
        /// Stage values follow the SDK pipeline stages, where 10 is pre-validation and 20 is
        /// pre-operation. CreatePhase10 and CreatePhase20 point at the same plug-in types as
        /// UpdatePhase10 and UpdatePhase20 but register them on the Create message. A
        /// CtoPlugInSteps value that is not a key here makes CreateStep throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<CtoPlugInSteps, PlugInStepDefinition> _plugInStepDefinitions =
            new Dictionary<CtoPlugInSteps, PlugInStepDefinition>
            {
                {
                    CtoPlugInSteps.CreateAppointment20,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Appointment.Plugin.CreateAppointment20",
                        Stage = 20,
                        Message = "Create"
                    }
                },
                {
                    CtoPlugInSteps.CreateRecurringAppointment10,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Appointment.Plugin.CreateRecurringAppointment10",
                        Stage = 10,
                        Message = "Create"
                    }
                },
                {
                    CtoPlugInSteps.UpdatePhase10,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Plugin.UpdatePhase10",
                        Stage = 10,
                        Message = "Update"
                    }
                },
                {
                    CtoPlugInSteps.UpdatePhase20,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Plugin.UpdatePhase20",
                        Stage = 20,
                        Message = "Update"
                    }
                },
                {
                    CtoPlugInSteps.CreatePhase10,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Plugin.UpdatePhase10",
                        Stage = 10,
                        Message = "Create"
                    }
                },
                {
                    CtoPlugInSteps.CreatePhase20,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Plugin.UpdatePhase20",
                        Stage = 20,
                        Message = "Create"
                    }
                },
                {
                    CtoPlugInSteps.CreateClose20,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Close.Plugin.CreateClose20",
                        Stage = 20,
                        Message = "Create"
                    }
                },
                {
                    CtoPlugInSteps.UpdateClose20,
                    new PlugInStepDefinition
                    {
                        TypeName = "Torvarix.CrmToOnline.Close.Plugin.UpdateClose20",
                        Stage = 20,
                        Message = "Update"
                    }
                }
            };

        /// <summary>
        /// Steps known to this instance, filled both by CreateStep and by GetAllStepsInSystem, so
        /// the same id can appear twice; AllStepCleanUp takes distinct ids for that reason.
        /// </summary>
        private readonly List<PlugInStep> _steps = new List<PlugInStep>();

        private readonly CsvTracing _tracing = CsvTracing.Create(CtoStage.Start, "Plug-In Steps", true);

        /// <summary>
        /// Needed because AllStepCleanUp runs StepCleanUp for many ids at once, and each call
        /// removes from _steps; List&lt;T&gt; does not synchronise concurrent writers.
        /// </summary>
        private readonly object _stepLock = new object();

        public PlugInStepManager(CrmConnection crmCon)
        {
            _crmCon = crmCon;
        }

        /// <summary>
        /// Queries plug-in types by every name in the table and compares the returned name
        /// attributes against those names with case-sensitive string equality. Each missing type is
        /// traced as an error and the result becomes false, so an empty server result fails every
        /// entry; true means every name was found.
        /// </summary>
        public async Task<bool> CheckPlugInTypes()
        {
            _tracing.Trace("Start", 1, TracingCategory.Timing, CorrelationId);
            var plugInTypes = await _crmCon.RetrieveRecords(
                await QueryGenerator.Generator.GetQuery(QueryType.PlugInType,
                    _plugInStepDefinitions.Select(item => item.Value.TypeName).ToArray()));
            var existingPlugInTypes = plugInTypes.Select(item => item.GetAttributeValue<string>("name")).ToList();
            var result = true;
            _plugInStepDefinitions.Values.Where(plugInStepDefinition => !existingPlugInTypes.Contains(plugInStepDefinition.TypeName)).ToList().ForEach(plugInStepDefinition =>
            {
                _tracing.Trace("Plug-In Type missing: " + plugInStepDefinition.TypeName, 1, TracingCategory.Error,
                    CorrelationId, plugInStepDefinition);
                result = false;
            });
            _tracing.Trace("result", 1, TracingCategory.Values, CorrelationId, result);
            _tracing.Trace("End", 1, TracingCategory.Timing, CorrelationId);

            return result;
        }

        /// <summary>
        /// Loads the steps registered on the server for the table's plug-in types and appends them
        /// to _steps without removing duplicates. Entity, message and plug-in name come from
        /// aliased columns of linked records, so a row without a linked filter gets a null Entity,
        /// and a missing stage becomes 0.
        /// </summary>
        private async Task GetAllStepsInSystem()
        {
            _tracing.Trace("Start", 1, TracingCategory.Timing, CorrelationId);

            var stepQuery =
                await QueryGenerator.Generator.GetQuery(QueryType.PlugInStep,
                    _plugInStepDefinitions.Select(item => item.Value.TypeName).ToArray());
            _tracing.Trace("stepQuery", 1, TracingCategory.Values, CorrelationId, stepQuery);

            var stepResult = await _crmCon.RetrieveRecords(stepQuery);
            _tracing.Trace("stepResult", 1, TracingCategory.Values, CorrelationId, stepResult);

            var plugInSteps = stepResult.Select(record =>
                new PlugInStep
                {
                    Entity = record.GetAttributeValue<AliasedValue>("filter.primaryobjecttypecode")?.Value?.ToString(),
                    Id = record.Id,
                    MessageName = record.GetAttributeValue<AliasedValue>("message.name")?.Value as string,
                    Stage = record.GetAttributeValue<OptionSetValue>("stage")?.Value ?? 0,
                    PlugInName = record.GetAttributeValue<AliasedValue>("plugin.name")?.Value as string
                }).ToList();
            _tracing.Trace("plugInSteps", 1, TracingCategory.Values, CorrelationId, plugInSteps);
            lock (_stepLock)
            {
                _steps.AddRange(plugInSteps);
            }

            _tracing.Trace("End", 1, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// Resolves the table entry for the requested step and forwards its type, stage and
        /// message. A null entityName registers the step without a message filter.
        /// </summary>
        public Task<PlugInStep> CreateStep(CtoPlugInSteps step, string entityName, string configuration = null)
        {
            var pluginSettings = _plugInStepDefinitions[step];
            return CreateStep(pluginSettings.TypeName, entityName, pluginSettings.Stage,
                pluginSettings.Message, configuration);
        }

        /// <summary>
        /// Always returns the PlugInStep, but its Id is set only after the server create succeeds.
        /// A failed lookup or a swallowed create error leaves Id at Guid.Empty, which StepCleanUp
        /// treats as nothing to delete.
        /// </summary>
        private async Task<PlugInStep> CreateStep(string pluginName, string entityName, int stageValue,
            string messageName, string configuration = null)
        {
            _tracing.Trace("Start", 1, TracingCategory.Timing, CorrelationId);
            _tracing.Trace("pluginName", 1, TracingCategory.Parameters, CorrelationId, pluginName);
            _tracing.Trace("entityName", 1, TracingCategory.Parameters, CorrelationId, entityName);
            _tracing.Trace("stageValue", 1, TracingCategory.Parameters, CorrelationId, stageValue);
            _tracing.Trace("messageName", 1, TracingCategory.Parameters, CorrelationId, messageName);
            _tracing.Trace("configuration", 1, TracingCategory.Parameters, CorrelationId, configuration);
            var step = new PlugInStep
            {
                Entity = entityName,
                Stage = stageValue,
                MessageName = messageName,
                PlugInName = pluginName
            };
            _tracing.Trace("step", 1, TracingCategory.Values, CorrelationId, step);
            // The type lookup is started here but awaited only after the message lookup, so the
            // two server queries overlap.
            var getType = _crmCon.RetrieveRecords(
                await QueryGenerator.Generator.GetQuery(QueryType.PlugInType, new[] {pluginName}));
            var messageResult = await _crmCon.RetrieveRecords(
                await QueryGenerator.Generator.GetQuery(QueryType.SdkMessage, new[] {messageName}));
            _tracing.Trace("messageResult", 1, TracingCategory.Values, CorrelationId, messageResult);
            var messageReference = messageResult.FirstOrDefault()?.ToEntityReference();
            _tracing.Trace("messageReference", 1, TracingCategory.Values, CorrelationId, messageReference);
            var typeResult = await getType;
            _tracing.Trace("typeResult", 1, TracingCategory.Values, CorrelationId, typeResult);
            var typeReference = typeResult.FirstOrDefault()?.ToEntityReference();
            _tracing.Trace("typeReference", 1, TracingCategory.Values, CorrelationId, typeReference);
            EntityReference messageFilter = null;
            // The filter query pairs the entity name with the message id, so it can only run once
            // the message is known; without an entity name no filter is sought.
            if (entityName != null && messageReference != null)
            {
                var filterResult = await _crmCon.RetrieveRecords(
                    await QueryGenerator.Generator.GetQuery(QueryType.SdkMessageFilter,
                        new[] {entityName, messageReference.Id.ToString()}));
                _tracing.Trace("filterResult", 1, TracingCategory.Values, CorrelationId, filterResult);
                messageFilter = filterResult.FirstOrDefault()?.ToEntityReference();
                _tracing.Trace("messageFilter", 1, TracingCategory.Values, CorrelationId, messageFilter);
            }

            // && binds tighter than ||, so this branch is taken when the type or the message is
            // missing, or when an entity was named but no filter exists for that entity and
            // message. The step is returned unsaved and nothing is created on the server.
            if (typeReference == null || messageReference == null ||
                entityName != null && messageFilter == null)
            {
                _tracing.Trace("Could not find a plug-in or filter for Plug-In Step", 1, TracingCategory.Error,
                    CorrelationId);
                _tracing.Trace("End - Error", 1, TracingCategory.Timing, CorrelationId);
                return step;
            }

            // Mode 0 is synchronous and the stage comes from the caller. The name joins type name
            // and entity: type "A.B.CreateClose20" with entity "account" gives
            // "A.B.CreateClose20Step - account", and a null entity leaves the name ending in "Step
            // - ". Both eventhandler and plugintypeid carry the same type reference.
            var pluginStep = new Entity("sdkmessageprocessingstep")
            {
                ["configuration"] = ConfigurationString,
                ["eventhandler"] = typeReference,
                ["name"] = pluginName + "Step - " + entityName,
                ["mode"] = new OptionSetValue {Value = 0},
                ["rank"] = 1,
                ["plugintypeid"] = typeReference,
                ["sdkmessageid"] = messageReference,
                ["impersonatinguserid"] = null,
                ["stage"] = new OptionSetValue {Value = stageValue},
                ["supporteddeployment"] = new OptionSetValue {Value = 0},
                ["asyncautodelete"] = false,
                ["description"] = "Created with CrmToOnline"
            };
            if (messageFilter != null)
            {
                pluginStep["sdkmessagefilterid"] = messageFilter;
            }
            if (configuration != null)
            {
                pluginStep["configuration"] = configuration;
            }
            _tracing.Trace("pluginStep", 1, TracingCategory.Values, CorrelationId, pluginStep);
            // Only a successfully created step is added to _steps. LowDiskSpaceException is
            // rethrown to the caller; any other failure is traced and swallowed, and the step
            // comes back without an Id.
            try
            {
                var stepId = await _crmCon.Create(pluginStep);
                step.Id = stepId;
                lock (_stepLock)
                {
                    _steps.Add(step);
                }
            }
            catch (LowDiskSpaceException)
            {
                throw;
            }
            catch (Exception e)
            {
                _tracing.Trace(e.Message, 1, TracingCategory.Error, CorrelationId, e);
            }

            _tracing.Trace("End", 1, TracingCategory.Timing, CorrelationId);
            return step;
        }

        /// <summary>
        /// Deletes one step record on the server, then drops the first matching entry from _steps.
        /// Guid.Empty returns at once, which covers steps whose creation failed.
        /// </summary>
        public async Task StepCleanUp(Guid stepId)
        {
            _tracing.Trace("Start", 1, TracingCategory.Timing, CorrelationId);
            _tracing.Trace("stepId", 1, TracingCategory.Parameters, CorrelationId, stepId);
            if (stepId == Guid.Empty)
            {
                _tracing.Trace("End - StepId is Empty", 1, TracingCategory.Timing, CorrelationId);
                return;
            }

            try
            {
                await _crmCon.Execute(new DeleteRequest {Target = new EntityReference("sdkmessageprocessingstep", stepId)});
                lock (_stepLock)
                {
                    // When no entry matches, FirstOrDefault yields null, and Remove(null) finds
                    // nothing and leaves the list unchanged.
                    _steps.Remove(_steps.FirstOrDefault(item => item.Id == stepId));
                }
            }
            catch (LowDiskSpaceException)
            {
                throw;
            }
            catch (Exception e)
            {
                // On any other failure the delete is retried once after one second. The retry is
                // not wrapped in a try, so a second failure reaches the caller. This path never
                // removes the entry from _steps; AllStepCleanUp clears the list afterwards.
                _tracing.Trace("Step could not be deleted, wait and try again", 1, TracingCategory.Timing,
                    CorrelationId, e);
                await Task.Delay(TimeSpan.FromSeconds(1));
                await _crmCon.Execute(
                    new DeleteRequest {Target = new EntityReference("sdkmessageprocessingstep", stepId)});
            }

            _tracing.Trace("End", 1, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// Merges the server's steps into _steps, snapshots their distinct ids, deletes them
        /// concurrently and then empties the list. If any deletion throws, Task.WhenAll rethrows
        /// and the list is not cleared.
        /// </summary>
        public async Task AllStepCleanUp()
        {
            _tracing.Trace("Start", 1, TracingCategory.Timing, CorrelationId);

            await GetAllStepsInSystem();
            List<Guid> stepIds;
            lock (_stepLock)
            {
                // A snapshot is taken under the lock because the concurrent StepCleanUp calls
                // modify _steps, and enumerating the list while it changes would throw.
                stepIds = _steps.Select(step => step.Id).Distinct().ToList();
            }

            await Task.WhenAll(stepIds.Select(StepCleanUp));
            lock (_stepLock)
            {
                _steps.Clear();
            }
            
            _tracing.Trace("End", 1, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// One table entry: the plug-in type's full name used to find the type record, the pipeline
        /// stage number, and the SDK message name used to find the message record.
        /// </summary>
        private class PlugInStepDefinition
        {
            public string TypeName { get; set; }
            public int Stage { get; set; }
            public string Message { get; set; }
        }
    }
}
