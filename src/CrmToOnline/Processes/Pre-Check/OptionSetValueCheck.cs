/*
 * Before migration, scans source CRM records for option set values the target would not accept,
 * and for status values paired with the wrong state. Process first builds one EntityCheck per
 * entity pair that has metadata on both sides; each EntityCheck holds AttributeCheck items with
 * their allowed values. It then sends one OR-filtered query per entity to the source and re-tests
 * each returned record in memory before alerting, logging and tracing. Any finding lowers the
 * returned StoppingPoint from Always to OnWarnings. A failure in one entity is traced and does not
 * stop the others.
 */
using static CrmToOnline.Config;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public sealed class OptionSetValueCheck : CtoProcess<StoppingPoint>
    {
        private readonly Connection.SourceCrmConnection _sourceConnection;
        private readonly Connection.TargetCrmConnection _targetConnection;
        /// <summary>
        /// Its Total is the number of EntityCheck items. It is incremented in the finally block,
        /// once per entity, so it reaches Total even when an entity is skipped or throws.
        /// </summary>
        private readonly ProgressTracker _entitiesTracker = new ProgressTracker("Check for invalid OptionSet Values");

        public override string Name => "OptionSetValueCheck";

        public OptionSetValueCheck(
            Connection.SourceCrmConnection sourceConnection,
            Connection.TargetCrmConnection targetConnection) : base(CtoStage.PreCheck, "OptionSetValueCheck")
        {
            _sourceConnection = sourceConnection;
            _targetConnection = targetConnection;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // The outer tracker wraps _entitiesTracker and receives the per-record alerts raised
            // in Process.
            this.EntityProgressTracker = new EntityProgressTracker("OptionSet Values", null, null, _entitiesTracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task<StoppingPoint> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, this.Name);
            EntityProgressTracker.Status = ProcessStatus.Running;

            // Metadata for both sides is loaded once up front. Each entity pair then finds its own
            // entries by logical name.
            var targetEntityMetadata = await _targetConnection.MetadataCache.RetrieveAllEntities();
            var sourceEntityMetadata = await _sourceConnection.MetadataCache.RetrieveAllEntities();

            var checks = new List<EntityCheck>();

            // A pair is skipped if the source name is in SkipEntities, if either side is a
            // business process flow, if the target has no UpdateOrder, or if metadata is missing
            // on either side.
            foreach (var (sourceInfo, targetInfo) in await Helpers.GetEntitiesToProcess(_sourceConnection, Tracing))
            {
                if (Configuration.SkipEntities.Contains(sourceInfo.EntityName)) continue;
                if (sourceInfo.IsBpf || targetInfo.IsBpf) continue;
                if (!targetInfo.UpdateOrder.HasValue) continue;

                var targetMetadata = targetEntityMetadata.FirstOrDefault(item => item.LogicalName == targetInfo.EntityName);
                var sourceMetadata = sourceEntityMetadata.FirstOrDefault(item => item.LogicalName == sourceInfo.EntityName);
                if (sourceMetadata == null || targetMetadata == null) continue;

                checks.Add(new EntityCheck(sourceMetadata, targetMetadata));
            }

            _entitiesTracker.Total = checks.Count;
            _entitiesTracker.Status = ProcessStatus.Running;

            // This starts at Always and only ever moves to OnWarnings. An exception does not
            // change it.
            var result = StoppingPoint.Always;

            foreach (var entityCheck in checks)
            {
                try
                {
                    // This continue is inside the try block, so the finally block still advances
                    // the progress counter for entities with nothing to check.
                    if (!entityCheck.AttributeChecks.Any()) continue;

                    // BeginInvoke queues the label update on the control's UI thread and does not
                    // wait for it.
                    _entitiesTracker.Control.BeginInvoke((Action)(() => _entitiesTracker.Control.SetLabel($"Check for invalid OptionSet Values ({entityCheck.DisplayName})")));

                    // TopCount caps each query at CheckOptionSetValuesMaxErrors records. The OR
                    // operator returns a record when any one attribute's condition group matches.
                    QueryExpression valueCheckQuery = new QueryExpression(entityCheck.LogicalName)
                    {
                        TopCount = Configuration.CheckOptionSetValuesMaxErrors,
                        ColumnSet = new ColumnSet(entityCheck.AttributeChecks.Select(item => item.LogicalName).ToArray()),
                        Criteria = { FilterOperator = LogicalOperator.Or },
                    };
                    if (!string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute))
                    {
                        valueCheckQuery.ColumnSet.AddColumn(entityCheck.PrimaryNameAttribute);
                    }

                    // Each attribute with a non-empty allowed list adds one AND group: the value
                    // is present, is not -1, and is outside the allowed list.
                    foreach (var attributeCheck in entityCheck.AttributeChecks.Where(item => item.OptionSetValues.Any()))
                    {
                        valueCheckQuery.Criteria.AddFilter(new FilterExpression
                        {
                            Conditions =
                                {
                                    new ConditionExpression(attributeCheck.LogicalName, ConditionOperator.NotNull),
                                    new ConditionExpression(attributeCheck.LogicalName, ConditionOperator.NotEqual, -1),
                                    new ConditionExpression(attributeCheck.LogicalName, ConditionOperator.NotIn, attributeCheck.OptionSetValues.Cast<object>().ToArray()),
                                }
                        });
                    }

                    var valueProblemRecords = await _sourceConnection.RetrieveRecords(valueCheckQuery, handler: HandleRetryExecution);

                    // Because of the OR filter, a returned record may break only some of its
                    // attributes. Each selected attribute is therefore re-tested here. For
                    // example, with allowed values {1,2}, a record holding a=1 and b=7 reports
                    // only b.
                    foreach (var valueProblemRecord in valueProblemRecords)
                    {
                        var recordName = string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute) ? null : valueProblemRecord.GetAttributeValue<string>(entityCheck.PrimaryNameAttribute);
                        foreach (var attributeCheck in entityCheck.AttributeChecks)
                        {
                            // An attribute that is null on the record is left out of the returned
                            // Entity, so it is skipped here.
                            if (!valueProblemRecord.Contains(attributeCheck.LogicalName)) continue;

                            var optionSetValue = valueProblemRecord.GetAttributeValue<OptionSetValue>(attributeCheck.LogicalName).Value;
                            if (attributeCheck.OptionSetValues.Contains(optionSetValue)) continue;

                            result = StoppingPoint.OnWarnings;
                            string errorMessage = $"{entityCheck.DisplayName}({valueProblemRecord.Id}) - {recordName} - {attributeCheck.DisplayName}: Value {optionSetValue} is undefined.";

                            var error = new StringBuilder();
                            error.AppendLine(errorMessage);

                            var recordReference = valueProblemRecord.ToEntityReference();
                            // GetLinks appends the record's related links to the alert text. The
                            // error log and trace get only the one-line message.
                            await Helpers.GetLinks(recordReference, InformationEntities.Direction.Source, error);

                            EntityProgressTracker.Alert(error.ToString());
                            ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "OptionSetValueCheck", ItemReference = recordReference });
                            Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
                        }
                    }

                    // StatusCodes is only set when the target has a statuscode attribute (see
                    // EntityCheck). It stays null otherwise, and this test then skips the status
                    // query.
                    if (entityCheck.StatusCodes != null && entityCheck.StatusCodes.Any(item => item.stateCode.HasValue && item.statusCode.HasValue))
                    {
                        var statusCheckQuery = new QueryExpression(entityCheck.LogicalName)
                        {
                            TopCount = Configuration.CheckOptionSetValuesMaxErrors,
                            ColumnSet = new ColumnSet("statecode", "statuscode"),
                            Criteria = { FilterOperator = LogicalOperator.Or },
                        };
                        if (!string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute))
                        {
                            statusCheckQuery.ColumnSet.AddColumn(entityCheck.PrimaryNameAttribute);
                        }

                        // The tuple holds (option value, option state), so statusCode is the
                        // status option and stateCode is the state it belongs to. A record matches
                        // when its statuscode equals the option but its statecode differs. For
                        // example, status 5 bound to state 1 catches a record with statuscode 5
                        // and statecode 0.
                        foreach (var (statusCode, stateCode) in entityCheck.StatusCodes.Where(item => item.stateCode.HasValue && item.statusCode.HasValue))
                        {
                            statusCheckQuery.Criteria.AddFilter(new FilterExpression
                            {
                                Conditions =
                                    {
                                        new ConditionExpression("statuscode", ConditionOperator.Equal, statusCode.Value),
                                        new ConditionExpression("statecode", ConditionOperator.NotEqual, stateCode.Value),
                                    }
                            });
                        }

                        var statusProblemRecords = await _sourceConnection.RetrieveRecords(statusCheckQuery, handler: HandleRetryExecution);
                        foreach (var statusProblemRecord in statusProblemRecords)
                        {
                            // This loop has no in-memory re-test beyond checking that both columns
                            // are present. Every returned record holding both is reported.
                            if (!statusProblemRecord.Contains("statuscode") || !statusProblemRecord.Contains("statecode")) continue;

                            var recordName = string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute) ? null : statusProblemRecord.GetAttributeValue<string>(entityCheck.PrimaryNameAttribute);
                            var statusCode = statusProblemRecord.GetAttributeValue<OptionSetValue>("statuscode").Value;
                            var stateCode = statusProblemRecord.GetAttributeValue<OptionSetValue>("statecode").Value;

                            result = StoppingPoint.OnWarnings;

                            string errorMessage = $"{entityCheck.DisplayName}({statusProblemRecord.Id}) - {recordName} - Status {statusCode} is not valid for State {stateCode}.";

                            var error = new StringBuilder();
                            error.AppendLine(errorMessage);

                            var recordReference = statusProblemRecord.ToEntityReference();
                            await Helpers.GetLinks(recordReference, InformationEntities.Direction.Source, error);

                            EntityProgressTracker.Alert(error.ToString());
                            ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "OptionSetValueCheck", ItemReference = recordReference });
                            Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Trace(ex.Message, 1, TracingCategory.Error, Name, ex);
                }
                finally
                {
                    _entitiesTracker.IncrementCurrent();
                }
            }

            _entitiesTracker.Control.BeginInvoke((Action)(() => _entitiesTracker.Control.SetLabel($"Check for invalid OptionSet Values")));
            _entitiesTracker.Status = ProcessStatus.Finished;
            this.EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, this.Name);
            return result;
        }

        /// <summary>
        /// EntityCheck collects, per entity, the readable picklist and status attributes that map
        /// to a matching target attribute. It also collects the target's valid status/state pairs.
        /// Names come from the source; DisplayName falls back to the logical name when there is no
        /// user label.
        /// </summary>
        private sealed class EntityCheck
        {
            public string LogicalName { get; }
            public string DisplayName { get; }
            public string PrimaryNameAttribute { get; }
            public List<AttributeCheck> AttributeChecks { get; }
            public List<(int? statusCode, int? stateCode)> StatusCodes { get; }

            public EntityCheck(EntityMetadata sourceMetadata, EntityMetadata targetMetadata)
            {
                LogicalName = sourceMetadata.LogicalName;
                DisplayName = sourceMetadata.DisplayName.UserLocalizedLabel?.Label ?? LogicalName;
                PrimaryNameAttribute = sourceMetadata.PrimaryNameAttribute;

                AttributeChecks = new List<AttributeCheck>();
                // Only picklist and status attributes readable on the source are kept. Other enum
                // kinds, such as state attributes, fall through to continue.
                foreach (var attributeMetadata in sourceMetadata.Attributes.OfType<EnumAttributeMetadata>())
                {
                    switch (attributeMetadata)
                    {
                        case PicklistAttributeMetadata _:
                        case StatusAttributeMetadata _:
                            break;
                        default:
                            continue;
                    }
                    if (attributeMetadata.IsValidForRead != true) continue;

                    // The target name comes from MapAttribute. The exclusion test below uses the
                    // source entity and source attribute names.
                    var targetAttributeName = Configuration.MapAttribute(sourceMetadata.LogicalName, targetMetadata.LogicalName, attributeMetadata.LogicalName, false);
                    if (Configuration.ExcludedAttributes.Contains(sourceMetadata.LogicalName) && Configuration.ExcludedAttributes[sourceMetadata.LogicalName].Contains(attributeMetadata.LogicalName)) continue;

                    // The mapped target attribute must also be a readable picklist or status
                    // attribute, otherwise the source attribute is not checked.
                    var targetAttributeMetadata = targetMetadata.Attributes.OfType<EnumAttributeMetadata>().FirstOrDefault(item => item.LogicalName == targetAttributeName);
                    if (targetAttributeMetadata == null || targetAttributeMetadata.IsValidForRead != true) continue;
                    switch (targetAttributeMetadata)
                    {
                        case PicklistAttributeMetadata _:
                        case StatusAttributeMetadata _:
                            break;
                        default:
                            continue;
                    }

                    AttributeChecks.Add(new AttributeCheck(attributeMetadata, targetAttributeMetadata));

                    // StatusCodes comes from the target's statuscode options. Source records are
                    // therefore judged against the status/state pairs the target defines.
                    if (targetAttributeMetadata.LogicalName == "statuscode" && targetAttributeMetadata is StatusAttributeMetadata statusMetadata)
                    {
                        StatusCodes = statusMetadata.OptionSet.Options.OfType<StatusOptionMetadata>().Select(option => (option.Value, option.State)).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// AttributeCheck holds the source attribute name and the list of integer values treated as
        /// acceptable for it.
        /// </summary>
        private sealed class AttributeCheck
        {
            public string LogicalName { get; }
            public string DisplayName { get; }
            public List<int> OptionSetValues { get; }

            public AttributeCheck(EnumAttributeMetadata sourceMetadata, EnumAttributeMetadata targetMetadata)
            {
                this.LogicalName = sourceMetadata.LogicalName;
                this.DisplayName = sourceMetadata.DisplayName.UserLocalizedLabel?.Label ?? LogicalName;

                // The converters are grouped by (source entity, target entity). The first
                // OptionSetValueConverter whose SourceAttributeName matches this attribute is
                // used.
                var converter = Configuration.ValueConverters
                    .Where(item => item.Key == (sourceMetadata.EntityLogicalName, targetMetadata.EntityLogicalName))
                    .SelectMany(item => item.OfType<Converter.OptionSetValueConverter>())
                    .FirstOrDefault(item => item.SourceAttributeName == sourceMetadata.LogicalName);

                if (converter == null)
                {
                    // Without a converter, the allowed values are the target's option values, with
                    // null values dropped.
                    OptionSetValues = targetMetadata.OptionSet.Options.Where(option => option.Value.HasValue).Select(option => option.Value.Value).ToList();
                }
                else
                {
                    // With a converter, null option values become -1. The allowed list is whatever
                    // ReverseMapValues returns for the target values, plus any value present in
                    // both source and target, with duplicates removed. For example, source {1,2,3}
                    // and target {1,10} add the value 1 to the converter's results.
                    var oldSourceValues = sourceMetadata.OptionSet.Options.Select(option => option.Value ?? -1).ToList();
                    var oldTargetValues = targetMetadata.OptionSet.Options.Select(option => option.Value ?? -1).ToList();
                    OptionSetValues = converter.ReverseMapValues(oldTargetValues).Concat(oldSourceValues.Intersect(oldTargetValues)).Distinct().ToList();
                }
            }
        }
    }
}
