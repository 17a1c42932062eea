/*
 * Defines the abstract base for attribute value converters and a factory that builds a concrete
 * converter from an XML configuration element. GetConverter takes the converter kind from the
 * element name or its Type attribute, reads SourceEntity, SourceAttribute and TargetEntity, and
 * passes them to the matching subclass constructor, sometimes with the element itself. A converter
 * starts with its source attribute in RequiredAttributes, and subclasses may add more attributes
 * to it. Subclasses serialize themselves back to XML through ToXml.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Converter
{
    public enum ConverterType
    {
        StringMemo,
		OptionSetValue,
		EntityReferenceGuid,
        AllDayEventDateTime,
        DateTimeBehavior,
        IntegerToDecimal,
        IntegerToDouble,
    }

    public abstract class ConverterBase
    {
        /// <summary>
        /// Compares source and target attribute metadata and returns the differences found, also
        /// writing them to the given tracing.
        /// </summary>
        public abstract Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor { get;  }

        public string SourceEntityName { get; }
        public string SourceAttributeName { get; }
        public string TargetEntityName { get; }
        /// <summary>
        /// ConverterManager.HasConversions counts a converter with this flag set as applicable even
        /// when the source record lacks its attribute.
        /// </summary>
        public bool CanMapNullValues { get; set; }

        public List<string> RequiredAttributes { get; } = new List<string>();

        protected ConverterBase(string sourceEntityName, string sourceAttributeName, string targetEntityName)
        {
            SourceEntityName = sourceEntityName;
            SourceAttributeName = sourceAttributeName;
            TargetEntityName = targetEntityName;
            // The source attribute is required from the start, so callers that gather
            // RequiredAttributes read it together with any extra attributes a subclass adds.
            RequiredAttributes.Add(sourceAttributeName);
        }

        public static ConverterBase GetConverter(XElement configXml)
        {
            ConverterType type;
            // A "Mapping" element becomes an option set converter whatever its Type attribute
            // says.
            if (configXml.Name == "Mapping")
            {
                type = ConverterType.OptionSetValue;
            }
            else if (!Enum.TryParse(configXml.Attribute("Type")?.Value, true, out type))
            {
                // Reached when Type is missing or unparseable. Parsing ignores case, so
                // "stringmemo" matches StringMemo, and numeric strings also parse: "1" gives
                // OptionSetValue.
                return null;
            }

            // Missing attributes give null names, which are passed on to the constructors
            // unchecked.
            var sourceEntityName = configXml.Attribute("SourceEntity")?.Value;
            var sourceAttributeName = configXml.Attribute("SourceAttribute")?.Value;
            var targetEntityName = configXml.Attribute("TargetEntity")?.Value;

            switch (type)
            {
                case ConverterType.StringMemo:
                    return new StringMemoConverter(sourceEntityName, sourceAttributeName, targetEntityName);
                case ConverterType.OptionSetValue:
                    return new OptionSetValueConverter(sourceEntityName, sourceAttributeName, targetEntityName, configXml);
                case ConverterType.EntityReferenceGuid:
                    return new EntityReferenceGuidConverter(sourceEntityName, sourceAttributeName, targetEntityName);
                case ConverterType.DateTimeBehavior:
                    return new DateTimeBehaviorConverter(sourceEntityName, sourceAttributeName, targetEntityName, configXml);
                case ConverterType.AllDayEventDateTime:
                    // This converter receives only the source attribute name and the XML, not the
                    // entity names read above.
                    return new AllDayEventDateTimeConverter(sourceAttributeName, configXml);
                case ConverterType.IntegerToDecimal:
                    return new IntegerToDecimalConverter(sourceEntityName, sourceAttributeName, targetEntityName);
                case ConverterType.IntegerToDouble:
                    return new IntegerToDoubleConverter(sourceEntityName, sourceAttributeName, targetEntityName);
                // Covers parsed numbers that name no member, such as "99".
                default:
                    return null;
            }
        }

        /// <summary>
        /// The value is null when the source record lacks the attribute; ConverterManager still
        /// calls Convert in that case.
        /// </summary>
        public abstract Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing);

        public abstract XElement ToXml();
    }
}
