/*
 * Shared base for the converters that move integer attributes into decimal or double targets. It
 * supplies a single metadata comparer used by both subclasses and a helper that widens a boxed
 * source value to long. The comparer reads the source range from integer or big-integer metadata
 * and the target range from decimal or double metadata. It then warns when the source allows
 * values below the target minimum or above the target maximum. Subclasses only add the final cast
 * in Convert and their own XML.
 */
namespace CrmToOnline.Converter
{
    using CsvLib;
    using CompareMetadata = CrmToOnline.Processes.CompareMetadata;
    using CrmToOnline.Processes;
    using Microsoft.Xrm.Sdk.Metadata;
    using System;

    internal abstract class IntegerToFloatingpointConverter : ConverterBase
    {
        /// <summary>
        /// Initialized from a static method, so every instance of either subclass uses the same
        /// comparison logic without needing instance state.
        /// </summary>
        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor { get; } = IntToDecimalMetadataComparor;

        protected IntegerToFloatingpointConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName) : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
        }

        private static DifferenceInformation IntToDecimalMetadataComparor(AttributeMetadata source, AttributeMetadata target, CsvTracing tracing)
        {
            var diff = new DifferenceInformation(source.LogicalName, target.LogicalName);

            // Integer metadata bounds are int? and widen implicitly to long?, so both source kinds
            // end up in one nullable long range.
            long? sourceMin;
            long? sourceMax;
            switch (source)
            {
                case IntegerAttributeMetadata number:
                    sourceMin = number.MinValue;
                    sourceMax = number.MaxValue;
                    break;
                case BigIntAttributeMetadata bigInt:
                    sourceMin = bigInt.MinValue;
                    sourceMax = bigInt.MaxValue;
                    break;
                // Any other source type ends the comparison with a single warning, and the range
                // checks are skipped.
                default:
                    var messageSource = $"Source AttributeMetadata is not IntegerAttributeMetadata. {source.LogicalName}. Source-Type: {source.GetType().Name}";
                    diff.AddWarning(messageSource);
                    tracing.Trace(messageSource, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(IntToDecimalMetadataComparor));
                    return diff;
            }

            // These start as null, so a double target without a bound leaves that side unchecked.
            decimal? targetMin = null;
            decimal? targetMax = null;
            switch (target)
            {
                case DecimalAttributeMetadata decimalValue:
                    targetMin = decimalValue.MinValue;
                    targetMax = decimalValue.MaxValue;
                    break;
                case DoubleAttributeMetadata doubleValue:
                    // Double bounds are cast to decimal so they can be compared with the long
                    // source bounds; the explicit cast throws OverflowException for a double
                    // beyond decimal's range of about ±7.9e28.
                    if (doubleValue.MinValue != null)
                        targetMin = (decimal)doubleValue.MinValue.Value;
                    if (doubleValue.MaxValue != null)
                        targetMax = (decimal)doubleValue.MaxValue.Value;
                    break;
                default:
                    var targetMessage = $"Target AttributeMetadata is not DecimalAttributeMetadata. {target.LogicalName}. Target-Type: {target.GetType().Name}";
                    diff.AddWarning(targetMessage);
                    tracing.Trace(targetMessage, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(IntToDecimalMetadataComparor));
                    return diff;
            }

            // Lifted comparisons are false when either side is null, so a missing bound produces
            // no warning. For example, a source minimum of -2147483648 against a target minimum of
            // 0 warns, while a null target minimum does not.
            if (sourceMin < targetMin)
            {
                var message = $"Minimum is smaller in source system for attribute {source.LogicalName}. Source: {sourceMin} Target: {targetMin}";
                diff.AddWarning(message);
                tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(IntToDecimalMetadataComparor));
            }
            // The same rule applies to the upper bound: a source maximum of 2147483647 against a
            // target maximum of 1000000000 warns.
            if (sourceMax > targetMax)
            {
                var message = $"Maximum is larger in source system for attribute {source.LogicalName}. Source: {sourceMax} Target: {targetMax}";
                diff.AddWarning(message);
                tracing.Trace(message, TracingLevel.Error, TracingCategory.Error, nameof(CompareMetadata.CompareSchema), null, nameof(IntToDecimalMetadataComparor));
            }

            return diff;
        }

        /// <summary>
        /// Widens the three signed integer types to long and reports success. Anything else,
        /// including null, byte and unsigned types, yields false with 0, which lets the subclasses
        /// return the original value unchanged.
        /// </summary>
        protected static bool TryGetValue(object value, out long integerValue)
        {
            switch (value)
            {
                case short shortValue:
                    integerValue = shortValue;
                    return true;

                case int intValue:
                    integerValue = intValue;
                    return true;

                case long longValue:
                    integerValue = longValue;
                    return true;

                default:
                    integerValue = default;
                    return false;
            }
        }
    }
}
