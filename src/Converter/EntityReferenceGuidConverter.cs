/*
 * Converts a lookup value into the bare identifier it points to. During schema comparison it
 * checks only that the source attribute is a lookup, and any target attribute type passes. Convert
 * returns the EntityReference's Id, or null for any other input. ToXml records the converter's
 * type and its entity and attribute names as a Converter element.
 */
namespace CrmToOnline.Converter
{
    using CsvLib;
    using CompareMetadata = CrmToOnline.Processes.CompareMetadata;
    using CrmToOnline.Processes;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Metadata;
    using System;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    internal class EntityReferenceGuidConverter : ConverterBase
    {
        public EntityReferenceGuidConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName) : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
        }

        /// <summary>
        /// Expression-bodied, so each read creates a new delegate bound to this instance's comparer
        /// method.
        /// </summary>
        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor => EntityReferenceMetadataComparor;

        private DifferenceInformation EntityReferenceMetadataComparor(AttributeMetadata source, AttributeMetadata target, CsvTracing tracing)
        {
            var diff = new DifferenceInformation(source.LogicalName, target.LogicalName);
            if (source is LookupAttributeMetadata)
                // no restriction on target side
                return diff;

            // A non-lookup source does not stop the schema comparison: the mismatch is recorded
            // only as a warning on the returned difference, not as an error.
            var message = $"Source AttributeMetadata is not LookupAttributeMetadata. {source.LogicalName}. Source-Type: {source.GetType().Name}";
            diff.AddWarning(message);
            // The tracer is null-conditional here, so the warning is still added to the difference
            // when no tracer is supplied.
            tracing?.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(EntityReferenceMetadataComparor));
            return diff;
        }

        public override Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            // Null and every non-EntityReference value fail the pattern match and yield null, so
            // the target receives no value rather than the original object.
            if (!(value is EntityReference entityReference))
                return Task.FromResult<object>(null);

            return Task.FromResult<object>(entityReference.Id);
        }

        public override XElement ToXml()
        {
            return new XElement("Converter",
                new XAttribute("Type", ConverterType.EntityReferenceGuid.ToString()),
                new XAttribute("SourceEntity", SourceEntityName),
                new XAttribute("SourceAttribute", SourceAttributeName),
                new XAttribute("TargetEntity", TargetEntityName)
                );
        }
    }
}
