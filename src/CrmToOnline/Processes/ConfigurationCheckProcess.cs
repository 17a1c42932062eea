/*
 * Checks the loaded migration configuration against the source and target entity metadata and
 * against records and files on the target side, then returns how far the run may proceed. Process
 * walks fixed sections in order: load error, batch size, excluded, skipped, force-update and
 * experimental entities, excluded attributes, entity and attribute mappings, value converters,
 * plug-in steps, workflows, time zone and saved mapping files. Each finding is sent to the
 * progress tracker as an alert, added to the error log and traced, and it overwrites the shared
 * result. SourceMetadata and TargetMetadata must be assigned before Process runs, because both are
 * turned into lookups at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CrmToOnline.Connection;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Processes
{
	/// <summary>
	/// Runs in the PreCheck stage and reports a StoppingPoint that tells the caller on which kind
	/// of finding the run should halt.
	/// </summary>
	class ConfigurationCheckProcess : CtoProcess<StoppingPoint>
	{
		/// <summary>
		/// Used only to query plug-in steps and workflows on the target, so those two checks need a
		/// live connection.
		/// </summary>
		private readonly TargetCrmConnection _targetConnection;

		/// <summary>
		/// The total of 14 matches the number of IncrementCurrent calls in Process, one per
		/// section; adding or removing a section needs this count changed to keep the progress bar
		/// accurate.
		/// </summary>
		private readonly ProgressTracker _configurationCheckTracker = new ProgressTracker("Check Configuration", 14);

		/// <summary>
		/// Must be set before Process; a null array or two entries with the same LogicalName makes
		/// ToDictionary throw.
		/// </summary>
		public EntityMetadata[] SourceMetadata { get; set; }

		/// <summary>
		/// Same requirement as SourceMetadata; it is used for the mapping and value converter
		/// target checks.
		/// </summary>
		public EntityMetadata[] TargetMetadata { get; set; }

		public override string Name { get; } = "ConfigurationCheck";

		public ConfigurationCheckProcess(TargetCrmConnection targetConnection) : base(CtoStage.PreCheck, "ConfigurationCheck")
		{
			_targetConnection = targetConnection;

			// Wraps the check tracker so that alerts and status raised during Process show up
			// under a "Configuration" entry.
			EntityProgressTracker = new EntityProgressTracker("Configuration", null, null, _configurationCheckTracker);
		}

		/// <summary>
		/// Sections run in a fixed order and each one may reassign result, so the returned value is
		/// the one set by the last section that found something, except that a load error always
		/// forces Never at the end.
		/// </summary>
		public override async Task<StoppingPoint> Process()
		{
			Tracing.Trace("Start", 1, TracingCategory.Timing, "ConfigurationCheck");

			EntityProgressTracker.Status = ProcessStatus.Running;
			_configurationCheckTracker.Status = ProcessStatus.Running;

			// Always is the value kept when no section finds anything.
			var result = StoppingPoint.Always;

			Tracing.Trace("Configuration", 1, TracingCategory.Parameters, "ConfigurationCheck", Config.Configuration);

			// Keys are compared case-sensitively by the dictionary's default comparer, so
			// configured entity names must match the metadata casing exactly.
			var sourceMetadataByLogicalName = SourceMetadata.ToDictionary(item => item.LogicalName, item => item);
			Tracing.Trace("sourceMetadataByLogicalName", 1, TracingCategory.Parameters, "ConfigurationCheck", sourceMetadataByLogicalName);

			// Collects the schema names of every relationship in both directions, lowercased and
			// deduplicated, so that an excluded name may refer to a relationship as well as to an
			// entity.
			var sourceRelationShipNames = SourceMetadata.SelectMany(item => item.ManyToOneRelationships.Concat(item.OneToManyRelationships)).Select(item => item.SchemaName.ToLowerInvariant()).Distinct().ToList();

			var targetMetadataByLogicalName = TargetMetadata.ToDictionary(item => item.LogicalName, item => item);
			Tracing.Trace("targetMetadataByLogicalName", 1, TracingCategory.Parameters, "ConfigurationCheck", targetMetadataByLogicalName);

			Tracing.Trace("ErrorOnLoad", 1, TracingCategory.Timing, "ConfigurationCheck");
			// A failed config load is the most severe finding; later sections may overwrite
			// result, which is why the same test is repeated just before returning.
			if (Config.Configuration.ErrorOnLoad)
			{
				EntityProgressTracker.Alert("There was an Error loading the config file.");
				ErrorLog.AddError(new InformationEntities.CtoError("There was an Error loading the config file.") { RequestName = "Configuration Check" });
				Tracing.Trace($"There was an Error loading the config file.", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.Never;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("BatchSize", 1, TracingCategory.Timing, "ConfigurationCheck");
			// The value is clamped in the configuration itself, so later processes use 1000 even
			// though only a warning is raised; for example a configured 5000 becomes 1000 and
			// result becomes OnWarnings.
			if (Config.Configuration.BatchSize > 1000)
			{
				Config.Configuration.BatchSize = 1000;
				EntityProgressTracker.Alert("Batch Size too high. Max batchsize is 1000.");
				ErrorLog.AddError(new InformationEntities.CtoError("Batch Size too high. Max batchsize is 1000.") { RequestName = "Configuration Check" });
				Tracing.Trace($"Batch Size too high. Max batchsize is 1000.", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ExcludedEntities", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Except also removes duplicate names, so each unknown name is reported once.
			var missingExcludedEntityNames = Config.Configuration.ExcludedEntities.Except(sourceMetadataByLogicalName.Keys).ToList();
			Tracing.Trace("missingExcludedEntityNames", 1, TracingCategory.Parameters, "ConfigurationCheck", missingExcludedEntityNames);

			// A name that is not an entity is still accepted when it equals a lowercased
			// relationship schema name; because the comparison is case-sensitive, a configured
			// relationship name only passes here when written in lower case.
			missingExcludedEntityNames = missingExcludedEntityNames.Except(sourceRelationShipNames).ToList();
			Tracing.Trace("missingExcludedEntityNames", 1, TracingCategory.Parameters, "ConfigurationCheck", missingExcludedEntityNames);

			if (missingExcludedEntityNames.Any())
			{
				var errorMessage = $"Excluded Entities {string.Join(", ", missingExcludedEntityNames)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("SkipEntities", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Unlike excluded entities, skipped entities are checked only against entity names,
			// not relationships.
			var missingSkippedEntityNames = Config.Configuration.SkipEntities.Except(sourceMetadataByLogicalName.Keys).ToList();
			Tracing.Trace("missingSkippedEntityNames", 1, TracingCategory.Parameters, "ConfigurationCheck", missingSkippedEntityNames);

			if (missingSkippedEntityNames.Any())
			{
				var errorMessage = $"Skipped Entities {string.Join(", ", missingSkippedEntityNames)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ForceUpdateEntities", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Blank entries and the wildcard "*" are dropped first, so a list holding only "*"
			// produces no warning.
			var missingForceUpdateEntityNames = Config.Configuration.ForceUpdateEntities.Where(entityName => !string.IsNullOrWhiteSpace(entityName) && entityName != "*").Except(sourceMetadataByLogicalName.Keys).ToList();
			Tracing.Trace("missingForceUpdateEntityNames", 1, TracingCategory.Parameters, "ConfigurationCheck", missingForceUpdateEntityNames);

			if (missingForceUpdateEntityNames.Any())
			{
				var errorMessage = $"Force Update Entities {string.Join(", ", missingForceUpdateEntityNames)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ExcludedAttributes", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Each group is keyed by entity name and holds the attribute names to exclude for that
			// entity.
			foreach (var excludedAttributeGroup in Config.Configuration.ExcludedAttributes)
			{
				// The "*" group applies to every entity, so there is no single entity to validate
				// it against.
				if (excludedAttributeGroup.Key == "*")
				{
					continue;
				}

				if (!sourceMetadataByLogicalName.ContainsKey(excludedAttributeGroup.Key))
				{
					// A missing entity is reported and the group skipped, since its attributes
					// cannot be looked up.
					var entityErrorMessage = $"Excluded Attributes contain Entity {excludedAttributeGroup.Key}, which could not be found in source metadata.";
					EntityProgressTracker.Alert(entityErrorMessage);
					ErrorLog.AddError(new InformationEntities.CtoError(entityErrorMessage) { RequestName = "Configuration Check" });

					result = StoppingPoint.OnWarnings;

					continue;
				}

				// Source attribute names are lowercased before comparing, so configured attribute
				// names must be lower case to be found; e.g. "Name" is reported missing while
				// "name" passes.
				var missingExcludedAttributes = excludedAttributeGroup.Except(sourceMetadataByLogicalName[excludedAttributeGroup.Key].Attributes.Select(item => item.LogicalName.ToLowerInvariant())).ToList();
				if (!missingExcludedAttributes.Any())
				{
					continue;
				}

				var attributeErrorMessage = $"Excluded Attributes {string.Join(", ", missingExcludedAttributes)} for Entity {excludedAttributeGroup.Key} could not be found in source metadata.";
				EntityProgressTracker.Alert(attributeErrorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(attributeErrorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{attributeErrorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("EntityMapping", 1, TracingCategory.Timing, "ConfigurationCheck");
			var sourceMissingMappedEntities = new List<string>();
			var targetMissingMappedEntities = new List<string>();
			// Each mapping group is keyed by a source entity name and lists the target entity
			// names it maps to.
			foreach (var entityMapping in Config.Configuration.EntityMappings)
			{
				if (!sourceMetadataByLogicalName.ContainsKey(entityMapping.Key))
				{
					sourceMissingMappedEntities.Add(entityMapping.Key);
				}
				// Target names are gathered per group without deduplication, so a target named in
				// two groups is listed twice in the message.
				targetMissingMappedEntities.AddRange(entityMapping.Except(targetMetadataByLogicalName.Keys).ToList());
			}

			if (sourceMissingMappedEntities.Any())
			{
				var errorMessage = $"EntityMapping Entities {string.Join(", ", sourceMissingMappedEntities)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (targetMissingMappedEntities.Any())
			{
				var errorMessage = $"EntityMapping Entities {string.Join(", ", targetMissingMappedEntities)} could not be found in target metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("AttributeMappings", 1, TracingCategory.Timing, "ConfigurationCheck");
			var sourceMissingEntities = new List<string>();
			var sourceMissingAttributes = new List<string>();
			var targetMissingEntities = new List<string>();
			var targetMissingAttributes = new List<string>();
			var mappedEntityMissingAttributeMappings = new List<string>();

			// Flattens all mapping groups so every single attribute mapping is checked; an unknown
			// entity is reported once per mapping that uses it, and the attribute check runs only
			// when the entity exists.
			foreach (var attributeMapping in Config.Configuration.AttributeMappings.SelectMany(item => item))
			{
				if (!sourceMetadataByLogicalName.ContainsKey(attributeMapping.SourceEntityName))
				{
					sourceMissingEntities.Add(attributeMapping.SourceEntityName);
				}
				else if (sourceMetadataByLogicalName[attributeMapping.SourceEntityName].Attributes.All(attribute => attribute.LogicalName != attributeMapping.SourceAttributeName))
				{
					sourceMissingAttributes.Add(attributeMapping.SourceEntityName + "." + attributeMapping.SourceAttributeName);
				}

				if (!targetMetadataByLogicalName.ContainsKey(attributeMapping.TargetEntityName))
				{
					targetMissingEntities.Add(attributeMapping.TargetEntityName);
				}
				else if (targetMetadataByLogicalName[attributeMapping.TargetEntityName].Attributes.All(attribute => attribute.LogicalName != attributeMapping.TargetAttributeName))
				{
					targetMissingAttributes.Add(attributeMapping.TargetEntityName + "." + attributeMapping.TargetAttributeName);
				}
			}

			// A second pass over the groups themselves checks each mapping between two different
			// entities as a whole.
			foreach (var mapping in Config.Configuration.AttributeMappings)
			{
				// Mappings from an entity onto itself are skipped, as they need no explicit
				// modifiedon mapping.
				if (mapping.Key.Item1 == mapping.Key.Item2)
				{
					continue;
				}

				// For a group keyed ("account", "customer") with no mapping whose target attribute
				// is "modifiedon", "account-customer" is added and reported below.
				if (mapping.All(item => item.TargetAttributeName != "modifiedon"))
				{
					mappedEntityMissingAttributeMappings.Add(mapping.Key.Item1 + "-" + mapping.Key.Item2);
				}
			}

			if (sourceMissingEntities.Any())
			{
				var errorMessage = $"AttributeMapping Entities {string.Join(", ", sourceMissingEntities)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (sourceMissingAttributes.Any())
			{
				var errorMessage = $"AttributeMapping Attributes {string.Join(", ", sourceMissingAttributes)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (targetMissingEntities.Any())
			{
				var errorMessage = $"AttributeMapping Entities {string.Join(", ", targetMissingEntities)} could not be found in target metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (targetMissingAttributes.Any())
			{
				var errorMessage = $"AttributeMapping Attributes {string.Join(", ", targetMissingAttributes)} could not be found in target metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (mappedEntityMissingAttributeMappings.Any())
			{
				var errorMessage = $"No modifiedon mapping found for the following entity mappings: {string.Join(", ", mappedEntityMissingAttributeMappings)}";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}


			_configurationCheckTracker.IncrementCurrent();


			Tracing.Trace("ValueConverters", 1, TracingCategory.Timing, "ConfigurationCheck");
			var valueConvertersMissingEntitiesSource = new List<string>();
			var valueConvertersMissingAttributesSource = new List<string>();
			var valueConvertersMissingEntitiesTarget = new List<string>();
			var valueConvertersMissingAttributesTarget = new List<string>();

			// Mirrors the attribute-mapping check for each converter: the source entity, then its
			// attribute only if the entity exists, then the target entity.
			foreach (var converter in Config.Configuration.ValueConverters.SelectMany(item => item))
			{
				if (!sourceMetadataByLogicalName.ContainsKey(converter.SourceEntityName))
				{
					valueConvertersMissingEntitiesSource.Add(converter.SourceEntityName);
				}
				else if (sourceMetadataByLogicalName[converter.SourceEntityName].Attributes.All(attribute => attribute.LogicalName != converter.SourceAttributeName))
				{
					valueConvertersMissingAttributesSource.Add(converter.SourceEntityName + "." + converter.SourceAttributeName);
				}

				if (!targetMetadataByLogicalName.ContainsKey(converter.TargetEntityName))
				{
					valueConvertersMissingEntitiesTarget.Add(converter.TargetEntityName);
				}
			}

			if (valueConvertersMissingEntitiesSource.Any())
			{
				var errorMessage = $"ValurConverter: Entities {string.Join(", ", valueConvertersMissingEntitiesSource)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (valueConvertersMissingAttributesSource.Any())
			{
				var errorMessage = $"ValurConverter: Attributes {string.Join(", ", valueConvertersMissingAttributesSource)} could not be found in source metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (valueConvertersMissingEntitiesTarget.Any())
			{
				var errorMessage = $"ValurConverter: Entities {string.Join(", ", valueConvertersMissingEntitiesTarget)} could not be found in target metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			if (valueConvertersMissingAttributesTarget.Any())
			{
				var errorMessage = $"ValurConverter: Attributes {string.Join(", ", valueConvertersMissingAttributesTarget)} could not be found in target metadata.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ExperimentalEntities", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Names not in the source metadata are warned about and, unlike the other entity
			// lists, removed from the configuration.
			var missingExperimentalEntityNames = Config.Configuration.ExperimentalEntities.Except(sourceMetadataByLogicalName.Keys).ToList();
			Tracing.Trace("missingExperimentalEntityNames", 1, TracingCategory.Parameters, "ConfigurationCheck", missingExperimentalEntityNames);

			if (missingExperimentalEntityNames.Any())
			{
				var errorMessage = $"Experimental Entities {string.Join(", ", missingExperimentalEntityNames)} could not be found in source metadata. Entry will be ignored.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Configuration Check" });
				Tracing.Trace($"{errorMessage}", 3, TracingCategory.Error, "ConfigurationCheck");

				result = StoppingPoint.OnWarnings;
				// Iterating the separate materialised list lets the configuration collection be
				// changed without disturbing the loop.
				foreach (var experimentalEntityName in missingExperimentalEntityNames)
				{
					Config.Configuration.ExperimentalEntities.Remove(experimentalEntityName);
				}
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ActivePlugInSteps", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Queries the target for sdkmessageprocessingstep records using the configured ids and
			// keeps the ids returned; this is the first await, so the method runs synchronously
			// until here.
			var plugInSteps = (await _targetConnection.RetrieveRecords(QueryType.All, "sdkmessageprocessingstep", null, null, null, Config.Configuration.ActivePlugInSteps)).Select(record => record.Id).ToList();
			// Every configured id that the query did not return is reported, and result becomes
			// OnErrors, which is stricter than the warnings above.
			foreach (var plugInStepId in Config.Configuration.ActivePlugInSteps)
			{
				if (plugInSteps.Contains(plugInStepId))
				{
					continue;
				}

				var errorMessage = $"ActivePlugInSteps: could not find PlugIn Step with Id {plugInStepId}";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Settings Check" });
				result = StoppingPoint.OnErrors;
				Tracing.Trace($"{errorMessage}", 1, TracingCategory.Error, Name);
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("ActiveWorkflows", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Same pattern as the plug-in step check, applied to workflow records on the target.
			var workflows = (await _targetConnection.RetrieveRecords(QueryType.All, "workflow", null, null, null, Config.Configuration.ActiveWorkflows)).Select(record => record.Id).ToList();
			foreach (var workflowId in Config.Configuration.ActiveWorkflows)
			{
				if (workflows.Contains(workflowId))
				{
					continue;
				}

				var errorMessage = $"ActiveWorkflows: could not find Workflow with Id {workflowId}";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Settings Check" });
				result = StoppingPoint.OnErrors;
				Tracing.Trace($"{errorMessage}", 1, TracingCategory.Error, Name);
			}

			_configurationCheckTracker.IncrementCurrent();

			Tracing.Trace("DefaultTimeZoneCode", 1, TracingCategory.Timing, "ConfigurationCheck");
			// Zero is treated as not configured, so any setting that leaves the code at its
			// default triggers OnErrors.
			if (Config.Configuration.DefaultTimeZoneCode == 0)
			{
				var errorMessage = $"Default TimeZone <DefaultTimeZoneCode> not configured.";
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Settings Check" });
				result = StoppingPoint.OnErrors;

				Tracing.Trace($"{errorMessage}", 1, TracingCategory.Error, Name);
			}

			_configurationCheckTracker.IncrementCurrent();

			// These files are only validated when present; a missing file is skipped without any
			// message.
			var configFileNames = new List<string>() { "counter.xml", "mapping.xml", "pluginsteps.xml", "processes.xml"};

			foreach (var fileName in configFileNames)
			{
				var path = Path.Combine(Config.ConfigFolderPath, fileName);
				if (!File.Exists(path))
				{
					continue;
				}

				// The root element is read for source and target attributes; malformed XML makes
				// XElement.Parse throw and ends Process before the statuses are set to Finished.
				var configXml = XElement.Parse(File.ReadAllText(path));
				var source = configXml.Attribute("source")?.Value;
				var target = configXml.Attribute("target")?.Value;

				// A trailing slash is trimmed from each configured address so that an AbsoluteUri
				// ending in "/" still equals a stored value without it; a missing attribute reads
				// as null and so always counts as a mismatch.
				if (source != Config.Configuration.SourceCredentials.Address.AbsoluteUri.TrimEnd('/') ||
				    target != Config.Configuration.TargetCredentials.Address.AbsoluteUri.TrimEnd('/'))
				{
					var errorMessage = fileName + " - Source and/or Target URL does not match current configuration.";
					EntityProgressTracker.Alert(errorMessage);
					ErrorLog.AddError(new InformationEntities.CtoError(errorMessage) { RequestName = "Settings Check" });
					// Files saved against different environments block the run outright by setting
					// Never.
					result = StoppingPoint.Never;
					Tracing.Trace($"{errorMessage}", 1, TracingCategory.Error, Name);
				}
			}



			// Final increment brings the tracker to its total of 14 before both trackers are
			// marked Finished.
			_configurationCheckTracker.IncrementCurrent();
			_configurationCheckTracker.Status = ProcessStatus.Finished;
			EntityProgressTracker.Status = ProcessStatus.Finished;
			Tracing.Trace("End", 1, TracingCategory.Timing, "ConfigurationCheck");

			// Restores Never in case a later section replaced it with a milder value after a load
			// error.
			if (Config.Configuration.ErrorOnLoad)
			{
				result = StoppingPoint.Never;
			}

			return result;
		}
	}
}
