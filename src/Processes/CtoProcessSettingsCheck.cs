/*
 * Compares organization-level settings of a source and a target CRM before a migration and turns
 * every mismatch or unwanted target setting into an alert, an error-log entry and a trace.
 * SettingsCheck runs as a pre-check process: Process loads the organization record of both
 * systems, the user settings of the configured calling users, the fiscal year settings and, when
 * applicable, entitlement allocation-type mappings, then runs a fixed sequence of checks. Each
 * check may assign the returned StoppingPoint, and a progress tracker is advanced once per check.
 * The checks that assign OnWarnings all run before those that assign OnErrors, so a later warning
 * cannot replace an earlier error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Processes
{
	/// <summary>
	/// Pre-check process whose Process result is Always when no check failed, OnWarnings when only
	/// warning-level checks failed, and OnErrors when any error-level check failed or settings
	/// could not be loaded.
	/// </summary>
	public sealed class SettingsCheck : CtoProcess<StoppingPoint>
	{
		public sealed override string Name { get; } = "SettingsCheck";

		private readonly SourceCrmConnection _sourceConnection;
		private readonly TargetCrmConnection _targetConnection;
		/// <summary>
		/// The total of 13 equals the number of IncrementCurrent calls in Process, so adding or
		/// removing a check requires changing this number too.
		/// </summary>
		private readonly ProgressTracker _settingsCheckTracker = new ProgressTracker("Check Target Settings", 13);

		/// <summary>
		/// Only stores the two connections and builds the entity-level tracker around the settings
		/// tracker; no CRM call happens until Process runs.
		/// </summary>
		public SettingsCheck(SourceCrmConnection sourceConnection, TargetCrmConnection targetConnection) : base(CtoStage.PreCheck, "SettingsCheck")
		{
			_sourceConnection = sourceConnection;
			_targetConnection = targetConnection;

			Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

			EntityProgressTracker = new EntityProgressTracker(
				"Settings",
				null,
				null,
				_settingsCheckTracker);

			Tracing.Trace("End", 1, TracingCategory.Timing, Name);
		}

		/// <summary>
		/// Runs every check even after earlier failures so that all problems are reported in one
		/// pass; only missing organization settings end it early.
		/// </summary>
		public override async Task<StoppingPoint> Process()
		{
			Tracing.Trace("Start", 1, TracingCategory.Timing, Name);

			// Mark Entity Tracker as running
			EntityProgressTracker.Status = ProcessStatus.Running;
			_settingsCheckTracker.Status = ProcessStatus.Running;

			//Get Settings
			var getSourceSettings = _sourceConnection.ExecuteRetrieveMultiple(new QueryExpression("organization") { ColumnSet = new ColumnSet(true) });
			var getTargetSettings = _targetConnection.ExecuteRetrieveMultiple(new QueryExpression("organization") { ColumnSet = new ColumnSet(true) });

			// These tasks are started here but awaited much later, just before the time zone
			// check, so the user lookups overlap with the settings and fiscal year retrievals.
			var getSourceCallingUsers = _sourceConnection.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.UserSettings), recordIds: Config.Configuration.SourceCredentials.Credentials.Select(item => item.UserId));
			var getTargetCallingUsers = _targetConnection.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.UserSettings), recordIds: Config.Configuration.TargetCredentials.Credentials.Select(item => item.UserId));


			// Only the organization settings are awaited here; the calling-user tasks keep
			// running.
			await Task.WhenAll(getSourceSettings, getTargetSettings);

			Entity sourceSettings = (await getSourceSettings).Entities.FirstOrDefault();
			Tracing.Trace("sourceSettings", 1, TracingCategory.Values, Name, sourceSettings);
			// Both lookups are checked and logged before returning, so a failure on either side is
			// reported even when the other side also failed.
			if (sourceSettings == null)
			{
				EntityProgressTracker.Alert("Failled to retrieve settings from source crm.");
				ErrorLog.AddError(new CtoError("Failled to retrieve settings from source crm.")
				{
					RequestName = "Settings Check"
				});
				Tracing.Trace("Failled to retrieve settings from source crm.", 1, TracingCategory.Error, Name);
			}

			Entity targetSettings = (await getTargetSettings).Entities.FirstOrDefault();
			Tracing.Trace("targetSettings", 1, TracingCategory.Values, Name, targetSettings);
			if (targetSettings == null)
			{
				EntityProgressTracker.Alert("Failled to retrieve settings from target crm.");
				ErrorLog.AddError(new CtoError("Failled to retrieve settings from target crm.")
				{
					RequestName = "Settings Check"
				});
				Tracing.Trace("Failled to retrieve settings from target crm.", 1, TracingCategory.Error, Name);
			}

			if (sourceSettings == null || targetSettings == null)
			{
				// Both trackers are marked finished even on this early exit, although fewer than
				// 13 steps were counted.
				_settingsCheckTracker.Status = ProcessStatus.Finished;
				EntityProgressTracker.Status = ProcessStatus.Finished;
				Tracing.Trace("End - could not retrieve Settings", 1, TracingCategory.Timing, Name);
				return StoppingPoint.OnErrors;
			}

			// Every check below only assigns this value, so the result reflects the level of the
			// last failing check; this is why warning checks come first.
			StoppingPoint result = StoppingPoint.Always;

			//Check if plug-in trace log is deactivated
			if (!targetSettings.Contains("plugintracelogsetting") || targetSettings.GetAttributeValue<OptionSetValue>("plugintracelogsetting").Value != 0)
			{
				EntityProgressTracker.Alert("Plug-In TraceLog ist not deaktivated on target crm.");
				ErrorLog.AddError(new CtoError("Plug-In TraceLog ist not deaktivated on target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnWarnings;
				Tracing.Trace("Plug-In TraceLog ist not deaktivated on target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();


			// Missing or true both fail; only an explicit false passes.
			if (!targetSettings.Contains("isauditenabled") || targetSettings.GetAttributeValue<bool>("isauditenabled"))
			{
				EntityProgressTracker.Alert("Auditing is enabled in target crm.");
				ErrorLog.AddError(new CtoError("Auditing is enabled in target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnWarnings;
				Tracing.Trace("Auditing is enabled in target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			// Check if Out of the box pricing calculation is deactivated
			if (!targetSettings.Contains("oobpricecalculationenabled") || targetSettings.GetAttributeValue<bool>("oobpricecalculationenabled"))
			{
				EntityProgressTracker.Alert("Price Calculation is enabled in target crm.");
				ErrorLog.AddError(new CtoError("Price Calculation is enabled in target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnWarnings;
				Tracing.Trace("Price Calculation is enabled in target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Check if Fiscal setting are the same
			Entity sourceFiscalYearSettings = (await _sourceConnection.RetrieveRecords(QueryType.FiscalYearSettings)).FirstOrDefault();
			Tracing.Trace("sourceFiscalYearSettings", 1, TracingCategory.Values, Name, sourceFiscalYearSettings);
			Entity targetFiscalYearSettings = (await _targetConnection.RetrieveRecords(QueryType.FiscalYearSettings)).FirstOrDefault();
			Tracing.Trace("targetFiscalYearSettings", 1, TracingCategory.Values, Name, targetFiscalYearSettings);
			if (sourceFiscalYearSettings != null && targetFiscalYearSettings != null)
			{
				// Only attributes present on the source record are compared, so an attribute that
				// exists only on the target is never reported.
				foreach (var attribute in sourceFiscalYearSettings.Attributes)
				{
					// The organization id differs between the two systems by nature and would
					// otherwise always be reported.
					if (attribute.Key == "organizationid")
					{
						continue;
					}

					bool isEqual = false;
					if (targetFiscalYearSettings.Contains(attribute.Key))
					{
						// Option sets are compared by their numeric value, for example 3 on both
						// sides counts as equal; other values use Equals on the boxed value.
						if (attribute.Value is OptionSetValue sourceOptionSetValue)
						{
							isEqual = sourceOptionSetValue.Value == targetFiscalYearSettings.GetAttributeValue<OptionSetValue>(attribute.Key).Value;
						}
						else
						{
							isEqual = attribute.Value.Equals(targetFiscalYearSettings[attribute.Key]);
						}
					}

					if (isEqual)
					{
						continue;
					}

					// The message prefers the formatted (display) value over the raw value; the
					// target shows "n/a" when the attribute is absent there.
					string sourceValue = attribute.Value.ToString();
					if (sourceFiscalYearSettings.FormattedValues.ContainsKey(attribute.Key))
					{
						sourceValue = sourceFiscalYearSettings.FormattedValues[attribute.Key];
					}
					string targetValue = "n/a";
					if (targetFiscalYearSettings.FormattedValues.ContainsKey(attribute.Key))
					{
						targetValue = targetFiscalYearSettings.FormattedValues[attribute.Key];
					}
					else if (targetFiscalYearSettings.Contains(attribute.Key))
					{
						targetValue = targetFiscalYearSettings[attribute.Key].ToString();
					}

					string errorMessage = $"Fiscal Year Setting {attribute.Key} does not match between source and target crm. Source: {sourceValue} Target: {targetValue}";
					EntityProgressTracker.Alert(errorMessage);
					ErrorLog.AddError(new CtoError(errorMessage)
					{
						RequestName = "Settings Check"
					});
					result = StoppingPoint.OnWarnings;
					Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
				}
			}
			else
			{
				// Reached when either fiscal year record is missing, so no per-attribute
				// comparison is possible.
				EntityProgressTracker.Alert("Fiscal Year Settings do not match between source and target crm. ");
				ErrorLog.AddError(new CtoError("Fiscal Year Settings do not match between source and target crm. ")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnWarnings;
				Tracing.Trace("Fiscal Year Settings do not match between source and target crm. ", 1, TracingCategory.Error, Name);
			}


			_settingsCheckTracker.IncrementCurrent();

			//Check if fullname convention matches.
			if (!sourceSettings.Contains("fullnameconventioncode") || !targetSettings.Contains("fullnameconventioncode") ||
			    sourceSettings.GetAttributeValue<OptionSetValue>("fullnameconventioncode").Value !=
			    targetSettings.GetAttributeValue<OptionSetValue>("fullnameconventioncode").Value)
			{
				EntityProgressTracker.Alert("Fullname convention does not match between source and target crm.");
				ErrorLog.AddError(new CtoError("Fullname convention does not match between source and target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Fullname convention does not match between source and target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Check upload file size on target
			if (!sourceSettings.Contains("maxuploadfilesize") || !targetSettings.Contains("maxuploadfilesize") ||
			    sourceSettings.GetAttributeValue<int>("maxuploadfilesize") >
			    targetSettings.GetAttributeValue<int>("maxuploadfilesize"))
			{
				EntityProgressTracker.Alert("Max Upload File Size is less in target crm than in source crm.");
				ErrorLog.AddError(new CtoError("Max Upload File Size is less in target crm than in source crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Max Upload File Size is less in target crm than in source crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Duplicate detection
			if (!targetSettings.Contains("isduplicatedetectionenabled") || targetSettings.GetAttributeValue<bool>("isduplicatedetectionenabled"))
			{
				EntityProgressTracker.Alert("Duplicate Detection is enabled in target crm.");
				ErrorLog.AddError(new CtoError("Duplicate Detection is enabled in target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Duplicate Detection is enabled in target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Cascade status update
			if (!targetSettings.Contains("cascadestatusupdate") || targetSettings.GetAttributeValue<bool>("cascadestatusupdate")
			    || !targetSettings.Contains("restrictstatusupdate") || targetSettings.GetAttributeValue<bool>("restrictstatusupdate"))
			{
				EntityProgressTracker.Alert("Cascade incident setting is enabled.");
				ErrorLog.AddError(new CtoError("Cascade incident setting is enabled.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Cascade incident setting is enabled.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Prevent upload of executable files in notes
			if (!sourceSettings.Contains("blockedattachments") || !targetSettings.Contains("blockedattachments") ||
			    sourceSettings.GetAttributeValue<string>("blockedattachments") != targetSettings.GetAttributeValue<string>("blockedattachments"))
			{
				EntityProgressTracker.Alert("Blocked Attachment setting does not match between source and target crm.");
				ErrorLog.AddError(new CtoError("Blocked Attachment setting does not match between source and target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Blocked Attachment setting does not match between source and target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Time Zone code check

			var sourceCallingUsers = await getSourceCallingUsers;
			var targetCallingUsers = await getTargetCallingUsers;

			// The time zone codes come from aliased columns of the user settings query; source and
			// target codes are pooled into one list before deduplication.
			List<int> timeZoneCodes = sourceCallingUsers.Select(record => (int)record.GetAttributeValue<AliasedValue>("Settings.timezonecode").Value).ToList();
			timeZoneCodes.AddRange(targetCallingUsers.Select(record => (int)record.GetAttributeValue<AliasedValue>("Settings.timezonecode").Value).ToList());
			timeZoneCodes = timeZoneCodes.Distinct().ToList();
			Tracing.Trace("timeZoneCodes", 1, TracingCategory.Values, Name, timeZoneCodes);

			// Any second distinct code fails: source users with 85 and 85 plus a target user with
			// 110 give the distinct codes 85 and 110 and a count of 2. With no calling users the
			// count is 0 and the check passes.
			if (timeZoneCodes.Count > 1)
			{
				var zimeZoneErrorBuilder = new StringBuilder();
				zimeZoneErrorBuilder.AppendLine("TimeZone Settings do not match between Source and Target Calling Users.");
				// The message lists every calling user on both sides with the time zone name, not
				// only the users that differ.
				foreach (var sourceCallingUser in sourceCallingUsers)
				{
					zimeZoneErrorBuilder.AppendLine($"Source - {sourceCallingUser.GetAttributeValue<string>("fullname")} - {sourceCallingUser.GetAttributeValue<AliasedValue>("TimeZone.standardname").Value}");
				}
				foreach (var targetCallingUser in targetCallingUsers)
				{
					zimeZoneErrorBuilder.AppendLine($"Target - {targetCallingUser.GetAttributeValue<string>("fullname")} - {targetCallingUser.GetAttributeValue<AliasedValue>("TimeZone.standardname").Value}");
				}

				string errorMessage = zimeZoneErrorBuilder.ToString();
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new CtoError(errorMessage)
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Check if the target calling users use the default language of the target organization.
			int targetOrgLanguage = targetSettings.GetAttributeValue<int>("languagecode");

			// The header line is written up front but the message is only used when at least one
			// user is added.
			StringBuilder languageErrorBuilder = new StringBuilder();
			languageErrorBuilder.AppendLine("Some Target Calling Users are not using the default language for the target organization.");
			bool hasLanguageErrors = false;

			foreach (var targetCallingUser in targetCallingUsers)
			{
				// A missing aliased value yields null, and null never equals the organization
				// language, so such a user is reported with an empty code.
				int? userLanguageCode = targetCallingUser.GetAttributeValue<AliasedValue>("Settings.uilanguageid")?.Value as int?;
				if (userLanguageCode == targetOrgLanguage)
				{
					continue;
				}

				hasLanguageErrors = true;
				languageErrorBuilder.AppendLine($"{targetCallingUser.GetAttributeValue<string>("fullname")} - {userLanguageCode}");
			}

			if (hasLanguageErrors)
			{
				var errorMessage = languageErrorBuilder.ToString();
				EntityProgressTracker.Alert(errorMessage);
				ErrorLog.AddError(new CtoError(errorMessage)
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
			}

			// This step is counted even when no user differs.
			_settingsCheckTracker.IncrementCurrent();

			//Check if data encryption is enabled
			IsDataEncryptionActiveResponse isDataEncryptionActiveResponse =
				(IsDataEncryptionActiveResponse)await _targetConnection.Execute(
					new IsDataEncryptionActiveRequest());

			// Unlike the earlier target checks, this one fails when the feature is off.
			if (!isDataEncryptionActiveResponse.IsActive)
			{
				EntityProgressTracker.Alert("Data Encryption is not enabled in target crm.");
				ErrorLog.AddError(new CtoError("Data Encryption is not enabled in target crm.")
				{
					RequestName = "Settings Check"
				});
				result = StoppingPoint.OnErrors;
				Tracing.Trace("Data Encryption is not enabled in target crm.", 1, TracingCategory.Error, Name);
			}

			_settingsCheckTracker.IncrementCurrent();

			//Check Entitlement Entity Allocation Type mapping
			if (!Config.Configuration.ExcludedEntities.Contains("entitlement") && (await _sourceConnection.GetCrmVersion()).Major >= 9)
			{
				// Used mappings come from the source and configured mappings from the target, read
				// from different attribute names (allocationtypecode versus allocationtype).
				var usedMappingRecords = await _sourceConnection.RetrieveRecords(QueryType.UsedEntitlementEntiyAllocationTypeMappings);
				var configredMappingRecords = await _targetConnection.RetrieveRecords(QueryType.ConfiguredEntitlementEntityAllocationTypeMappings);

				// Both sides become tuples of nullable option values, so a missing value becomes
				// null and Contains compares the tuples by value, including nulls.
				var usedMappings = usedMappingRecords.Select(record => (record.GetAttributeValue<OptionSetValue>("allocationtypecode")?.Value, record.GetAttributeValue<OptionSetValue>("entitytype")?.Value)).ToList();
				var configuredMappings = configredMappingRecords.Select(record => (record.GetAttributeValue<OptionSetValue>("allocationtype")?.Value, record.GetAttributeValue<OptionSetValue>("entitytype")?.Value)).ToList();


				// Each missing pair is reported on its own, and a pair that appears more than once
				// in the source list is reported once per occurrence.
				foreach (var mapping in usedMappings)
				{
					if (configuredMappings.Contains(mapping))
					{
						continue;
					}

					var errorMessage = $"Missing Entitlement Entiy AllocationType mapping record ({mapping.Item1},{mapping.Item2}) in target crm.";
					EntityProgressTracker.Alert(errorMessage);
					ErrorLog.AddError(new CtoError(errorMessage)
					{
						RequestName = "Settings Check"
					});
					result = StoppingPoint.OnErrors;
					Tracing.Trace(errorMessage, 1, TracingCategory.Error, Name);
				}
			}

			_settingsCheckTracker.IncrementCurrent();


			// Both trackers are marked finished only after all 13 steps have been counted.
			_settingsCheckTracker.Status = ProcessStatus.Finished;
			EntityProgressTracker.Status = ProcessStatus.Finished;
			Tracing.Trace("result", 1, TracingCategory.Results, Name, result);
			Tracing.Trace("End", 1, TracingCategory.Timing, Name);
			return result;
		}
	}
}
