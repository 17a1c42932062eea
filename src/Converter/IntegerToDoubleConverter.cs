/*
 * Turns whole-number source values into double for the target, sharing the base converter's range
 * checks and its widening helper. Anything that is not short, int or long, including null, is
 * returned unchanged. ToXml records the converter as IntegerToDouble.
 */
namespace CrmToOnline.Converter
{
    using System.Threading.Tasks;
    using CsvLib;
    using Microsoft.Xrm.Sdk;
    using System.Xml.Linq;

    internal class IntegerToDoubleConverter : IntegerToFloatingpointConverter
    {
        public IntegerToDoubleConverter(string sourceEntityName, string sourceAttributeName, string targetEntityName) : base(sourceEntityName, sourceAttributeName, targetEntityName)
        {
        }

        public override Task<object> Convert(object value, ConverterContext context, Entity sourceRecord, CsvTracing tracing)
        {
            // Double has only a 53-bit mantissa, so large longs round; e.g. 9007199254740993
            // becomes 9007199254740992.0.
            if (TryGetValue(value, out long integerValue))
                return Task.FromResult<object>((double)integerValue);

            return Task.FromResult(value);
        }

        public override XElement ToXml()
        {
            return new XElement("Converter",
                new XAttribute("Type", ConverterType.IntegerToDouble.ToString()),
                new XAttribute("SourceEntity", SourceEntityName),
                new XAttribute("SourceAttribute", SourceAttributeName),
                new XAttribute("TargetEntity", TargetEntityName)
            );
        }
    }
}
