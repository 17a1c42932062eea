/*
 * Checks that each entity a source lookup attribute can point to, after entity mapping, is also a
 * target of the matching target lookup attribute. It records one error per unmatched source entity
 * in a DifferenceInformation tagged "Lookup".
 */
using System.Linq;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Processes
{
    public sealed partial class CompareMetadata
    {
        // Compares a source and a target attribute (Lookup)
        // Checks if the (mapped) target entities of the source are available in target system
        public DifferenceInformation CompareLookupAttribute(LookupAttributeMetadata source,
            LookupAttributeMetadata target)
        {
            Tracing.Trace("Start");
            Tracing.Trace(source);
            Tracing.Trace(target);

            var diff = new DifferenceInformation("Lookup");

            // A source lookup without Targets is treated as having none, so it yields an empty
            // result.
            foreach (var sourceTarget in source.Targets ?? new string[0])
            {
                // Entities listed in ExcludedEntities, or flagged as excluded in the source entity
                // information, are skipped; a null entry there counts as not excluded.
                if (Config.Configuration.ExcludedEntities.Contains(sourceTarget) || (EntityInformationCollection.Source[sourceTarget]?.IsExcluded ?? false))
                {
                    Tracing.Trace($"Target {sourceTarget} of attribute {source.LogicalName} is excluded in entities", 3, TracingCategory.Controllflow);
                    continue;
                }

                var mappedTargets = Config.Configuration.MapEntity(sourceTarget).ToList();
                // One mapped name among the target lookup's targets is enough; e.g. a source
                // target mapped to two entities passes if the target lookup lists either of them.
                if (mappedTargets.Any(mappedTarget => target.Targets?.Contains(mappedTarget) ?? false)) continue;

                var errorMessage = string.Format(DetailDifferentFormatierung, "Missing target entity in target system for attribute", source.LogicalName, string.Join("; ", mappedTargets), string.Join("; ", target.Targets ?? new string[0]));
                diff.AddError(errorMessage);
                Tracing.Trace(errorMessage, 3, TracingCategory.Error);
            }

            Tracing.Trace(diff);
            Tracing.Trace("End");
            return diff;
        }
    }
}
