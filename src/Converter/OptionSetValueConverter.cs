/*
 * Translates option-set values between source and target systems using source/target pairs read
 * from XML, and checks the two option sets for compatibility. The constructor builds lookups in
 * both directions. -1 serves as a placeholder for "no value": a source -1 pair lets an empty
 * source map to a target value, and negative target values are dropped. Convert collects the
 * incoming single or multi-select values and maps them through MapValues. It then asks the context
 * for the target attribute's metadata to decide whether to return a collection or a single value.
 * ToXml writes the pairs back in the same Value element form that the constructor reads.
 */
using CsvLib;
using CompareMetadata = CrmToOnline.Processes.CompareMetadata;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CrmToOnline.Converter
{
    public class OptionSetValueConverter : ConverterBase
    {
        /// <summary>
        /// Maps each source value to every target value it is paired with; a key repeated in
        /// several pairs gives several targets.
        /// </summary>
        private readonly ILookup<int, int> _valueMappingSourceTarget;
        /// <summary>
        /// Holds the same pairs keyed the other way round; only ReverseMapValues reads it.
        /// </summary>
        private readonly ILookup<int, int> _valueMappingTargetSource;

        public OptionSetValueConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName, XElement configXml) : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
            // Assigned here because the property is getter-only with no initializer, and the
            // comparer is an instance method that reads the mappings.
            this.MetadataComparor = OptionSetMetadataComparor;

            var mappings = new List<(int,int)>();

            // Each Value element needs integer source and target attributes; e.g. source="1"
            // target="5" adds the pair (1, 5). A missing or non-numeric attribute aborts
            // construction.
            foreach (var element in configXml.Elements("Value"))
            {
                if (!int.TryParse(element.Attribute("source")?.Value, out var source) || !int.TryParse(element.Attribute("target")?.Value, out var target))
                {
                    throw new InvalidOperationException($"Could not parse OptionSetValueMapping {element}");
                }
                mappings.Add((source, target));
            }

            // ToLookup keeps duplicate pairs, so a repeated pair yields the same target twice;
            // Convert later removes such repeats with Distinct.
            _valueMappingSourceTarget = mappings.ToLookup(item => item.Item1, item => item.Item2);
            _valueMappingTargetSource = mappings.ToLookup(item => item.Item2, item => item.Item1);

            // A source key of -1 means an empty source has a mapping, and MapValues relies on this
            // flag to substitute -1 for an empty list.
            this.CanMapNullValues = _valueMappingSourceTarget.Contains(-1);
        }

        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor { get; }

        private DifferenceInformation OptionSetMetadataComparor(AttributeMetadata source, AttributeMetadata target, CsvTracing tracing)
        {
            var diff = new DifferenceInformation(source.LogicalName, target.LogicalName);
            // Both sides must be enum metadata, such as picklists or multi-select picklists. On a
            // mismatch the method returns only a warning, without comparing options.
            if (!(source is EnumAttributeMetadata sourceMetadata))
            {
                    var message = $"Source AttributeMetadata is not EnumAttributeMetadata. {source.LogicalName} Source-Type: {source.GetType().Name}";
                    diff.AddWarning(message);
                    tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(OptionSetMetadataComparor));
                    return diff;
            }

            if (!(target is EnumAttributeMetadata targetMetadata))
            {
                var message = $"Target AttributeMetadata is not EnumAttributeMetadata. {target.LogicalName} Target-Type: {target.GetType().Name}";
                diff.AddWarning(message);
                tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(OptionSetMetadataComparor));
                return diff;
            }
            
            // Null defaults are treated as -1, so two null defaults match. For example, a source
            // null against a target of 1 compares -1 with 1 and warns.
            if ((sourceMetadata.DefaultFormValue ?? -1) != (targetMetadata.DefaultFormValue ?? -1))
            {
                var message = $"Default Form Value for {sourceMetadata.LogicalName} is different. Source: {sourceMetadata.DefaultFormValue} Target: {targetMetadata.DefaultFormValue}";
                diff.AddWarning(message);
                tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(OptionSetMetadataComparor));
            }
            // Option mismatches are collected in a child difference named Options and are recorded
            // as errors, unlike the warnings above.
            diff.AddChild(CompareOptionSet(sourceMetadata.OptionSet, targetMetadata.OptionSet, tracing));
            return diff;
        }

        private DifferenceInformation CompareOptionSet(OptionSetMetadata source, OptionSetMetadata target, CsvTracing tracing)
        {
            tracing.Trace("Start", TracingLevel.Verbose, TracingCategory.Timing, nameof(CompareMetadata.CompareSchema), null, nameof(CompareOptionSet));
            tracing.Trace(nameof(source), TracingLevel.Values, TracingCategory.Parameters, nameof(CompareMetadata.CompareSchema), source, nameof(CompareOptionSet));
            tracing.Trace(nameof(target), TracingLevel.Values, TracingCategory.Parameters, nameof(CompareMetadata.CompareSchema), target, nameof(CompareOptionSet));

            var diff = new DifferenceInformation("Options", null);

            // A missing source option set is an error only when the target has options; when both
            // are missing, the result is an empty difference.
            if (source == null)
            {
                if (target != null)
                {
                    diff.AddError("Source Optionset has no Values");
                }

                tracing.Trace(nameof(diff), TracingLevel.Values, TracingCategory.Results, nameof(CompareMetadata.CompareSchema), diff, nameof(CompareOptionSet));
                tracing.Trace($"End - One or both OptionSets have no Values", TracingLevel.Verbose, TracingCategory.Timing, nameof(CompareMetadata.CompareSchema), null, nameof(CompareOptionSet));

                return diff;
            }

            if (target == null)
            {
                diff.AddError("Target Optionset has no Values");

                tracing.Trace(nameof(diff), TracingLevel.Values, TracingCategory.Results, nameof(CompareMetadata.CompareSchema), diff, nameof(CompareOptionSet));
                tracing.Trace($"End - One or both OptionSets have no Values", TracingLevel.Verbose, TracingCategory.Timing, nameof(CompareMetadata.CompareSchema), null, nameof(CompareOptionSet));

                return diff;
            }

            foreach (var optionMetadata in source.Options)
            {
                // Options without a numeric value cannot be mapped, so they are skipped.
                if (!optionMetadata.Value.HasValue)
                    continue;

                var sourceValue = optionMetadata.Value.Value;

                // An unmapped value is expected to exist unchanged in the target; a mapping
                // replaces it with the mapping's own list of target values.
                var targetValues = new List<int> { sourceValue };
                var suffix = string.Empty;

                if (this._valueMappingSourceTarget.Contains(sourceValue))
                {
                    targetValues = this._valueMappingSourceTarget[sourceValue].ToList();
                    suffix = " mapped to " + string.Join(",", targetValues);
                }

                // The check passes only if every target value is either negative (the no-value
                // placeholder) or present in the target set. Example: source 3 mapped to 7 and -1
                // passes when the target has option 7 and fails when it does not.
                if (targetValues.All(targetValue => targetValue < 0 || target.Options.Any(targetOption => targetOption.Value == targetValue)))
                    continue;

                var message = $"Missing Option in Optionset {source.Name}. Does not contain valid Option for Value: {sourceValue}{suffix}";
                diff.AddError(message);
                tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(CompareOptionSet));
            }

            tracing.Trace(nameof(diff), TracingLevel.Values, TracingCategory.Results, nameof(CompareMetadata.CompareSchema), diff, nameof(CompareOptionSet));
            
            tracing.Trace("End", TracingLevel.Verbose, TracingCategory.Timing, nameof(CompareMetadata.CompareSchema), null, nameof(CompareOptionSet));

            return diff;
        }

        /// <summary>
        /// Lazily yields target values: unmapped values pass through, and mapped values expand to
        /// their non-negative targets, so a value mapped only to -1 disappears. Example with pairs
        /// (1,5), (1,6), (2,-1): input [1,2,3] yields 5, 6, 3.
        /// </summary>
        public IEnumerable<int> MapValues(IEnumerable<int> sourceValues)
        {
            // Copied to a list so the placeholder can be added without touching the caller's
            // sequence.
            var sourceList = sourceValues.ToList();

            if (!sourceList.Any() && this.CanMapNullValues)
            {
                // Empty List of Values (often because NULL in source system)
                sourceList.Add(-1);
            }

            foreach (var sourceValue in sourceList)
            {

                if (!this._valueMappingSourceTarget.Contains(sourceValue))
                {
                    // value is equal on both sides - nothing to map
                    yield return sourceValue;
                    // go to next source value
                    continue;
                }

                foreach (var targetValue in this._valueMappingSourceTarget[sourceValue])
                {
                    if (targetValue < 0)
                    {
                        continue;
                    }
                    yield return targetValue;
                }
            }
        }

        /// <summary>
        /// Inverse of MapValues. Any source value paired with target -1 is always yielded first,
        /// whatever the input. After that, each target value is replaced by its non-negative source
        /// values, or passed through when unmapped. Example with pairs (2,-1), (1,5): input [5,9]
        /// yields 2, 1, 9.
        /// </summary>
        public IEnumerable<int> ReverseMapValues(IEnumerable<int> targetValues)
        {
            var targetList = targetValues.ToList();

            if (this._valueMappingTargetSource.Contains(-1))
            {
                foreach (var sourceValue in this._valueMappingTargetSource[-1].Where(value => value >= 0))
                {
                    yield return sourceValue;
                }
            }

            foreach (var targetValue in targetList)
            {
                // A -1 input is dropped because the sources paired with the placeholder were
                // already yielded above.
                if (targetValue == -1)
                {
                    continue;
                }

                if (!this._valueMappingTargetSource.Contains(targetValue))
                {
                    // value is equal on both sides - nothing to map
                    yield return targetValue;
                    // go to next source value
                    continue;
                }

                foreach (var sourceValue in this._valueMappingTargetSource[targetValue].Where(value => value >= 0))
                {
                    yield return sourceValue;
                }
            }
        }

        public override async Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            // Any value other than a single or multi-select option set, including null, becomes an
            // empty list, which MapValues may turn into the -1 placeholder mapping.
            tracing?.Trace("Start", TracingLevel.Error, TracingCategory.Timing, $"{SourceEntityName}.{SourceAttributeName}-{TargetEntityName}", null, nameof(Convert));

            // get list of source Values to be mapped
            var sourceValues = value switch
            {
                OptionSetValue sourceOption => new List<int> { sourceOption.Value },
                OptionSetValueCollection sourceCollection => sourceCollection.Select(item => item.Value).ToList(),
                _ => new List<int>()
            };

            // map Value, filter dummy values for empty strings in target, distinct because the mapping can contain the target value twice and we should not set it twice
            var targetValues = MapValues(sourceValues).Where(option => option >= 0).Distinct().ToList();

            // No remaining target value returns null; this happens, for example, when the source
            // is empty without a -1 mapping, or when a value is mapped only to -1.
            if (!targetValues.Any())
            {
                tracing?.Trace("End - Result Empty", TracingLevel.Error, TracingCategory.Timing, $"{SourceEntityName}.{SourceAttributeName}-{TargetEntityName}", null, nameof(Convert));
                return null;
            }

            // The target attribute name is looked up in configuration from the source names, and
            // the fetched metadata's type decides the shape of the result.
            string targetAttributeName = Config.Configuration.MapAttribute(this.SourceEntityName, this.TargetEntityName, this.SourceAttributeName, true);
            if ((await context.GetTargetAttributeMetadata(this.TargetEntityName, targetAttributeName)).AttributeTypeName == AttributeTypeDisplayName.MultiSelectPicklistType)
            {
                tracing?.Trace("End - MultiOptionSet", TracingLevel.Error, TracingCategory.Timing, $"{SourceEntityName}.{SourceAttributeName}-{TargetEntityName}", null, nameof(Convert));
                return new OptionSetValueCollection(targetValues.Select(a => new OptionSetValue(a)).ToList());
            }

            // A single-select target cannot hold two values, e.g. source 1 mapped to both 5 and 6,
            // so the conversion fails rather than picking one.
            if (targetValues.Count > 1)
            {
                throw new InvalidOperationException("Converting Multiple values to Single OptionSetvalue");
            }

            tracing?.Trace("End - SingleOptionSet", TracingLevel.Error, TracingCategory.Timing, $"{SourceEntityName}.{SourceAttributeName}-{TargetEntityName}", null, nameof(Convert));
            return new OptionSetValue(targetValues.First());
        }

        public override XElement ToXml()
        {
            var xml = new XElement("Converter",
                                   new XAttribute("Type", ConverterType.OptionSetValue.ToString()),
                                   new XAttribute("SourceEntity", SourceEntityName),
                                   new XAttribute("SourceAttribute", SourceAttributeName),
                                   new XAttribute("TargetEntity", TargetEntityName)
                                  );

            // Flattens each lookup group back into one pair per target, so the constructor can
            // read the written XML into the same mapping; duplicate pairs are written again.
            foreach (var mapping in _valueMappingSourceTarget.SelectMany(sourceGroup => sourceGroup.Select(targetValue => (sourceGroup.Key, targetValue))))
            {
                xml.Add(new XElement("Value",
                                new XAttribute("source", mapping.Key),
                                new XAttribute("target", mapping.targetValue))
                       );
            }

            return xml;
        }
    }
}
