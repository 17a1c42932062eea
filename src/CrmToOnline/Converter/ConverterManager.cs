/*
 * Applies the value converters configured for each pair of source and target entity names, held in
 * Configuration.ValueConverters, to CRM records. ConvertAttributes runs every converter for the
 * pair and writes each result into the target record under the mapped attribute name.
 * ConvertAttribute converts a single attribute and returns the source value unchanged when no
 * converter matches. One ConverterContext is created lazily under a lock and then shared by all
 * later callers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.Converter
{
    public static class ConverterManager
    {
        private static readonly object ContextLock = new object();

        private static ConverterContext _context;

        public static bool HasConversions(Entity sourceRecord, string targetEntityName)
        {
            // The key is a tuple, so a source entity can have different converters for each target
            // entity.
            var entityKey = (sourceRecord.LogicalName, targetEntityName);
            if (!Configuration.ValueConverters.Contains(entityKey))
            {
                return false;
            }

            // The condition reduces to CanMapNullValues, or an empty source attribute name, or the
            // record containing that attribute. For example, a converter on "description" with
            // CanMapNullValues false counts only if the record has "description".
            return Configuration.ValueConverters[entityKey]
                .Any(item => !(!item.CanMapNullValues && !string.IsNullOrEmpty(item.SourceAttributeName)) || sourceRecord.Contains(item.SourceAttributeName));
        }

        /// <summary>
        /// The flattened list can hold duplicates, for example when two converters both need
        /// "ownerid". An unconfigured pair gives an empty list.
        /// </summary>
        public static IEnumerable<string> GetRequiredAttributes(string sourceEntityName, string targetEntityName)
        {
            var entityKey = (sourceEntityName, targetEntityName);
            if (!Configuration.ValueConverters.Contains(entityKey))
            {
                return new List<string>();
            }

            return Configuration.ValueConverters[entityKey]
                .SelectMany(item => item.RequiredAttributes)
                .ToList();
        }

        /// <summary>
        /// Only the first call's connections are used, and later calls get that same context
        /// whatever they pass. The lock covers only the creation step.
        /// </summary>
        public static ConverterContext GetContext(SourceCrmConnection sourceConnection, TargetCrmConnection targetConnection)
        {
            lock (ContextLock)
            {
                if (_context == null)
                    _context = new ConverterContext(sourceConnection, targetConnection);
            }

            return _context;
        }

        private static List<ConverterBase> GetValueConverters(string sourceEntityName, string targetEntityName)
        {
            var entityKey = (sourceEntityName, targetEntityName);
            if (!Configuration.ValueConverters.Contains(entityKey))
            {
                return new List<ConverterBase>();
            }

            return Configuration.ValueConverters[entityKey].ToList();
        }

        public static async Task ConvertAttributes(Entity sourceRecord, Entity targetRecord, ConverterContext context, CsvTracing tracing)
        {
            foreach (var converter in GetValueConverters(sourceRecord.LogicalName, targetRecord.LogicalName))
            {
                object sourceValue = null;
                // A missing attribute leaves sourceValue null, and the converter still runs so it
                // can produce a value.
                if (sourceRecord.Contains(converter.SourceAttributeName))
                {
                    sourceValue = sourceRecord[converter.SourceAttributeName];
                }

                string targetAttributeName = Configuration.MapAttribute(sourceRecord.LogicalName, targetRecord.LogicalName, converter.SourceAttributeName, true);
                var targetValue = await converter.Convert(sourceValue, context, sourceRecord, tracing);

                // Skipped only when both values are null. A converter that turns null into a value
                // still writes it, and a present value converted to null clears the target
                // attribute.
                if (sourceValue == null && targetValue == null)
                {
                    continue;
                }

                // Overwrites any value already set on the target record under that name.
                targetRecord[targetAttributeName] = targetValue;
            }
        }

        public static Task<object> ConvertAttribute(Entity sourceRecord, string targetEntityName, string sourceAttributeName, ConverterContext context, CsvTracing tracing = null)
        {
            object sourceValue = null;
            if (sourceRecord.Contains(sourceAttributeName))
            {
                sourceValue = sourceRecord[sourceAttributeName];
            }

            var entityKey = (sourceRecord.LogicalName, targetEntityName);
            if (!Configuration.ValueConverters.Contains(entityKey))
            {
                // With no converters for this entity pair, the raw value is returned unchanged.
                return Task.FromResult(sourceValue);
            }

            // Only the first converter for the attribute is used; any later ones for the same
            // attribute are ignored.
            ConverterBase converter = Configuration.ValueConverters[entityKey].FirstOrDefault(item => item.SourceAttributeName == sourceAttributeName);
            if (converter == null)
            {
                return Task.FromResult(sourceValue);
            }

            return converter.Convert(sourceValue, context, sourceRecord, tracing);
        }
    }
}
