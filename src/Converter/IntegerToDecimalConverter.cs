/*
 * Turns whole-number source values into decimal for the target, reusing the range checks inherited
 * from the floating-point base converter. Convert widens short, int or long through TryGetValue
 * and passes any other value, including null, through unchanged. ToXml records the converter as
 * IntegerToDecimal with its entity and attribute names.
 */
namespace CrmToOnline.Converter
{
    using System.Threading.Tasks;
    using CsvLib;
    using Microsoft.Xrm.Sdk;
    using System.Xml.Linq;

    internal class IntegerToDecimalConverter : IntegerToFloatingpointConverter
    {
        public IntegerToDecimalConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName) : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
        }

        public override Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            // The long-to-decimal cast is exact for every long, e.g. 9223372036854775807 stays
            // 9223372036854775807m.
            if (TryGetValue(value, out long integerValue))
                return Task.FromResult<object>((decimal)integerValue);

            return Task.FromResult(value);
        }

        public override XElement ToXml()
        {
            return new XElement("Converter",
                new XAttribute("Type", ConverterType.IntegerToDecimal.ToString()),
                new XAttribute("SourceEntity", SourceEntityName),
                new XAttribute("SourceAttribute", SourceAttributeName),
                new XAttribute("TargetEntity", TargetEntityName)
            );
        }
    }
}
