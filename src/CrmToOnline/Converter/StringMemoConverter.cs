/*
 * Converts text attributes by passing the value through unchanged; its real work is the metadata
 * check. StringMemoMetadataComparor reads the maximum length and format from either string or memo
 * metadata on each side. It records an error when the target is shorter and only traces a format
 * mismatch. ToXml writes the configuration with no extra attributes.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Converter
{
    public class StringMemoConverter : ConverterBase
    {
        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor { get; } = StringMemoMetadataComparor;

        public StringMemoConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName)
            : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
        }

        private static DifferenceInformation StringMemoMetadataComparor(AttributeMetadata source, AttributeMetadata target, CsvTracing tracing)
        {
            var result = new DifferenceInformation(source.LogicalName, target.LogicalName);

            // The lengths and formats stay null for a side that is neither string nor memo
            // metadata.
            int? stringMemoLength = null;
            int? stringMemoTargetLength = null;

            StringFormat? sourceFormat = null;
            StringFormat? targetFormat = null;
            switch (source)
            {
                case StringAttributeMetadata stringMd:
                    stringMemoLength = stringMd.MaxLength;
                    sourceFormat = stringMd.Format;
                    break;
                case MemoAttributeMetadata memoMd:
                    stringMemoLength = memoMd.MaxLength;
                    sourceFormat = memoMd.Format;
                    break;
                default:
                    {
                        var message = $"Source AttributeMetadata is not StringAttributeMetadata or MemoAttributeMetadata. " +
                                      $"{source.LogicalName}. " +
                                      $"Source-Type: {source.GetType().Name}";
                        result.AddWarning(message);
                        tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
                    }
                    break;
            }
            // The target is checked even after a source warning, so both type problems are
            // reported together.
            switch (target)
            {
                case StringAttributeMetadata stringMd:
                    stringMemoTargetLength = stringMd.MaxLength;
                    targetFormat = stringMd.Format;
                    break;
                case MemoAttributeMetadata memoMd:
                    stringMemoTargetLength = memoMd.MaxLength;
                    targetFormat = memoMd.Format;
                    break;
                default:
                    {
                        var message = $"Target AttributeMetadata is not StringAttributeMetadata or MemoAttributeMetadata. " +
                                      $"{source.LogicalName}. " +
                                      $"Target-Type: {target.GetType().Name}";
                        result.AddWarning(message);
                        tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
                    }
                    break;
            }

            // A lifted comparison is false when either length is null, so a failed type check or
            // an unset MaxLength raises no length error. For example, 4000 against 2000 is an
            // error, and 100 against 4000 is not.
            if (stringMemoLength > stringMemoTargetLength)
            {
                string message = $"Length in target system is lower than in source on attribute {source.LogicalName}. Source: {stringMemoLength} Target: {stringMemoTargetLength}";
                result.AddError(message);
                tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
            }
            // A format mismatch is only traced and is not added to the result. Two null formats
            // count as equal.
            if (sourceFormat != targetFormat)
            {
                string message = $"Source and target have different format on attribute {source.LogicalName}. Source: {sourceFormat} Target: {targetFormat}";
                tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
            }

            return result;
        }

        public override Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            return Task.FromResult(value);
        }

        public override XElement ToXml()
        {
            return new XElement("Converter",
                new XAttribute("Type", ConverterType.StringMemo.ToString()),
                new XAttribute("SourceEntity", SourceEntityName),
                new XAttribute("SourceAttribute", SourceAttributeName),
                new XAttribute("TargetEntity", TargetEntityName));
        }
    }
}
