/*
 * Turns an appointment's date-time value into a bare date, but only when the appointment is
 * flagged all-day; for any other record the value passes through unchanged. Convert runs the
 * inherited date-time conversion first and then drops the time of day. ToXml writes the settings
 * back as a Converter element.
 */
using System;
using System.Xml.Linq;
using Crm;
using CrmToOnline.Processes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Converter
{
    class AllDayEventDateTimeConverter : DateTimeBehaviorConverter
    {
        public AllDayEventDateTimeConverter(string sourceAttributeName, XElement configXml) : base(Appointment.EntityLogicalName, sourceAttributeName, Appointment.EntityLogicalName, configXml)
        {
            // Registering the flag makes sure the source record carries it, because Convert reads
            // it to choose between passthrough and truncation.
            this.RequiredAttributes.Add("isalldayevent");
        }

        public override Func<AttributeMetadata, AttributeMetadata, CsvTracing, DifferenceInformation> MetadataComparor
        {
            get
            {
                return null;
            }
        }

        public override async System.Threading.Tasks.Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            if (!sourceRecord.GetAttributeValue<bool>("isalldayevent"))
            {
                return value;
            }

            // The base result is cast to a nullable DateTime, so a non-date result gives null. A
            // converted value of 23:30 keeps only its calendar day, at midnight.
            return (await base.Convert(value, context, sourceRecord, tracing) as DateTime?)?.Date;

        }

        public override XElement ToXml()
        {
            XElement element = new XElement("Converter",
                            new XAttribute("Type", ConverterType.AllDayEventDateTime.ToString()),
                            new XAttribute("SourceAttribute", SourceAttributeName),
                            new XAttribute("ConversionRule", ConversionRule.ToString()));

            // The time zone code only has meaning for the SpecificTimeZone rule, so it is written
            // only in that case.
            if (ConversionRule == DateTimeConversionRule.SpecificTimeZone)
            {
                element.Add(new XAttribute("TimeZoneCode", TimeZoneCode));
            }
            return element;
        }
    }
}
