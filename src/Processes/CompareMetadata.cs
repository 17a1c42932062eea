/*
 * Checks whether a target CRM organization's metadata can take data from a source organization,
 * and records each difference as an error or a warning. These findings decide where the run stops.
 * Process runs the schema comparison on a worker thread alongside the business process flow
 * comparison, merges both result trees, writes them to a text file and alerts each error. The
 * schema path goes from entities to attributes, relationships and access team settings, and each
 * level returns a DifferenceInformation node that its caller adds as a child. Entity, attribute
 * and relationship names pass through the configured mappings and exclusion lists before any pair
 * is compared. SourceMetadata and TargetMetadata must be set before Process runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using File = System.IO.File;
using Path = System.IO.Path;

namespace CrmToOnline.Processes
{
    public sealed partial class CompareMetadata : CtoProcess<StoppingPoint>
    {
        /// <summary>
        /// Format for a whole-value mismatch: {0} is a prefix such as "FormId of", {1} the compared
        /// item's name, {2} and {3} the source and target values. For a process P with form Ids g1
        /// and g2 it reads "FormId of P is different. Source: g1 Target: g2".
        /// </summary>
        private const string DifferentFormatierung = "{0} {1} is different. Source: {2} Target: {3}";

        /// <summary>
        /// Format for range, length, precision and behavior findings, where the prefix already
        /// describes the difference, so no "is different" is inserted; {1} is the attribute logical
        /// name.
        /// </summary>
        private const string DetailDifferentFormatierung = "{0} {1}. Source: {2} Target: {3}";
        /// <summary>
        /// Connections used only by the BPF comparison, to read each CRM version and to retrieve
        /// process and stage records; the schema comparison works on the metadata arrays alone.
        /// </summary>
        private readonly SourceCrmConnection _source;
        private readonly TargetCrmConnection _target;

        /// <summary>
        /// Counts processed source entities; its Total is set from the source metadata length when
        /// CompareSchema starts, and it is the only tracker handed to EntityProgressTracker in the
        /// constructor.
        /// </summary>
        private readonly ProgressTracker _compareMetadataTracker = new ProgressTracker("Compare Metadata");
        public override string Name { get; } = "CompareMetadata";

        /// <summary>
        /// Read by Process through CompareSchema and again inside CompareEntity; both arrays must
        /// be assigned before Process is awaited, because CompareSchema reads their Length and
        /// enumerates them.
        /// </summary>
        public EntityMetadata[] SourceMetadata { get; set; }
        public EntityMetadata[] TargetMetadata { get; set; }

        /// <summary>
        /// Registers the process in the PreCheck stage; it only stores the connections and builds
        /// the progress tracker, so no network call happens before Process.
        /// </summary>
        public CompareMetadata(SourceCrmConnection source, TargetCrmConnection target) : base(CtoStage.PreCheck,
            "CompareMetadata")
        {
            _source = source;
            _target = target;

            // EntityProgressTracker is inherited; CompareSchema later sets its Status to Running
            // and Finished directly.
            EntityProgressTracker = new EntityProgressTracker("Compare Metadata", trackers: new[] { _compareMetadataTracker });
        }

        /// <summary>
        /// Returns a stopping point from the merged differences, checked in order: any error gives
        /// OnErrors, otherwise any warning gives OnWarnings, otherwise Always.
        /// </summary>
        public override async Task<StoppingPoint> Process()
        {
            // CompareSchema is synchronous, so Task.Run moves it off the calling thread;
            // CompareBpFs is already asynchronous and mostly waits on network calls, so both make
            // progress at the same time.
            var compareMetadata = Task.Run(() => CompareSchema(SourceMetadata, TargetMetadata));
            var compareBpfs = CompareBpFs();

            await Task.WhenAll(compareMetadata, compareBpfs);

            // Both tasks have completed after WhenAll, so these awaits only unwrap the results or
            // rethrow a failure.
            var metadataDifferences = await compareMetadata;
            var bpfDifferences = await compareBpfs;

            // The BPF result is null when CompareBpFs returns early for version or configuration
            // reasons, so Merge gets a null second argument in that case.
            var systemDifferences = DifferenceInformation.Merge(metadataDifferences, bpfDifferences);
            // The report is written for every outcome, with or without errors, before the stopping
            // point is chosen.
            WriteDifferenceInformation(systemDifferences);

            // Each error gets its own alert on the progress tracker; warnings are not alerted and
            // only influence the returned stopping point.
            foreach (var error in systemDifferences.GetErrors())
            {
                EntityProgressTracker.Alert(error);
            }

            if (systemDifferences.HasErrors())
            {
                // One summary entry goes into the error log no matter how many individual errors
                // were found.
                ErrorLog.AddError(new CtoError("Errors during metadata check.")
                {
                    RequestName = "Compare Metadata"
                });
                return StoppingPoint.OnErrors;
            }

            if (systemDifferences.HasWarnings())
            {
                return StoppingPoint.OnWarnings;
            }

            return StoppingPoint.Always;
        }

        /// <summary>
        /// Compares business process flows and their stages between source and target. It returns
        /// null, not an empty node, when either system is below version 8.1 or BPF transfer is
        /// switched off in configuration.
        /// </summary>
        private async Task<DifferenceInformation> CompareBpFs()
        {
            Tracing.Trace("Start");

            // BPFs are not supported prior CRM2016
            if (await _source.GetCrmVersion() < new Version(8, 1))
            {
                Tracing.Trace("End - Source does not support BPFs");
                return null;
            }

            if (await _target.GetCrmVersion() < new Version(8, 1))
            {
                Tracing.Trace("End - Target does not support BPFs");
                return null;
            }

            // This is checked after both version calls, so both systems are still asked for their
            // version when the feature is disabled.
            if (!Config.Configuration.TransferBpfInstancess)
            {
                Tracing.Trace("End - BPF Transfer deactivated.");
                return null;
            }

            var bpfDiff = new DifferenceInformation("BPFs");
            // First: Top Level BPF Workflows
            var getSourceBpfWorkflows = _source.RetrieveRecords(QueryType.AllBusinessProcessWorkflows);
            var getTargetBpfWorkflows = _target.RetrieveRecords(QueryType.AllBusinessProcessWorkflows);

            // Second: BPF Stages
            var getSourceStages = _source.RetrieveRecords(QueryType.AllBusinessProcessStages);
            var getTargetStages = _target.RetrieveRecords(QueryType.AllBusinessProcessStages);

            // All four queries are started before any of them is awaited, so they run in parallel.
            await Task.WhenAll(getSourceBpfWorkflows, getTargetBpfWorkflows, getSourceStages, getTargetStages);

            // Keyed by record Id so target workflows can be found by mapped Id; ToDictionary
            // throws if a query returns the same Id twice.
            var sourceBpfWorkflows = (await getSourceBpfWorkflows).ToDictionary(record => record.Id, record => record);
            var targetBpfWorkflows = (await getTargetBpfWorkflows).ToDictionary(record => record.Id, record => record);

            // Stages are grouped by their parent process reference and then keyed by stage Id,
            // giving processId to (stageId to stage); a process without stages has no entry.
            var sourceStages = (await getSourceStages)
                .ToLookup(record => record.GetAttributeValue<EntityReference>("processid").Id, record => record)
                .ToDictionary(group => group.Key, group => group.ToDictionary(record => record.Id, record => record));

            var targetStages = (await getTargetStages)
                .ToLookup(record => record.GetAttributeValue<EntityReference>("processid").Id, record => record)
                .ToDictionary(group => group.Key, group => group.ToDictionary(record => record.Id, record => record));

            foreach (Entity sourceBpfWorkflow in sourceBpfWorkflows.Values)
            {
                // Translates the source workflow reference to its target counterpart; every target
                // lookup below uses the mapped Id, not the source Id.
                var mappedSourceWorkflow = await RecordMappingCollection.Mapping.Map(sourceBpfWorkflow.ToEntityReference(), true);

                //this returns null if no target reference is defined for the source record (eigentümer mapping only works on record creation). Accordingly the record is skipped
                if (mappedSourceWorkflow == null)
                    continue;

                var sourceUniqueName = sourceBpfWorkflow.GetAttributeValue<string>("uniquename");
                // The BPF's unique name is matched against the same exclusion list that holds
                // excluded entity names.
                if (Config.Configuration.ExcludedEntities.Contains(sourceUniqueName))
                {
                    Tracing.Trace($"BPF {sourceBpfWorkflow.GetAttributeValue<string>("name")}({sourceBpfWorkflow.Id}) is excluded by {sourceUniqueName} -> skip", 2, TracingCategory.Controllflow);
                    continue;
                }

                // A mapped Id with no matching target workflow is an error, and that BPF's stages
                // are not compared.
                if (!targetBpfWorkflows.ContainsKey(mappedSourceWorkflow.Id))
                {
                    var errorMessage = $"BPF '{sourceBpfWorkflow.GetAttributeValue<string>("name")}'({mappedSourceWorkflow.Id}) not found in Target CRM.";
                    bpfDiff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 1, TracingCategory.Error);
                    continue;
                }

                // Missing stage groups become empty dictionaries, so CompareBpf always gets
                // non-null collections; source stages are found by source Id and target stages by
                // mapped Id.
                if (!sourceStages.TryGetValue(sourceBpfWorkflow.Id, out var sourceBpfStages))
                {
                    sourceBpfStages = new Dictionary<Guid, Entity>();
                }
                if (!targetStages.TryGetValue(mappedSourceWorkflow.Id, out var targetBpfStages))
                {
                    targetBpfStages = new Dictionary<Guid, Entity>();
                }

                bpfDiff.AddChild(await CompareBpf(sourceBpfWorkflow,
                                 targetBpfWorkflows[mappedSourceWorkflow.Id],
                                 sourceBpfStages,
                                 targetBpfStages));
            }

            Tracing.Trace("End");
            return bpfDiff;
        }

        /// <summary>
        /// Compares one workflow pair and then each of its stages. Mismatches in primary entity,
        /// form Id or unique name are errors, while a differing display name is only a warning.
        /// Each stage result is added as a child of this node.
        /// </summary>
        private async Task<DifferenceInformation> CompareBpf(Entity sourceWorkflow, Entity targetWorkflow, Dictionary<Guid, Entity> sourceStages, Dictionary<Guid, Entity> targetStages)
        {
            Tracing.Trace("Start");
            Tracing.Trace(sourceWorkflow);
            Tracing.Trace(targetWorkflow);

            var sourceName = sourceWorkflow.GetAttributeValue<string>("name");
            var targetName = targetWorkflow.GetAttributeValue<string>("name");
            var diff = new DifferenceInformation(sourceName, targetName);

            // PrimaryEntity/primaryentity
            var sourcePrimaryEntity = sourceWorkflow.GetAttributeValue<string>("primaryentity");
            var targetprimaryEntity = targetWorkflow.GetAttributeValue<string>("primaryentity");
            if (sourcePrimaryEntity != targetprimaryEntity)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Primary Entity of", sourceName, sourcePrimaryEntity, targetprimaryEntity);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // FormId
            var sourceFormId = sourceWorkflow.GetAttributeValue<Guid>("formid");
            var targetFormId = targetWorkflow.GetAttributeValue<Guid>("formid");
            // GetAttributeValue returns the default value for a missing attribute, so Guid.Empty
            // on both sides counts as equal, while a form set on only one side is an error.
            if (sourceFormId != targetFormId)
            {
                var errorMessage = string.Format(DifferentFormatierung, "FormId of", sourceName, sourceFormId, targetFormId);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // unique name
            var sourceUniqueName = sourceWorkflow.GetAttributeValue<string>("uniquename");
            var targetUniqueName = targetWorkflow.GetAttributeValue<string>("uniquename");
            if (sourceUniqueName != targetUniqueName)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Unique Name of", sourceName, sourceUniqueName, targetUniqueName);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // The name is recorded as a warning; the format is given sourceName both as the item
            // and as the source value.
            if (sourceName != targetName)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Name of", sourceName, sourceName, targetName);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            foreach (var sourceStage in sourceStages.Values)
            {
                // Stages are mapped one by one like their workflows; a stage without a target
                // reference is skipped silently.
                var mappedSourceStage = await RecordMappingCollection.Mapping.Map(sourceStage.ToEntityReference(), true);

                //this returns null if no target reference is defined for the source record (eigentümer mapping only works on record creation). Accordingly the record is skipped
                if (mappedSourceStage == null)
                    continue;

                // A mapped stage Id that is absent from the target process's stages is an error;
                // target stages with no source counterpart are not reported.
                if (!targetStages.ContainsKey(mappedSourceStage.Id))
                {
                    var errorMessage = $"BPF Stage '{sourceStage.GetAttributeValue<string>("stagename")}'({mappedSourceStage.Id}) for Process {sourceName} not found in Target CRM.";
                    diff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 1, TracingCategory.Error);
                    continue;
                }

                diff.AddChild(CompareStage(sourceStage,
                                           targetStages[mappedSourceStage.Id]));
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Compares one stage pair: a different primary entity type code is an error and a
        /// different stage category is a warning.
        /// </summary>
        private DifferenceInformation CompareStage(Entity sourceStage, Entity targetStage)
        {
            Tracing.Trace("Start");
            Tracing.Trace(sourceStage);
            Tracing.Trace(targetStage);

            var sourceName = sourceStage.GetAttributeValue<string>("stagename");
            var targetName = targetStage.GetAttributeValue<string>("stagename");
            var diff = new DifferenceInformation(sourceName, targetName);

            // Primary Entity
            var sourcePrimaryEntity = sourceStage.GetAttributeValue<string>("primaryentitytypecode");
            var targetPrimaryEntity = targetStage.GetAttributeValue<string>("primaryentitytypecode");
            if (sourcePrimaryEntity != targetPrimaryEntity)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Primary Entity of", sourceName, sourcePrimaryEntity, targetPrimaryEntity);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // StageCategory
            var sourceCategory = sourceStage.GetAttributeValue<OptionSetValue>("stagecategory")?.Value ?? -1;
            // A missing category becomes -1 on either side, so two missing categories match, while
            // a category on only one side (for example 0 against -1) gives a warning.
            var targetCategory = targetStage.GetAttributeValue<OptionSetValue>("stagecategory")?.Value ?? -1;
            if (sourceCategory != targetCategory)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Category of", sourceName, sourceCategory, targetCategory);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        #region Schema

        /// <summary>
        /// Walks each source entity, skips excluded ones, resolves target names through
        /// EntityMappings and compares the entity against every target entity with each resolved
        /// name. A resolved name that is missing in the target is an error on the organization
        /// node.
        /// </summary>
        public DifferenceInformation CompareSchema(EntityMetadata[] sourceMetadata, EntityMetadata[] targetMetadata)
        {
            Tracing.Trace("Start");
            Tracing.Trace(sourceMetadata);
            Tracing.Trace(targetMetadata);

            _compareMetadataTracker.Status = ProcessStatus.Running;

            EntityProgressTracker.Status = ProcessStatus.Running;

            _compareMetadataTracker.Total = sourceMetadata.Length;

            var diff = new DifferenceInformation("Organization");

            // A lookup rather than a dictionary, so several target items with the same logical
            // name are each compared, and missing names can be tested with Contains.
            var targetMetadataLookup = targetMetadata.ToLookup(item => item.LogicalName, item => item);

            foreach (var sourceMetadataRecord in sourceMetadata)
            {
                Tracing.Trace(sourceMetadataRecord);
                var sourceEntityInformation = EntityInformationCollection.Source[sourceMetadataRecord.LogicalName];
                // An entity with no information entry counts as excluded, because null falls back
                // to true.
                if (sourceEntityInformation?.IsExcluded ?? true)
                {
                    Tracing.Trace($"Entity {sourceMetadataRecord.LogicalName} is excluded -> skip", 2, TracingCategory.Controllflow);
                    _compareMetadataTracker.IncrementCurrent(1);
                    continue;
                }

                List<string> mappedEntityNames;
                // One source entity may map to several target entities: a mapping a to {b, c}
                // gives two comparisons of a's metadata, one against b and one against c. Without
                // a mapping the entity is compared against its own name.
                if (Config.Configuration.EntityMappings.Contains(sourceMetadataRecord.LogicalName))
                {

                    mappedEntityNames = Config.Configuration.EntityMappings[sourceMetadataRecord.LogicalName].ToList();
                }
                else
                {
                    mappedEntityNames = new List<string> { sourceMetadataRecord.LogicalName };
                }

                foreach (var mappedSourceEntityName in mappedEntityNames)
                {
                    // Missing target entities are reported but do not advance the progress
                    // counter.
                    if (!targetMetadataLookup.Contains(mappedSourceEntityName))
                    {
                        var errorMessage = $"Entity '{mappedSourceEntityName}' not found in Target CRM.";
                        diff.AddError(errorMessage);
                        Tracing.Trace(errorMessage, 1, TracingCategory.Error);
                        continue;
                    }

                    foreach (var targetMetadataRecord in targetMetadataLookup[mappedSourceEntityName])
                    {
                        diff.AddChild(CompareEntity(sourceMetadataRecord,
                                                    targetMetadataRecord));

                        // Progress advances once for each compared source and target pair.
                        _compareMetadataTracker.IncrementCurrent(1);
                    }

                }
            }
            _compareMetadataTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Builds the node for one entity pair from the attribute comparison, the N:1 relationship
        /// comparison and, when their conditions hold, the N:N and access team comparisons.
        /// </summary>
        public DifferenceInformation CompareEntity(EntityMetadata source, EntityMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation(source.LogicalName, target.LogicalName);

            diff.AddChild(CompareAttributeCollection(source, target));
            // ManyToOneRelationships are passed, so the relationships checked are those where this
            // entity holds the lookup attribute.
            diff.AddChild(CompareOneToManyRelationships(source.ManyToOneRelationships, source.LogicalName, target.ManyToOneRelationships, target.LogicalName));
            // N:N relationships are compared only when the entity keeps its logical name in the
            // target.
            if (source.LogicalName == target.LogicalName)
            {
                diff.AddChild(CompareManyToManyRelationships(source.ManyToManyRelationships, target.ManyToManyRelationships));
            }
            // The access team check needs the teamtemplate entity to be known and not excluded,
            // and the source team entity must have a teamtype attribute; SourceMetadata is scanned
            // again for every entity pair.
            var sourceEntityInformation = EntityInformationCollection.Source["teamtemplate"];
            var sourceEntityExcluded = sourceEntityInformation?.IsExcluded ?? true;
            if (!sourceEntityExcluded &&
                SourceMetadata.Where(item => item.LogicalName == "team")
                              .Any(a => a.Attributes?.Any(attribute => attribute.LogicalName == "teamtype") ?? false))
            {
                diff.AddChild(CompareAccessTeam(source, target));
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Compares each readable, customizable source attribute with its mapped target attribute.
        /// The filter keeps non-virtual attributes plus multi-select picklists, which report as
        /// virtual. The skip rules below are tested in order, and the first one that matches ends
        /// work on that attribute.
        /// </summary>
        public DifferenceInformation CompareAttributeCollection(EntityMetadata source, EntityMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Attributes");

            foreach (var attributeMetadata in source.Attributes.Where(a =>
                                                                           (a.AttributeType !=
                                                                           AttributeTypeCode.Virtual || a is MultiSelectPicklistAttributeMetadata) &&
                                                                           a.IsCustomizable.Value &&
                                                                           a.IsValidForRead.GetValueOrDefault(false)))
            {
                Tracing.Trace(attributeMetadata);

                // For an entity mapped to a different name that has an attribute mapping list,
                // attributes absent from that list are skipped rather than reported as missing.
                if ((source.LogicalName != target.LogicalName) &&
                    (Config.Configuration.AttributeMappings.Contains((source.LogicalName, target.LogicalName))) &&
                    (Config.Configuration.AttributeMappings[(source.LogicalName, target.LogicalName)].All(item => item.SourceAttributeName != attributeMetadata.LogicalName)))
                {
                    Tracing.Trace($"Attribute {attributeMetadata.LogicalName} is not mapped in mapped Entity -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                // The attribute name is lowercased before the exclusion lookup; a missing entity
                // information entry also skips the attribute.
                if (EntityInformationCollection.Source[attributeMetadata.EntityLogicalName]?.ExcludedAttributes.Contains(attributeMetadata.LogicalName.ToLowerInvariant()) ?? true)
                {
                    Tracing.Trace($"Attribute {attributeMetadata.LogicalName} is on exclude-List -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                // Attributes derived from another attribute (AttributeOf set) are skipped when
                // their parent attribute is excluded; here AttributeOf is looked up without
                // lowercasing.
                if (!string.IsNullOrWhiteSpace(attributeMetadata.AttributeOf) && (EntityInformationCollection.Source[attributeMetadata.EntityLogicalName]?.ExcludedAttributes.Contains(attributeMetadata.AttributeOf) ?? true))
                {
                    Tracing.Trace($"Attribute {attributeMetadata.LogicalName} is on exclude-List -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                // The entity information entry is non-null here, since the first exclusion test
                // skips the attribute when it is null; attributes listed as differing between CRM
                // versions are skipped.
                if (EntityInformationCollection.Source[attributeMetadata.EntityLogicalName].VersionDifferentAttributes.Contains(attributeMetadata.LogicalName))
                {
                    Tracing.Trace($"Attribute {attributeMetadata.LogicalName} was skipped due to version differences", 3, TracingCategory.Controllflow);
                    continue;
                }

                // Returns the configured target attribute name; the trace below fires only when it
                // differs from the source name.
                var targetAttributeName = Config.Configuration.MapAttribute(source.LogicalName, target.LogicalName, attributeMetadata.LogicalName, true);
                if (targetAttributeName != attributeMetadata.LogicalName)
                {
                    Tracing.Trace($"Attribute {attributeMetadata.LogicalName} is mapped to {targetAttributeName}", 3, TracingCategory.Values | TracingCategory.Controllflow);
                }
                // This node is added to the result only for a missing target attribute or a type
                // mismatch; otherwise the node from a converter or from CompareAttributeMetadata
                // is added instead.
                var attributeDiff = new DifferenceInformation(attributeMetadata.LogicalName, targetAttributeName);
                // Target attributes are found by exact, case-sensitive logical name.
                var targetAttribute = target.Attributes.FirstOrDefault(a => a.LogicalName == targetAttributeName);
                Tracing.Trace(targetAttribute);
                if (targetAttribute == null)
                {
                    var errorMessage = $"Attribute {targetAttributeName} was not found in target CRM";
                    attributeDiff.AddError(errorMessage);
                    diff.AddChild(attributeDiff);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                    continue;
                }

                // If an attribute is not valid for create OR update it should be skipped
                if (!targetAttribute.IsValidForCreate.GetValueOrDefault(false) && !targetAttribute.IsValidForUpdate.GetValueOrDefault(false))
                {
                    Tracing.Trace($"Attribute {targetAttributeName} is neither valid for create nor updat in target CRM -> skipped.", 3, TracingCategory.Values | TracingCategory.Controllflow);
                    continue;
                }


                // check if attributes have ValueConverter for converting values from one Attribute Type to another
                // if a MetadataComparor method is provided, we'll skip the rest of this methods and use that method only
                if (Config.Configuration.ValueConverters.Contains((source.LogicalName, target.LogicalName)))
                {
                    // Only the first converter declared for this source attribute counts; when it
                    // has a MetadataComparor, that comparer replaces the type check and all
                    // type-specific comparisons.
                    var valueConverter = Config.Configuration.ValueConverters[(source.LogicalName, target.LogicalName)].FirstOrDefault(
                        converter =>
                        {
                                    return converter.SourceAttributeName == attributeMetadata.LogicalName;
                        });

                    if (valueConverter != null && valueConverter.MetadataComparor != null)
                    {
                        Tracing.Trace($"Attribute has ValueConverter. Using MetadataComparor of converter.", 3, TracingCategory.Values | TracingCategory.Controllflow);
                        diff.AddChild(valueConverter.MetadataComparor(attributeMetadata, targetAttribute, this.Tracing));
                        continue;
                    }
                }


                // The runtime metadata classes must match exactly, so the casts in
                // CompareAttributeMetadata receive two objects of the same class.
                if (attributeMetadata.GetType() != targetAttribute.GetType())
                {
                    var errorMessage = $"Type mismatch. Source: {attributeMetadata.GetType().Name} Target: {targetAttribute.GetType().Name}";
                    attributeDiff.AddError(errorMessage);
                    diff.AddChild(attributeDiff);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                    continue;
                }

                diff.AddChild(CompareAttributeMetadata(
                    attributeMetadata,
                    targetAttribute));
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Checks the N:1 relationships of an entity pair. Excluded schema names, unmapped or
        /// excluded lookup attributes and excluded referenced entities are skipped, and for
        /// unmapped entities so are non-custom relationships. The remaining ones are matched in the
        /// target by schema name, or by referencing attribute and referenced entity when mapping is
        /// involved.
        /// </summary>
        public DifferenceInformation CompareOneToManyRelationships(OneToManyRelationshipMetadata[] source, string sourceEntityName, OneToManyRelationshipMetadata[] target, string targetEntityName)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Relationships (1:n/n:1)");

            foreach (var sourceRelationship in source)
            {
                Tracing.Trace(sourceRelationship);
                // The lowercased relationship schema name is looked up in the entity exclusion
                // list.
                if (Config.Configuration.ExcludedEntities.Contains(sourceRelationship
                                                                       .SchemaName
                                                                       .ToLowerInvariant()))
                {
                    Tracing.Trace($"Relationship {sourceRelationship.SchemaName} is on exclude-List -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }
                var sourceAttributeName = sourceRelationship.ReferencingAttribute.ToLowerInvariant();

                if ((sourceEntityName != targetEntityName) &&
                    (Config.Configuration.AttributeMappings.Contains((sourceEntityName, targetEntityName))) &&
                    (Config.Configuration.AttributeMappings[(sourceEntityName, targetEntityName)].All(item => item.SourceAttributeName != sourceAttributeName)))
                {
                    Tracing.Trace($"Attribute {sourceAttributeName} is not mapped in mapped Entity -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                // As elsewhere, a missing entity information entry counts as excluded.
                if (EntityInformationCollection.Source[sourceEntityName]?.ExcludedAttributes.Contains(sourceAttributeName) ?? true)
                {
                    Tracing.Trace($"Attribute {sourceAttributeName} of Relationship {sourceRelationship.SchemaName} is on exclude-List -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                if (EntityInformationCollection.Source[sourceRelationship.ReferencedEntity]?.IsExcluded ?? true)
                {
                    Tracing.Trace($"Entity {sourceRelationship.ReferencedEntity} is excluded for relationship {sourceRelationship.SchemaName} -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                // System relationships are skipped only when the entity keeps its name; for
                // entities mapped to another name they are still compared.
                if (!(sourceRelationship.IsCustomRelationship ?? false) && (sourceEntityName == targetEntityName))
                {
                    Tracing.Trace($"Attribute {sourceRelationship.SchemaName} is not a custom Relationship -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                var targetAttributeName = Config.Configuration.MapAttribute(sourceEntityName, targetEntityName, sourceAttributeName, true);
                // Mapping applies when either the entity or the lookup attribute name changes.
                // Example: entity a with attribute x mapped to a and x gives false and matching by
                // schema name; a to b, or x to y, gives true and matching by attribute and
                // referenced entity.
                var attributesNeedMapping = sourceEntityName != targetEntityName || sourceAttributeName != targetAttributeName;
                OneToManyRelationshipMetadata targetRelationship;

                if (!attributesNeedMapping)
                {
                    targetRelationship = target.FirstOrDefault(r => string.Equals(r.SchemaName, sourceRelationship.SchemaName, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // The referenced entity may map to several target names; a target relationship
                    // matches if its referenced entity equals any of them, ignoring case.
                    var targetRelationshipReferencedEntities = Config.Configuration.MapEntity(sourceRelationship.ReferencedEntity).ToList();

                    targetRelationship = target.FirstOrDefault(relationShip => string.Equals(relationShip.ReferencingAttribute, targetAttributeName, StringComparison.OrdinalIgnoreCase)
                                                                               && targetRelationshipReferencedEntities.Any(targetRelationshipReferencedEntitiy => string.Equals(relationShip.ReferencedEntity, targetRelationshipReferencedEntitiy, StringComparison.OrdinalIgnoreCase)));
                }

                if (targetRelationship == null)
                {
                    var errorMessage = $"Relationship {sourceRelationship.SchemaName} was not found in the target CRM";
                    diff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                    continue;
                }

                diff.AddChild(CompareOneToManyRelationship(
                    sourceRelationship,
                    targetRelationship,
                    attributesNeedMapping));
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Matches N:N relationships by lowercased schema name after applying the first configured
        /// relationship mapping. The target lookup runs before the exclusion test, so it also runs
        /// for relationships that are then skipped.
        /// </summary>
        public DifferenceInformation CompareManyToManyRelationships(ManyToManyRelationshipMetadata[] source, ManyToManyRelationshipMetadata[] target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Many To Many relationships");

            foreach (var sourceRelationship in source)
            {
                Tracing.Trace(sourceRelationship);
                var sourceRelationshipSchemaName = sourceRelationship.SchemaName.ToLowerInvariant();
                Tracing.Trace(sourceRelationshipSchemaName);
                var mappedSourceRelationshipSchemaName = sourceRelationshipSchemaName;
                // Only the first mapped name is used, even if the mapping lists several.
                if (Config.Configuration.RelationShipMappings.Contains(sourceRelationshipSchemaName))
                {
                    mappedSourceRelationshipSchemaName = Config.Configuration.RelationShipMappings[sourceRelationshipSchemaName].FirstOrDefault();
                }
                Tracing.Trace(mappedSourceRelationshipSchemaName);

                var targetRelationship = target.FirstOrDefault(r => r.SchemaName.ToLowerInvariant() == mappedSourceRelationshipSchemaName);
                Tracing.Trace(targetRelationship);
                // Unlike the N:1 checks, a missing entity information entry here means not
                // excluded (null falls back to false), so unknown intersect entities are still
                // compared.
                if (Config.Configuration.ExcludedEntities.Contains(sourceRelationship.IntersectEntityName) || (EntityInformationCollection.Source[sourceRelationship.IntersectEntityName]?.IsExcluded ?? false))
                {
                    Tracing.Trace($"N:N Relationships {sourceRelationship.SchemaName} is on exclude-List -> skip", 3, TracingCategory.Controllflow);
                    continue;
                }

                if (targetRelationship == null)
                {
                    var errorMessage = $"Relationship {sourceRelationship.SchemaName} is not in the target CRM";
                    diff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                    continue;
                }

                diff.AddChild(CompareManyToManyRelationship(
                             sourceRelationship,
                             targetRelationship));
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Dispatches on the source AttributeType and merges the type-specific node into a node
        /// named after the attribute pair.
        /// </summary>
        public DifferenceInformation CompareAttributeMetadata(AttributeMetadata source, AttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation(source.LogicalName, target.LogicalName);

            switch (source.AttributeType)
            {
                case AttributeTypeCode.Double:
                {
                    diff = DifferenceInformation.Merge(diff, CompareDoubleAttribute(
                                                   (DoubleAttributeMetadata) source,
                                                   (DoubleAttributeMetadata) target));
                }
                    break;

                case AttributeTypeCode.BigInt:
                {
                    diff = DifferenceInformation.Merge(diff, CompareBigIntAttribute(
                                                   (BigIntAttributeMetadata) source,
                                                   (BigIntAttributeMetadata) target));
                }
                    break;
                case AttributeTypeCode.Decimal:
                {
                    diff = DifferenceInformation.Merge(diff, CompareDecimalAttribute(
                                                   (DecimalAttributeMetadata) source,
                                                   (DecimalAttributeMetadata) target));
                }
                    break;
                case AttributeTypeCode.Integer:
                {
                    diff = DifferenceInformation.Merge(diff, CompareIntegerAttribute(
                                                   (IntegerAttributeMetadata) source,
                                                   (IntegerAttributeMetadata) target));
                }
                    break;

                case AttributeTypeCode.Money:
                {
                    diff = DifferenceInformation.Merge(diff, CompareMoneyAttribute(
                                                   (MoneyAttributeMetadata) source,
                                                   (MoneyAttributeMetadata) target));
                }
                    break;

                // Customer attributes share the lookup metadata class, so both type codes use one
                // comparison.
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                {
                    diff = DifferenceInformation.Merge(diff, CompareLookupAttribute(
                                                   (LookupAttributeMetadata) source,
                                                   (LookupAttributeMetadata) target));
                }
                    break;

                // Multi select picklists are reported as Virtual but are compared like option sets
                case AttributeTypeCode.Virtual when source is MultiSelectPicklistAttributeMetadata:
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.Status:
                {
                    diff = DifferenceInformation.Merge(diff, CompareOptionAttribute(
                                                   (EnumAttributeMetadata) source,
                                                   (EnumAttributeMetadata) target));

                }
                    break;

                case AttributeTypeCode.Memo:
                {
                    diff = DifferenceInformation.Merge(diff, CompareMemoAttribute(
                                                   (MemoAttributeMetadata) source,
                                                   (MemoAttributeMetadata) target));
                }
                    break;

                case AttributeTypeCode.String:
                {
                    diff = DifferenceInformation.Merge(diff, CompareStringAttribute(
                                                   (StringAttributeMetadata) source,
                                                   (StringAttributeMetadata) target));
                }
                    break;

                case AttributeTypeCode.DateTime:
                {
                    diff = DifferenceInformation.Merge(diff, CompareDatetTimeAttribute(
                                                   (DateTimeAttributeMetadata) source,
                                                   (DateTimeAttributeMetadata) target));
                }
                    break;

                // Plain virtual attributes reach this case because the guarded Virtual case above
                // only takes multi-select picklists; the guarded case must stay above this one.
                case AttributeTypeCode.Virtual:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.PartyList:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Uniqueidentifier:
                case AttributeTypeCode.CalendarRules: 
                case AttributeTypeCode.ManagedProperty:
                case AttributeTypeCode.EntityName:
                    Tracing.Trace($"Attribute {source.LogicalName} was excluded from metadata comparison for having type {source.AttributeType}", 3, TracingCategory.Controllflow);
                    break;

                // Types not listed, such as Boolean, produce only the empty node created above.
                default:
                    break;
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Compares one N:1 relationship pair. Referenced entity and referenced attribute are
        /// always checked through the mappings. The referencing entity and attribute are compared
        /// directly only when mapped is false, because a mapped pair was already located through
        /// its mapped attribute.
        /// </summary>
        public DifferenceInformation CompareOneToManyRelationship(OneToManyRelationshipMetadata source, OneToManyRelationshipMetadata target, bool mapped)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation(source.SchemaName, target.SchemaName);

            var mappedReferencedEntityLogicalNames = Config.Configuration.MapEntity(source.ReferencedEntity).ToList();
            // Example: if the source references a and MapEntity(a) yields {a}, a target
            // relationship referencing b is an error.
            if (!mappedReferencedEntityLogicalNames.Contains(target.ReferencedEntity))
            {
                var errorMessage = string.Format(DifferentFormatierung, "Referenced Entity of", source.SchemaName, source.ReferencedEntity, target.ReferencedEntity);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // The referenced attribute is mapped between the source and target referenced entities
            // before it is compared.
            var targetReferencedAttribute = Config.Configuration.MapAttribute(source.ReferencedEntity, target.ReferencedEntity, source.ReferencedAttribute, true);
            if (targetReferencedAttribute != target.ReferencedAttribute)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Referenced Attribute of", source.SchemaName, source.ReferencedAttribute, target.ReferencedAttribute);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (!mapped)
            {
                if (source.ReferencingEntity != target.ReferencingEntity)
                {
                    var errorMessage = string.Format(DifferentFormatierung, "Referencing Entity of", source.SchemaName, source.ReferencingEntity, target.ReferencingEntity);
                    diff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                }

                if (source.ReferencingAttribute != target.ReferencingAttribute)
                {
                    var errorMessage = string.Format(DifferentFormatierung, "Referencing Attribute of", source.SchemaName, source.ReferencingAttribute, target.ReferencingAttribute);
                    diff.AddError(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                }
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        /// <summary>
        /// Compares one N:N relationship pair, and returns an empty node when the intersect entity
        /// is excluded, using the same test as CompareManyToManyRelationships.
        /// </summary>
        public DifferenceInformation CompareManyToManyRelationship(ManyToManyRelationshipMetadata source, ManyToManyRelationshipMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation(source.SchemaName, target.SchemaName);

            if (Config.Configuration.ExcludedEntities.Contains(source.IntersectEntityName) || (EntityInformationCollection.Source[source.IntersectEntityName]?.IsExcluded ?? false))
            {
                Tracing.Trace(diff);
                Tracing.Trace($"End - Intersect entity {source.IntersectEntityName} of {source.SchemaName} is excluded in entities");
                return diff;
            }

            var mappedEntity1LogicalNames = Config.Configuration.MapEntity(source.Entity1LogicalName).ToList();
            Tracing.Trace(mappedEntity1LogicalNames);
            // Side order is ignored, so each mapped source entity may appear as either target
            // entity. Example: source (a, b) against target (b, a) passes both checks.
            if (mappedEntity1LogicalNames.All(mappedEntity1LogicalName => target.Entity1LogicalName != mappedEntity1LogicalName && target.Entity2LogicalName != mappedEntity1LogicalName))
            {
                // When the schema names differ, the label joins them with '-'; the source slot
                // lists all mapped names separated by "; ".
                var errorMessage = string.Format(DifferentFormatierung, "First Entity in Relationship", source.SchemaName == target.SchemaName ? source.SchemaName : source.SchemaName + "-" + target.SchemaName, string.Join("; ", mappedEntity1LogicalNames), target.Entity1LogicalName);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            var mappedEntity2LogicalNames = Config.Configuration.MapEntity(source.Entity2LogicalName).ToList();
            Tracing.Trace(mappedEntity2LogicalNames);
            if (mappedEntity2LogicalNames.All(mappedEntity2LogicalName => target.Entity2LogicalName != mappedEntity2LogicalName && target.Entity1LogicalName != mappedEntity2LogicalName))
            {
                var errorMessage = string.Format(DifferentFormatierung, "Second Entity in Relationship", source.SchemaName == target.SchemaName ? source.SchemaName : source.SchemaName + "-" + target.SchemaName, string.Join("; ", mappedEntity2LogicalNames), target.Entity2LogicalName);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // Intersect attributes are checked only when the entity name on that side is
            // unchanged, and either target intersect attribute is accepted so that swapped sides
            // still pass.
            if (source.Entity1LogicalName == target.Entity1LogicalName && source.Entity1IntersectAttribute != target.Entity1IntersectAttribute && source.Entity1IntersectAttribute != target.Entity2IntersectAttribute)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Intersect attribute of first Entity in  Relationship", source.SchemaName, source.Entity1IntersectAttribute, target.Entity1IntersectAttribute);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.Entity2LogicalName == target.Entity2LogicalName && source.Entity2IntersectAttribute != target.Entity2IntersectAttribute && source.Entity2IntersectAttribute != target.Entity1IntersectAttribute)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Intersect attribute of second Entity in Relationship", source.SchemaName, source.Entity2IntersectAttribute, target.Entity2IntersectAttribute);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // The intersect entity name is compared only for relationships with identical schema
            // names.
            if (source.SchemaName == target.SchemaName && source.IntersectEntityName != target.IntersectEntityName)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Intersect entity is different for Relationship", source.SchemaName, source.IntersectEntityName, target.IntersectEntityName);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (DateTime)
        // A source without DateTime Behavior counts as User Local
        public DifferenceInformation CompareDatetTimeAttribute(DateTimeAttributeMetadata source,
            DateTimeAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("DateTime");

            // Only the source is defaulted to UserLocal; the target behavior is compared as
            // returned, and the message shows the raw source value, which is empty when the source
            // had none.
            var sourceBehavior = source.DateTimeBehavior ?? DateTimeBehavior.UserLocal;

            if (sourceBehavior != target.DateTimeBehavior)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "different DateTime Behavior settings in source and target system ", source.LogicalName, source.DateTimeBehavior?.Value, target.DateTimeBehavior?.Value);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (Double)
        public DifferenceInformation CompareDoubleAttribute(DoubleAttributeMetadata source,
            DoubleAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            // Every check here is a warning: a narrower target range or lower precision is
            // reported, and a wider one is accepted. Example: source MaxValue 1000 against target
            // 500 gives one warning; 500 against 1000 gives none.
            var diff = new DifferenceInformation("Double");

            if (source.MaxValue > target.MaxValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Maximum is bigger in source system for attribute", source.LogicalName, source.MaxValue, target.MaxValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.MinValue < target.MinValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Minimum is smaller in source system for attribute", source.LogicalName, source.MinValue, target.MinValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // Precision counts decimal places, so a higher source precision means digits may be
            // cut off in the target.
            if (source.Precision > target.Precision)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Possible Loss of Precision in target System on attribute", source.LogicalName, source.Precision, target.Precision);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        //Compares a source and a target attribute (BigInt)
        public DifferenceInformation CompareBigIntAttribute(BigIntAttributeMetadata source,
            BigIntAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("BigInt");

            // Same range rule as the double comparison, without a precision check.
            if (source.MaxValue > target.MaxValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Maximum is bigger in source system for attribute", source.LogicalName, source.MaxValue, target.MaxValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.MinValue < target.MinValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Minimum is smaller in source system for attribute", source.LogicalName, source.MinValue, target.MinValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        //Compares a source and a target attribute (Decimal)
        public DifferenceInformation CompareDecimalAttribute(DecimalAttributeMetadata source,
            DecimalAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            // Same range and precision warnings as the double comparison.
            var diff = new DifferenceInformation("Decimal");

            if (source.MaxValue > target.MaxValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Maximum is bigger in source system for attribute", source.LogicalName, source.MaxValue, target.MaxValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.MinValue < target.MinValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Minimum is smaller in source system for attribute", source.LogicalName, source.MinValue, target.MinValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.Precision > target.Precision)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Possible Loss of Precision in target System on attribute", source.LogicalName, source.Precision, target.Precision);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (Integer)
        // Minimum and maximum are only compared for plain numbers
        public DifferenceInformation CompareIntegerAttribute(IntegerAttributeMetadata source,
            IntegerAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Integer");


            // A format mismatch is a warning for every format.
            if (source.Format != target.Format)
            {
                var errorMessage = string.Format(DifferentFormatierung, "Format of attribute", source.LogicalName, source.Format, target.Format);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // The range check runs only for plain numbers; other formats such as duration or
            // language codes skip it.
            if (source.Format == IntegerFormat.None)
            {
                if (source.MaxValue > target.MaxValue)
                {
                    var errorMessage = string.Format(DetailDifferentFormatierung, "Maximum is bigger in source system for attribute", source.LogicalName, source.MaxValue, target.MaxValue);
                    diff.AddWarning(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                }

                if (source.MinValue < target.MinValue)
                {
                    var errorMessage = string.Format(DetailDifferentFormatierung, "Minimum is smaller in source system for attribute", source.LogicalName, source.MinValue, target.MinValue);
                    diff.AddWarning(errorMessage);
                    Tracing.Trace(errorMessage, 3, TracingCategory.Error);
                }
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (Money)
        public DifferenceInformation CompareMoneyAttribute(MoneyAttributeMetadata source,
            MoneyAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Money");

            // Same range and precision warnings as the double and decimal comparisons.
            if (source.MaxValue > target.MaxValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Maximum is bigger in source system for attribute", source.LogicalName, source.MaxValue, target.MaxValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.MinValue < target.MinValue)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Minimum is smaller in source system for attribute", source.LogicalName, source.MinValue, target.MinValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            if (source.Precision > target.Precision)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Possible Loss of Precision in target System on attribute", source.LogicalName, source.Precision, target.Precision);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (Optionset)
        // Using helperfunction
        // CompareOptionSet
        public DifferenceInformation CompareOptionAttribute(EnumAttributeMetadata source,
            EnumAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Optionset");

            // A missing default value counts as -1 on both sides, so two missing defaults match.
            if ((source.DefaultFormValue ?? -1) != (target.DefaultFormValue ?? -1))
            {
                var errorMessage = string.Format(DifferentFormatierung, "Default Form Value for", source.LogicalName, source.DefaultFormValue, target.DefaultFormValue);
                diff.AddWarning(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // The option values themselves are compared in a child node.
            diff.AddChild(CompareOptionSet(source.OptionSet, target.OptionSet));

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target attribute (Memo)
        // MaxLength not smaller as in source system
        public DifferenceInformation CompareMemoAttribute(MemoAttributeMetadata source,
            MemoAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Memo");

            // A shorter target length is an error, not a warning like the numeric range checks.
            // Example: source 4000 against target 2000 gives one error.
            if (source.MaxLength > target.MaxLength)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Length in target system is lower than in source on attribute", source.LogicalName, source.MaxLength, target.MaxLength);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // A format difference is only traced and not added to diff, so it never changes the
            // stopping point.
            if (source.Format != target.Format)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Source and target have different format on attribute", source.LogicalName, source.Format, target.Format);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        //Compares a source and a target attribute (String)
        // MaxLength not smaller as in source system
        public DifferenceInformation CompareStringAttribute(StringAttributeMetadata source,
            StringAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("String");

            // As with memo attributes, a shorter target length is an error.
            if (source.MaxLength > target.MaxLength)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Length in target system is lower than in source on attribute", source.LogicalName, source.MaxLength, target.MaxLength);
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            // Like the memo check, a format difference only reaches the trace.
            if (source.Format != target.Format)
            {
                var errorMessage = string.Format(DetailDifferentFormatierung, "Source and target have different format on attribute", source.LogicalName, source.Format, target.Format);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        // Compares a source and a target OptionsetMetadata
        // Checks if Values are available in target system
        public DifferenceInformation CompareOptionSet(OptionSetMetadata source,
            OptionSetMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Options");

            // If exactly one option set is null, that is an error; two nulls compare equal and
            // give an empty node.
            if ((source == null) || (target == null))
            {
                if (source != target)
                {
                    diff.AddError("One Optionset has no Values");
                }
                Tracing.Trace(diff);
                Tracing.Trace("End - One or both Values are null");
                return diff;
            }

            // Only numeric values are compared, not labels, and extra target options are ignored.
            // Example: source {1, 2, 3} against target {1, 3} gives one error, for 2.
            foreach (var sourceOptionValue in source.Options.Select(option => option.Value))
            {
                if (target.Options.Any(targetOption => sourceOptionValue == targetOption.Value)) continue;

                var errorMessage = $"Missing Option in Optionset {source.Name}. Does not contain valid Option for Value: {sourceOptionValue}";
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }

        //Compares a source and a target Entity
        //Checks for different access team
        public DifferenceInformation CompareAccessTeam(EntityMetadata source,
            EntityMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("AccessTeam");

            // Any difference in the AutoCreateAccessTeams flag, including set against unset, is an
            // error.
            if (source.AutoCreateAccessTeams != target.AutoCreateAccessTeams)
            {
                diff.AddError("Different Access Team Settings");
                Tracing.Trace("Different Access Team Settings", 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }
        #endregion

        private void WriteDifferenceInformation(DifferenceInformation information)
        {
            Tracing.Trace("Start");
            // The report always goes to the same file name in the log folder; CreateText replaces
            // any earlier report.
            var filePath = Path.Combine(LogFolder.Path, "Metadata differences.txt");
            Tracing.Trace(filePath);

            var stream = File.CreateText(filePath);
            stream.AutoFlush = true;
            // The write is started without being awaited, and the continuation disposes the writer
            // once it finishes, so this method returns before the file is complete.
            _ = stream.WriteAsync(information.ToString()).ContinueWith(_ => stream.Dispose());

            Tracing.Trace("End");
        }
    }
}
