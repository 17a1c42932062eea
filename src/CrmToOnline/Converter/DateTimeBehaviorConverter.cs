/*
 * Converts a date-time value by shifting it from UTC into a source-side time zone and then
 * labelling the shifted wall-clock time as UTC again. ConversionRule picks the zone. It is either
 * a fixed TimeZoneCode or the zone of the user in createdby, ownerid or modifiedby, looked up
 * through ConverterContext. Init adds that lookup attribute to RequiredAttributes so it is read
 * along with the value. DateTimeMetadataComparor checks that both sides are date-time attributes
 * and warns when the target is UserLocal. ToXml writes the configuration back.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Converter
{
    public class DateTimeBehaviorConverter : ConverterBase
    {
        public DateTimeConversionRule ConversionRule { get; }
        /// <summary>
        /// For user-based rules Convert overwrites this, so between calls it holds the code of the
        /// last record's user.
        /// </summary>
        public int TimeZoneCode
        {
            get;
            private set;
        }
        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor { get; } = DateTimeMetadataComparor;

        public DateTimeBehaviorConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName, XElement configXml)
            : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
            // A missing or unparseable rule leaves the default SpecificTimeZone, the first member.
            // Numeric strings such as "2" also parse.
            if (Enum.TryParse(configXml.Attribute("ConversionRule")?.Value, true, out DateTimeConversionRule val))
            {
                ConversionRule = val;
            }

            // A missing or non-numeric TimeZoneCode leaves 0.
            if (int.TryParse(configXml.Attribute("TimeZoneCode")?.Value, out int timeZoneCode))
            {
                TimeZoneCode = timeZoneCode;
            }

            Init();
        }

        public DateTimeBehaviorConverter(DateTimeConversionRule conversionRule, string sourceEntityName, string sourceAttributeName, string targetEntityName, int timeZoneCode = 0)
            : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
            ConversionRule = conversionRule;
            TimeZoneCode = timeZoneCode;
            Init();
        }

        /// <summary>
        /// Adds the user lookup attribute for user-based rules. An undefined rule value, such as
        /// one parsed from "7", throws here during construction.
        /// </summary>
        private void Init()
        {
            switch (ConversionRule)
            {
                case DateTimeConversionRule.SpecificTimeZone:
                    break;
                case DateTimeConversionRule.CreatedByTimeZone:
                    RequiredAttributes.Add("createdby");
                    break;
                case DateTimeConversionRule.OwnerTimeZone:
                    RequiredAttributes.Add("ownerid");
                    break;
                case DateTimeConversionRule.LastUpdatedByTimeZone:
                    RequiredAttributes.Add("modifiedby");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("ConversionRule", ConversionRule, "Unknown conversion rule");
            }
        }

        private static DifferenceInformation DateTimeMetadataComparor(AttributeMetadata source, AttributeMetadata target, CsvTracing tracing)
        {
            var result = new DifferenceInformation(source.LogicalName, target.LogicalName);

            // A wrong source type gives a warning and ends the check before the target is looked
            // at.
            if (!(source is DateTimeAttributeMetadata))
            {
                string message = $"Source AttributeMetadata is not DateTimeAttributeMetadata. " +
                                 $"{source.LogicalName}. " +
                                 $"Source-Type: {source.GetType().Name}";
                result.AddWarning(message);
                tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
                return result;
            }

            if (!(target is DateTimeAttributeMetadata targetAttributeMetadata))
            {
                var message = $"Target AttributeMetadata is not DateTimeAttributeMetadata. " +
                              $"{source.LogicalName}. " +
                              $"Target-Type: {target.GetType().Name}";
                result.AddWarning(message);
                tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
                return result;
            }

            // A UserLocal target is only warned about; the warning is traced under the Error
            // category, but the result carries no error.
            if (targetAttributeMetadata.DateTimeBehavior == DateTimeBehavior.UserLocal)
            {
                string message = $"Target DateTime Behavior settings in UserLocal. No Conversion necesary. " +
                                 $"{source.LogicalName}. " +
                                 $"Target-Behavior: {targetAttributeMetadata.DateTimeBehavior?.Value}";
                result.AddWarning(message);
                tracing.Trace(message, 3, TracingCategory.Error, "CompareSchema");
            }

            return result;
        }

        public override async Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            // Null and any value that is not a DateTime pass through unchanged.
            if (!(value is DateTime inputValue))
            {
                return value;
            }

            // force treat Datetime as UTC
            inputValue = DateTime.SpecifyKind(inputValue, DateTimeKind.Utc);

            TimeZoneInfo sourceTimeZoneInfo;

            // User-based rules first set TimeZoneCode from the user's settings, then jump to
            // SpecificTimeZone to resolve that code and convert.
            switch (ConversionRule)
            {
                case DateTimeConversionRule.CreatedByTimeZone:
                    TimeZoneCode = await context.GetSourceUserTimeZoneCode(sourceRecord.GetAttributeValue<EntityReference>("createdby"));
                    goto case DateTimeConversionRule.SpecificTimeZone;
                case DateTimeConversionRule.OwnerTimeZone:
                    TimeZoneCode = await context.GetSourceUserTimeZoneCode(sourceRecord.GetAttributeValue<EntityReference>("ownerid"));
                    goto case DateTimeConversionRule.SpecificTimeZone;
                case DateTimeConversionRule.LastUpdatedByTimeZone:
                    TimeZoneCode = await context.GetSourceUserTimeZoneCode(sourceRecord.GetAttributeValue<EntityReference>("modifiedby"));
                    goto case DateTimeConversionRule.SpecificTimeZone;
                case DateTimeConversionRule.SpecificTimeZone:
                    sourceTimeZoneInfo = await context.GetSourceTimeZoneByCode(TimeZoneCode);
                    // Example: 12:00 UTC with a source zone at UTC+2 on that date gives 14:00.
                    var convertedDateTime = TimeZoneInfo.ConvertTimeFromUtc(inputValue, sourceTimeZoneInfo);
                    // The shifted value is re-stamped as Utc, so 14:00 is stored as 14:00 UTC
                    // instead of keeping the kind ConvertTimeFromUtc gave it.
                    return DateTime.SpecifyKind(convertedDateTime, DateTimeKind.Utc);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override XElement ToXml()
        {
            XElement result = new XElement("Converter",
                new XAttribute("Type", ConverterType.DateTimeBehavior.ToString()),
                new XAttribute("SourceEntity", SourceEntityName),
                new XAttribute("SourceAttribute", SourceAttributeName),
                new XAttribute("TargetEntity", TargetEntityName),
                new XAttribute("ConversionRule", ConversionRule.ToString()));

            // For user-based rules the code is found per record at conversion time, so it is not
            // written.
            if (ConversionRule == DateTimeConversionRule.SpecificTimeZone)
            {
                result.Add(new XAttribute("TimeZoneCode", TimeZoneCode));
            }

            return result;
        }
    }
}
