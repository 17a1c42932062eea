/*
 * Registers, tracks and removes CRM plug-in processing steps (sdkmessageprocessingstep records)
 * through the connection pool. GetAllStepsInSystem loads existing steps whose plug-in type name is
 * in UsedPlugins into an in-memory list. CreateStep looks up the plug-in type, the message and,
 * when an entity is given, the message filter, then creates a step and adds it to that list only
 * if the create succeeds. Contains and the indexer search the list by id. StepCleanUp deletes one
 * step on the server with a single retry, and AllStepCleanUp deletes every listed step and then
 * empties the list.
 */
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace CrmToOnline.InformationEntities
{
    /// <summary>
    /// Keeps the steps this process knows about, whether loaded from the server or created here, so
    /// they can be found by id and deleted later.
    /// </summary>
    public class PlugInStepCollection
    {
        /// <summary>
        /// Correlation id passed with every trace entry, so all entries from this class can be
        /// grouped together.
        /// </summary>
        private const string CorrelationId = "PlugInSteps";

        /// <summary>
        /// Trace level passed to every trace call in this class.
        /// </summary>
        private const int TraceLevel = 1;

        /// <summary>
        /// Default configuration value written into each created step; CreateStep replaces it when
        /// its configuration argument is not null.
        /// </summary>
        public static string ConfigurationString = "5770C8EC-725C-E511-8A02-00155D001B38";

        /// <summary>
        /// Plug-in type names whose steps GetAllStepsInSystem loads; a step matches only when its
        /// plug-in type name equals one of these exactly, through the In condition.
        /// </summary>
        public static string[] UsedPlugins =
        {
            "Torvarix.CrmToOnline.Plugin.UpdatePhase10",
            "Torvarix.CrmToOnline.Plugin.UpdatePhase20",
            "Torvarix.CrmToOnline.Close.Plugin.CreateIncidentClose20",
            "Torvarix.CrmToOnline.Close.Plugin.CreateOpportunityClose20",
            "Torvarix.CrmToOnline.Close.Plugin.CreateOrderClose20",
            "Torvarix.CrmToOnline.Close.Plugin.CreateQuoteClose20",
            "Torvarix.CrmToOnline.Close.Plugin.UpdateEntity20",
            "Torvarix.CrmToOnline.Close.Plugin.CreateClose20",
            "Torvarix.CrmToOnline.Close.Plugin.UpdateClose20"
        };

        private readonly CrmConnection _crmCon;

        /// <summary>
        /// Step list shared by all methods; CreateStep locks it while adding, but the other members
        /// read or clear it without a lock.
        /// </summary>
        private readonly List<PlugInStep> _steps;

        private readonly CsvTracing _tracing;

        public PlugInStepCollection(CrmConnection crmCon)
        {
            _crmCon = crmCon;
            _steps = new List<PlugInStep>();
            _tracing = CsvTracing.Create("Plug-In Steps");
        }

        /// <summary>
        /// Loads matching steps from the server and appends them to the list. The list is not
        /// cleared first, so a second call adds the same steps again.
        /// </summary>
        public async Task GetAllStepsInSystem()
        {
            _tracing.Trace("Start", TraceLevel, TracingCategory.Timing, CorrelationId);

            // The inner joins to plugintype and sdkmessage drop any step that lacks either one.
            // The left outer join to sdkmessagefilter keeps steps without a filter, and for those
            // steps Entity stays null.
            var stepQuery = new QueryExpression("sdkmessageprocessingstep")
            {
                ColumnSet = new ColumnSet("sdkmessageprocessingstepid", "name", "stage"),
                LinkEntities =
                {
                    new LinkEntity("sdkmessageprocessingstep", "plugintype", "plugintypeid", "plugintypeid", JoinOperator.Inner)
                    {
                        EntityAlias = "plugin",
                        Columns = new ColumnSet("name"),
                        LinkCriteria =
                            new FilterExpression
                            {
                                Conditions = {new ConditionExpression("name", ConditionOperator.In, UsedPlugins)}
                            }
                    },
                    new LinkEntity("sdkmessageprocessingstep", "sdkmessage", "sdkmessageid", "sdkmessageid", JoinOperator.Inner)
                    {
                        EntityAlias = "message",
                        Columns = new ColumnSet("name")
                    },
                    new LinkEntity("sdkmessageprocessingstep", "sdkmessagefilter", "sdkmessagefilterid", "sdkmessagefilterid", JoinOperator.LeftOuter)
                    {
                        EntityAlias = "filter",
                        Columns = new ColumnSet("primaryobjecttypecode")
                    }
                }
            };

            _tracing.Trace(nameof(stepQuery), TraceLevel, TracingCategory.Values, CorrelationId, stepQuery);

            var stepResult = await _crmCon.Pool.RetrieveMultipleAsync(stepQuery);

            _tracing.Trace(nameof(stepResult), TraceLevel, TracingCategory.Values, CorrelationId, stepResult);

            // Columns from linked entities come back as AliasedValue under "alias.column" keys.
            // Entity holds the object type code as a string, not a logical name, and Stage falls
            // back to 0 when the attribute is missing.
            _steps.AddRange(
                stepResult.Entities.Select(
                    e => new PlugInStep
                    {
                        Entity = e.GetAttributeValue<AliasedValue>("filter.primaryobjecttypecode")?.Value?.ToString(),
                        Id = e.Id,
                        MessageName = e.GetAttributeValue<AliasedValue>("message.name")?.Value as string,
                        Stage = e.GetAttributeValue<OptionSetValue>("stage")?.Value ?? 0,
                        PlugInName = e.GetAttributeValue<AliasedValue>("plugin.name")?.Value as string
                    }
                )
            );

            _tracing.Trace(nameof(_steps), TraceLevel, TracingCategory.Values, CorrelationId, _steps);
            _tracing.Trace("End", TraceLevel, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// Checks only the in-memory list; it never queries the server.
        /// </summary>
        public bool Contains(Guid id)
        {
            return _steps.Any(a => a.Id == id);
        }

        /// <summary>
        /// Creates a step on the server and returns a PlugInStep. If a lookup or the create fails,
        /// the returned step keeps Id at Guid.Empty and is not added to the list.
        /// </summary>
        public async Task<PlugInStep> CreateStep(string pluginName, string entityName, int stageValue, string messageName, string configuration)
        {
            _tracing.Trace("Start", TraceLevel, TracingCategory.Timing, CorrelationId);
            _tracing.Trace(nameof(pluginName), TraceLevel, TracingCategory.Parameters, CorrelationId, pluginName);
            _tracing.Trace(nameof(entityName), TraceLevel, TracingCategory.Parameters, CorrelationId, entityName);
            _tracing.Trace(nameof(stageValue), TraceLevel, TracingCategory.Parameters, CorrelationId, stageValue);
            _tracing.Trace(nameof(messageName), TraceLevel, TracingCategory.Parameters, CorrelationId, messageName);
            _tracing.Trace(nameof(configuration), TraceLevel, TracingCategory.Parameters, CorrelationId, configuration);

            var step = new PlugInStep
            {
                Entity = entityName,
                Stage = stageValue,
                MessageName = messageName,
                PlugInName = pluginName
            };

            _tracing.Trace("step", TraceLevel, TracingCategory.Values, CorrelationId, step);

            // SecurityElement.Escape escapes XML special characters such as quotes and ampersands,
            // so the plug-in name cannot break the attribute value. Results are sorted by version
            // in descending order, so FirstOrDefault takes the highest version when several types
            // share the name.
            var typeQuery =
                $@"<fetch mapping='logical' version='1.0' ><entity name='plugintype'><attribute name='name' /><attribute name='plugintypeid' /><filter type='or' ><condition value='{
                    SecurityElement.Escape(pluginName)
                    }' attribute='name' operator='eq' /></filter><order attribute='version' descending='true' /></entity></fetch>";

            _tracing.Trace(nameof(typeQuery), TraceLevel, TracingCategory.Values, CorrelationId, typeQuery);

            // The task is started but not awaited here, so the type lookup runs alongside the
            // message lookup; it is awaited further down.
            var getType = _crmCon.Pool.RetrieveMultipleAsync(new FetchExpression(typeQuery));

            var messageQuery =
                $@"<fetch mapping=""logical"" version=""1.0""><entity name=""sdkmessage"" ><filter><condition attribute=""name"" operator=""eq"" value=""{SecurityElement.Escape(messageName)}"" /></filter></entity></fetch>";

            _tracing.Trace(nameof(messageQuery), TraceLevel, TracingCategory.Values, CorrelationId, messageQuery);

            var messageResult = await _crmCon.Pool.RetrieveMultipleAsync(new FetchExpression(messageQuery));

            _tracing.Trace(nameof(messageResult), TraceLevel, TracingCategory.Values, CorrelationId, messageResult);

            // Stays null when no sdkmessage has this exact name, which later sends the method to
            // the error return.
            var messageReference = messageResult.Entities.FirstOrDefault()?.ToEntityReference();

            _tracing.Trace(nameof(messageReference), TraceLevel, TracingCategory.Values, CorrelationId, messageReference);

            var typeResult = await getType;

            _tracing.Trace(nameof(typeResult), TraceLevel, TracingCategory.Values, CorrelationId, typeResult);

            var typeReference = typeResult.Entities.FirstOrDefault()?.ToEntityReference();

            _tracing.Trace(nameof(typeReference), TraceLevel, TracingCategory.Values, CorrelationId, typeReference);

            EntityReference messageFilter = null;

            // A filter is looked up only when an entity is named and the message was found. The
            // entity's object type code comes from its metadata and is matched together with the
            // message id.
            if (entityName != null && messageReference != null)
            {
                var filterQuery =
                    $@"<fetch mapping='logical' version='1.0' ><entity name='sdkmessagefilter'><attribute name='sdkmessagefilterid' /><attribute name='primaryobjecttypecode' /><filter type='and' ><condition value='{
                        (await _crmCon.GetEntityMetadataAsync(entityName)).ObjectTypeCode
                        }' attribute='primaryobjecttypecode' operator='eq' /><condition attribute='sdkmessageid' operator='eq' value='{messageReference.Id}'/></filter></entity></fetch>";

                _tracing.Trace(nameof(typeReference), TraceLevel, TracingCategory.Values, CorrelationId, typeReference);

                var filterResult = await _crmCon.Pool.RetrieveMultipleAsync(new FetchExpression(filterQuery));

                _tracing.Trace(nameof(filterResult), TraceLevel, TracingCategory.Values, CorrelationId, filterResult);

                messageFilter = filterResult.Entities.FirstOrDefault()?.ToEntityReference();

                _tracing.Trace(nameof(messageFilter), TraceLevel, TracingCategory.Values, CorrelationId, messageFilter);
            }

            // && binds tighter than ||, so the method fails when the type is missing, when the
            // message is missing, or when an entity was named but no filter matched. A null
            // entityName with no filter is allowed.
            if (typeReference == null || messageReference == null || entityName != null && messageFilter == null)
            {
                _tracing.Trace($"Could not find a plug-in or filter for Plug-In Step", TraceLevel, TracingCategory.Error, CorrelationId);
                _tracing.Trace("End - Error", TraceLevel, TracingCategory.Timing, CorrelationId);
                return step;
            }

            // The step name is the plug-in name followed by "Step - " and the entity. For example,
            // plug-in "P" with entity "account" gives "PStep - account", and a null entity gives
            // "PStep - ". Stage comes from the caller; mode, rank and supporteddeployment are
            // fixed.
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

            // The filter attribute is set only when a filter was found, so a step created without
            // an entity has no filter.
            if (messageFilter != null)
            {
                pluginStep["sdkmessagefilterid"] = messageFilter;
            }

            if (configuration != null)
            {
                pluginStep["configuration"] = configuration;
            }

            _tracing.Trace("pluginStep", TraceLevel, TracingCategory.Values, CorrelationId, pluginStep);

            // A failed create is traced and swallowed, and the caller still gets the step with an
            // empty Id.
            try
            {
                var id = await _crmCon.Pool.CreateAsync(pluginStep);
                step.Id = id;

                // Lock while adding, because several CreateStep calls may run at once on the same
                // collection.
                lock (_steps)
                {
                    _steps.Add(step);
                }
            }
            catch (Exception e)
            {
                _tracing.Trace(e.Message, TraceLevel, TracingCategory.Error, CorrelationId, e);
            }

            _tracing.Trace("End", TraceLevel, TracingCategory.Timing, CorrelationId);

            return step;
        }

        /// <summary>
        /// Deletes one step by id on the server. It does not remove the step from the list.
        /// </summary>
        public async Task StepCleanUp(Guid stepId)
        {
            _tracing.Trace("Start", TraceLevel, TracingCategory.Timing, CorrelationId);
            _tracing.Trace(nameof(stepId), TraceLevel, TracingCategory.Parameters, CorrelationId, stepId);

            // Steps whose create failed keep Guid.Empty as their Id, so they are skipped here
            // instead of causing a delete call.
            if (stepId == Guid.Empty)
            {
                _tracing.Trace("End - StepId is Empty", TraceLevel, TracingCategory.Timing, CorrelationId);
                return;
            }

            try
            {
                await
                    _crmCon.Pool.ExecuteAsync(
                        new DeleteRequest {Target = new EntityReference("sdkmessageprocessingstep", stepId)});
            }
            catch (Exception e)
            {
                // After a failure, the method waits one second and tries once more; if the second
                // delete also fails, that exception reaches the caller.
                _tracing.Trace("Step could not be deleted, wait and try again", TraceLevel,
                    TracingCategory.Timing, CorrelationId, e);

                await Task.Delay(TimeSpan.FromSeconds(1));

                await
                    _crmCon.Pool.ExecuteAsync(
                        new DeleteRequest {Target = new EntityReference("sdkmessageprocessingstep", stepId)});
            }

            _tracing.Trace("End", TraceLevel, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// Deletes every listed step at the same time, then clears the list.
        /// </summary>
        public async Task AllStepCleanUp()
        {
            _tracing.Trace("Start", TraceLevel, TracingCategory.Timing, CorrelationId);

            // Select is lazy, so the deletes start only when Task.WhenAll enumerates the sequence.
            var tasklist = _steps.Select(s => StepCleanUp(s.Id));

            // If any delete still fails after its retry, WhenAll throws, the next line is skipped
            // and the list keeps all its steps.
            await Task.WhenAll(tasklist);

            _steps.Clear();

            _tracing.Trace("End", TraceLevel, TracingCategory.Timing, CorrelationId);
        }

        /// <summary>
        /// First throws InvalidOperationException when no step has this id, so call Contains
        /// beforehand when the id may be unknown.
        /// </summary>
        public PlugInStep this[Guid id]
        {
            get { return _steps.First(a => a.Id == id); }
        }
    }
}
