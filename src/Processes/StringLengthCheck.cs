/*
 * Finds source-system records whose text values are longer than the matching target fields allow,
 * before any data is moved. Process first builds one EntityCheck per entity pair to be processed;
 * each holds the text attributes that map to a writable target string or memo field with a known
 * limit. It then queues one RetrieveMultipleRequest per entity, run against the source connection,
 * that asks only for records with an over-length value. BatchHandlerOnBatchCompleted checks the
 * returned records again in memory, reports every offending value and lowers the overall result to
 * OnWarnings.
 */
namespace CrmToOnline.Processes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using static CrmToOnline.Config;
    using Connection;
    using InformationEntities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using OrganizationService;
    using UserControls;

    public sealed class StringLengthCheck : CtoProcess<StoppingPoint>
    {
        private readonly SourceCrmConnection _sourceConnection;
        private readonly TargetCrmConnection _targetConnection;
        private readonly BatchHandler _batchHandler;
        /// <summary>
        /// Filled by Process before any request is queued; the completion handler reads it to match
        /// returned records to their entity and attribute checks.
        /// </summary>
        private List<EntityCheck> _checks;

        public override string Name { get; } = "StringLengthCheck";

        /// <summary>
        /// Counts entities checked; its Total is set to the number of generated checks.
        /// </summary>
        private readonly ProgressTracker _entitiesTracker = new ProgressTracker("Check for text values longer than allowed");

        /// <summary>
        /// Stays Always unless the completion handler finds at least one over-length value, which
        /// sets it to OnWarnings; Process returns it.
        /// </summary>
        private StoppingPoint _result = StoppingPoint.Always;


        public StringLengthCheck(SourceCrmConnection sourceConnection, TargetCrmConnection targetConnection) : base(CtoStage.PreCheck, nameof(StringLengthCheck))
        {
            _sourceConnection = sourceConnection;
            _targetConnection = targetConnection;

            Tracing.Trace("Start", 1, TracingCategory.Timing, Name, null, ".ctor");

            EntityProgressTracker = new EntityProgressTracker("Text Values", null, null, _entitiesTracker);
            // Requests are sent through the source connection, because the records being checked
            // live in the source system.
            _batchHandler = new BatchHandler(stage: Stage, handlerName: "", connection: _sourceConnection, retryHandler: HandleRetryExecution);
            var batchCompletedHandlerFactory = new BatchCompletedHandlerFactory(Tracing, Name);
            _batchHandler.BatchCompleted += batchCompletedHandlerFactory.GetErrorHandler(EntityProgressTracker);
            _batchHandler.BatchCompleted += batchCompletedHandlerFactory.GetTrackerHandler(_entitiesTracker);
            // Subscribed after the error and tracker handlers, so a batch gets error and progress
            // handling as well as the length reporting.
            _batchHandler.BatchCompleted += BatchHandlerOnBatchCompleted;


            Tracing.Trace("End", 1, TracingCategory.Timing, Name, null, ".ctor");
        }


        public override async Task<StoppingPoint> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name, null, nameof(Process));
            EntityProgressTracker.Status = ProcessStatus.Running;

            // Metadata from both systems is needed: attributes are read from the source, while the
            // allowed lengths come from the target.
            var targetEntityMetadata = await _targetConnection.MetadataCache.RetrieveAllEntities();
            var sourceEntityMetadata = await _sourceConnection.MetadataCache.RetrieveAllEntities();

            Tracing.Trace("Generating Checks - Start", 1, TracingCategory.Timing | TracingCategory.Controllflow, Name, null, nameof(Process));
            _checks = await GenerateChecks(targetEntityMetadata, sourceEntityMetadata);
            Tracing.Trace("Generating Checks - End", 1, TracingCategory.Timing | TracingCategory.Controllflow, Name, null, nameof(Process));

            // Entities with no attributes to check still count toward this total, so they are
            // marked done in the loop without a query.
            _entitiesTracker.Total = _checks.Count;
            _entitiesTracker.Status = ProcessStatus.Running;

            foreach (var entityCheck in _checks)
            {
                Tracing.Trace("entityCheck", 3, TracingCategory.Values, Name, entityCheck, nameof(Process));
                if (!entityCheck.AttributeChecks.Any())
                {
                    Tracing.Trace("no Attributes to check.", 3, TracingCategory.Controllflow, Name, null, nameof(Process));
                    _entitiesTracker.IncrementCurrent();
                    continue;
                }

                // BeginInvoke runs the label update on the control's UI thread, without waiting
                // for it.
                _entitiesTracker.Control.BeginInvoke(new Action(() => _entitiesTracker.Control.SetLabel("Check for text values longer than allowed (" + entityCheck.DisplayName + ")")));

                // TopCount limits each entity to the configured maximum number of problem records
                // returned.
                var checkQuery = new QueryExpression(entityCheck.LogicalName)
                {
                    TopCount = Configuration.CheckStringLengthMaxErrors,
                    ColumnSet = new ColumnSet(entityCheck.AttributeChecks.Select(item => item.LogicalName).ToArray())
                };
                // The primary name column is only fetched so the report can name each problem
                // record.
                if (!string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute))
                {
                    checkQuery.ColumnSet.AddColumn(entityCheck.PrimaryNameAttribute);
                }

                // OR-ing the conditions returns a record if any one of its checked attributes is
                // too long, so the handler must work out which attribute caused the match.
                checkQuery.Criteria.FilterOperator = LogicalOperator.Or;
                foreach (var attributeCheck in entityCheck.AttributeChecks)
                {
                    // Each condition matches only values with at least MaxLength + 1 characters;
                    // see CreateLengthTestPattern.
                    checkQuery.Criteria.AddCondition(attributeCheck.LogicalName, ConditionOperator.Like, CreateLengthTestPattern(attributeCheck.MaxLength));
                }
                Tracing.Trace("checkQuery", 4, TracingCategory.Values, Name, checkQuery, nameof(Process));

                // The request is queued and not necessarily sent at once; results come back
                // through the BatchCompleted handlers.
                await _batchHandler.AddAsync(new RetrieveMultipleRequest() { Query = checkQuery }, _entitiesTracker);
            }

            // Flushes any requests still queued, so all checks have been sent before the result is
            // returned.
            await _batchHandler.Finish();

            _entitiesTracker.Control.BeginInvoke(new Action(() => _entitiesTracker.Control.SetLabel("Check for text values longer than allowed")));
            _entitiesTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, Name, null, nameof(Process));
            return _result;
        }


        /// <summary>
        /// Handles one completed batch of check queries. It collects the returned records, then
        /// reports each checked attribute whose value is longer than the target's MaxLength.
        /// </summary>
        private async void BatchHandlerOnBatchCompleted(BatchHandler sender, BatchCompletedEventArgs args)
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name, null, nameof(BatchHandlerOnBatchCompleted));

            // Faulted batches are left to the error handler subscribed in the constructor.
            if (args.HasFault)
            {
                return;
            }

            // One batch can hold responses for several entities, so all returned records are
            // flattened into one list.
            var problemRecords = args.Responses
                .SelectMany(response => (response.Response as RetrieveMultipleResponse)?.EntityCollection.Entities)
                .ToList();
            Tracing.Trace("problemRecords", 4, TracingCategory.Values, Name, problemRecords, nameof(BatchHandlerOnBatchCompleted));

            // A null name here means the batch returned no records at all, so there is nothing to
            // report.
            var entityName = problemRecords.Select(record => record.LogicalName).FirstOrDefault();
            Tracing.Trace("entityName", 4, TracingCategory.Values, Name, entityName, nameof(BatchHandlerOnBatchCompleted));
            if (entityName == null)
            {
                return;
            }

            // Only checks for entities that actually have records in this batch are visited.
            foreach (var entityCheck in _checks.Where(item => problemRecords.Any(record => record.LogicalName == item.LogicalName)))
            {
                foreach (var problemRecord in problemRecords.Where(record => record.LogicalName == entityCheck.LogicalName))
                {
                    Tracing.Trace("problemRecord", 5, TracingCategory.Values, Name, problemRecord, nameof(BatchHandlerOnBatchCompleted));
                    // Falls back to "n/a" when the entity has no primary name attribute.
                    var recordName = !string.IsNullOrWhiteSpace(entityCheck.PrimaryNameAttribute)
                        ? problemRecord.GetAttributeValue<string>(entityCheck.PrimaryNameAttribute)
                        : "n/a";
                    Tracing.Trace("recordName", 4, TracingCategory.Values, Name, recordName, nameof(BatchHandlerOnBatchCompleted));
                    foreach (var attributeCheck in entityCheck.AttributeChecks)
                    {
                        Tracing.Trace("attributeCheck", 5, TracingCategory.Values, Name, attributeCheck, nameof(BatchHandlerOnBatchCompleted));
                        // An attribute with no value is absent from the returned record, so it
                        // cannot be too long.
                        if (!problemRecord.Contains(attributeCheck.LogicalName))
                        {
                            Tracing.Trace("Attribute empty.", 5, TracingCategory.Controllflow, Name, null, nameof(BatchHandlerOnBatchCompleted));
                            continue;
                        }

                        var attributeValue = problemRecord.GetAttributeValue<string>(attributeCheck.LogicalName);
                        Tracing.Trace("attributeValue", 5, TracingCategory.Values, Name, attributeValue, nameof(BatchHandlerOnBatchCompleted));
                        // The query matched on any of the attributes, so each value is measured
                        // again; e.g. with MaxLength 100, a 120-character value is reported and an
                        // 80-character one is skipped.
                        if (attributeValue.Length <= attributeCheck.MaxLength)
                        {
                            Tracing.Trace("Length OK", 5, TracingCategory.Controllflow, Name, null, nameof(BatchHandlerOnBatchCompleted));
                            continue;
                        }
                        // Set as soon as one value is too long, before the link lookup is awaited.
                        _result = StoppingPoint.OnWarnings;

                        // Names the entity, record id, record name and attribute, so the value can
                        // be found and shortened.
                        var errorMessage = $"{entityCheck.DisplayName} ({problemRecord.Id}) - {recordName} - {attributeCheck.DisplayName}: value exeeds maxlength of {attributeCheck.MaxLength}.";
                        var error = new StringBuilder();
                        error.AppendLine(errorMessage);
                        EntityReference recordReference = problemRecord.ToEntityReference();
                        await Helpers.GetLinks(recordReference, Direction.Source, error);
                        EntityProgressTracker.Alert(error.ToString());

                        // The error log gets only the plain message, while the alert above also
                        // carries whatever Helpers.GetLinks added to the builder.
                        ErrorLog.AddError(new CtoError(errorMessage) { RequestName = "StringLengthCheck" });
                        Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name, null, nameof(BatchHandlerOnBatchCompleted));
                    }
                }
            }

            Tracing.Trace("End", 1, TracingCategory.Timing, Name, null, nameof(BatchHandlerOnBatchCompleted));
        }

        /// <summary>
        /// Builds one EntityCheck for each entity pair from Helpers.GetEntitiesToProcess that is
        /// not skipped and has metadata in both systems. An entity may end up with no attribute
        /// checks; Process then counts it as done without querying.
        /// </summary>
        private async Task<List<EntityCheck>> GenerateChecks(EntityMetadata[] targetEntityMetadata, EntityMetadata[] sourceEntityMetadata)
        {
            var checks = new List<EntityCheck>();
            foreach ((EntityInformation sourceInfo, EntityInformation targetInfo) in await Helpers.GetEntitiesToProcess(_sourceConnection, Tracing))
            {
                Tracing.Trace("sourceInfo", 2, TracingCategory.Values, Name, sourceInfo, nameof(GenerateChecks));
                Tracing.Trace("targetInfo", 2, TracingCategory.Values, Name, targetInfo, nameof(GenerateChecks));

                // The skip list is matched against the source entity name.
                if (Configuration.SkipEntities.Contains(sourceInfo.EntityName))
                {
                    Tracing.Trace("Skipped Entity", 1, TracingCategory.Controllflow, Name, null, nameof(GenerateChecks));
                    continue;
                }

                if (sourceInfo.IsBpf || targetInfo.IsBpf)
                {
                    Tracing.Trace("BPF -> skip", 1, TracingCategory.Controllflow, Name, null, nameof(GenerateChecks));
                    continue;
                }

                // Entity pairs with no update order are not checked.
                if (!targetInfo.UpdateOrder.HasValue)
                {
                    Tracing.Trace("no Update Order -> skip", 1, TracingCategory.Controllflow, Name, null, nameof(GenerateChecks));
                    continue;
                }

                var targetMetadata = targetEntityMetadata.FirstOrDefault(item => item.LogicalName == targetInfo.EntityName);
                var sourceMetadata = sourceEntityMetadata.FirstOrDefault(item => item.LogicalName == sourceInfo.EntityName);
                // Both metadata sets are required: the source for the attributes to query and the
                // target for their limits.
                if (sourceMetadata == null || targetMetadata == null)
                {
                    Tracing.Trace("Metadata not found", 1, TracingCategory.Controllflow, Name, null, nameof(GenerateChecks));
                    continue;
                }

                checks.Add(new EntityCheck(sourceMetadata, targetMetadata, Tracing));
            }
            return checks;
        }


        /// <summary>
        /// Builds a LIKE pattern of MaxLength + 1 underscores followed by '%', which matches any
        /// value of at least MaxLength + 1 characters. For example, MaxLength 3 gives "____%",
        /// which matches "abcd" but not "abc".
        /// </summary>
        private static string CreateLengthTestPattern(int maxLength)
        {
            // Caps the length at 3998, so the finished pattern (3998 underscores plus '_' and '%')
            // never exceeds 4000 characters.
            if (maxLength + 2 > 4000)
            {
                maxLength = 3998;
            }

            var pattern = new StringBuilder();
            for (var i = 0; i < maxLength; i++)
            {
                pattern.Append('_');
            }
            // The extra underscore makes the pattern require one character more than the limit, so
            // values exactly at the limit do not match.
            pattern.Append('_');
            pattern.Append('%');

            return pattern.ToString();
        }



        /// <summary>
        /// Holds, for one entity, its source logical name, display name, primary name attribute and
        /// the text attributes whose length is to be checked against the target.
        /// </summary>
        public class EntityCheck
        {
            public EntityCheck(EntityMetadata sourceMetadata, EntityMetadata targetMetadata, CsvTracing tracing)
            {
                var sourceEntityName = sourceMetadata.LogicalName;
                tracing.Trace("Start", 3, TracingCategory.Timing, sourceEntityName, null, ".ctor");
                tracing.Trace("sourceMetadata", 5, TracingCategory.Parameters, sourceEntityName, sourceMetadata, ".ctor");
                tracing.Trace("targetMetadata", 5, TracingCategory.Parameters, sourceEntityName, targetMetadata, ".ctor");

                LogicalName = sourceMetadata.LogicalName;
                tracing.Trace("LogicalName", 4, TracingCategory.Values, sourceEntityName, LogicalName, ".ctor");

                // Uses the user's localized label when there is one, otherwise the logical name.
                DisplayName = sourceMetadata.DisplayName.UserLocalizedLabel?.Label ?? LogicalName;
                tracing.Trace("DisplayName", 4, TracingCategory.Values, sourceEntityName, DisplayName, ".ctor");

                AttributeChecks = new List<AttributeCheck>();

                foreach (var sourceAttributeMetadata in sourceMetadata.Attributes)
                {
                    // Only string and memo attributes have a length that can be checked.
                    if (!(sourceAttributeMetadata is StringAttributeMetadata || sourceAttributeMetadata is MemoAttributeMetadata))
                    {
                        continue;
                    }

                    sourceEntityName = $"{sourceMetadata.LogicalName}.{sourceAttributeMetadata.LogicalName}";
                    tracing.Trace("sourceAttributeMetadata", 5, TracingCategory.Values, sourceEntityName, sourceAttributeMetadata, ".ctor");

                    // The attribute must be readable in the source, since the check query selects
                    // and filters on it.
                    if (sourceAttributeMetadata.IsValidForRead != true)
                    {
                        tracing.Trace("Not ValidForRead -> skip", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                        continue;
                    }

                    // Attributes that belong to another attribute are skipped.
                    if (!string.IsNullOrWhiteSpace(sourceAttributeMetadata.AttributeOf))
                    {
                        tracing.Trace("Child Attribute -> skip", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                        continue;
                    }

                    // Recorded before the customizable and exclusion checks, so the record name is
                    // still available even when the primary name attribute itself is not
                    // length-checked.
                    if (sourceAttributeMetadata.LogicalName == sourceMetadata.PrimaryNameAttribute)
                    {
                        PrimaryNameAttribute = sourceMetadata.PrimaryNameAttribute;
                    }

                    // Attributes that are not customizable are skipped.
                    if (!sourceAttributeMetadata.IsCustomizable.Value)
                    {
                        tracing.Trace("Not Customizable -> skip", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                        continue;
                    }

                    // Exclusions are looked up per source entity and then per attribute name.
                    if (Configuration.ExcludedAttributes.Contains(sourceMetadata.LogicalName) && Configuration.ExcludedAttributes[sourceMetadata.LogicalName].Contains(sourceAttributeMetadata.LogicalName))
                    {
                        tracing.Trace("Excluded Attribute", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                        continue;
                    }

                    // The target attribute name may differ from the source name, so it is resolved
                    // through the configured mapping.
                    var targetAttributeName = Configuration.MapAttribute(sourceMetadata.LogicalName, targetMetadata.LogicalName, sourceAttributeMetadata.LogicalName);
                    tracing.Trace("targetAttributeName", 5, TracingCategory.Values, sourceEntityName, targetAttributeName, ".ctor");

                    var targetAttributeMetadata =
                        targetMetadata.Attributes.FirstOrDefault(item => item.LogicalName == targetAttributeName);
                    tracing.Trace("targetAttributeMetadata", 5, TracingCategory.Values, sourceEntityName, targetAttributeMetadata, ".ctor");

                    // Only values that will be written to an existing, updatable target attribute
                    // can break its length limit.
                    if (targetAttributeMetadata == null || targetAttributeMetadata.IsValidForUpdate != true)
                    {
                        tracing.Trace("Not ValidForUpdate", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                        continue;
                    }

                    // The limit comes from the target field. A target with a null MaxLength fails
                    // the "< 3998" test and falls to the default branch, as does any other
                    // attribute type.
                    switch (targetAttributeMetadata)
                    {
                        case StringAttributeMetadata am when am.MaxLength < 3998:
                            AttributeChecks.Add(new AttributeCheck(sourceAttributeMetadata, am));
                            break;
                        case MemoAttributeMetadata am when am.MaxLength < 3998:
                            AttributeChecks.Add(new AttributeCheck(sourceAttributeMetadata, am));
                            break;
                        default:
                            tracing.Trace("wrong Target AttributeType, no MaxLength or MaxLength is more than 3998 -> skip", 5, TracingCategory.Controllflow, sourceEntityName, null, ".ctor");
                            break;
                    }
                }

                tracing.Trace("PrimaryNameAttribute", 4, TracingCategory.Values, sourceMetadata.LogicalName, PrimaryNameAttribute, ".ctor");

                tracing.Trace("End", 3, TracingCategory.Timing, sourceEntityName, null, ".ctor");
            }

            public string LogicalName { get; }
            public string DisplayName { get; }
            public string PrimaryNameAttribute { get; }

            public List<AttributeCheck> AttributeChecks { get; }
        }

        /// <summary>
        /// Holds one attribute to check: the source name used in the query and report, and the
        /// target's maximum length.
        /// </summary>
        public class AttributeCheck
        {
            /// <summary>
            /// Name and display name come from the source attribute, because the query runs against
            /// the source records.
            /// </summary>
            private AttributeCheck(AttributeMetadata sourceMetadata)
            {
                LogicalName = sourceMetadata.LogicalName;
                DisplayName = sourceMetadata.DisplayName.UserLocalizedLabel?.Label ?? LogicalName;
            }
            public AttributeCheck(AttributeMetadata sourceMetadata, StringAttributeMetadata targetMetadata) : this(sourceMetadata)
            {
                // The EntityCheck constructor only passes a target whose MaxLength is below 3998,
                // so this value is never the default 0 there.
                MaxLength = targetMetadata.MaxLength.GetValueOrDefault();
            }
            public AttributeCheck(AttributeMetadata sourceMetadata, MemoAttributeMetadata targetMetadata) : this(sourceMetadata)
            {
                MaxLength = targetMetadata.MaxLength.GetValueOrDefault();
            }

            public string LogicalName { get; }
            public string DisplayName { get; }

            /// <summary>
            /// Used both for the LIKE pattern and for the exact length comparison in the completion
            /// handler.
            /// </summary>
            public int MaxLength { get; }
        }
    }
}
