/*
 * Builds lazy, shared caches of source time zones and per-user settings for converters, and looks
 * up target attribute metadata. Each cache is loaded once on first use, behind its own single-slot
 * semaphore, so concurrent callers wait for a single retrieval. Source time zone codes are matched
 * to local system time zones by their standard name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.Converter
{
    public class ConverterContext
    {
        private readonly SourceCrmConnection _sourceCrm;
        private readonly TargetCrmConnection _targetCrm;

        /// <summary>
        /// Maps a source timezonecode to the local TimeZoneInfo whose Id equals the record's
        /// standardname. It stays null until the first successful load.
        /// </summary>
        private Dictionary<int, System.TimeZoneInfo> _sourceTimeZones;
        private Dictionary<System.Guid, Entity> _sourceUsersSettings;
        /// <summary>
        /// A count of 1 makes each semaphore an async lock around its cache's first load.
        /// </summary>
        private readonly SemaphoreSlim _timeZoneGatekeeper = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _userSettingsGatekeeper = new SemaphoreSlim(1, 1);

        public ConverterContext(SourceCrmConnection sourceCrm, TargetCrmConnection targetCrm)
        {
            _sourceCrm = sourceCrm;
            _targetCrm = targetCrm;
        }

        public async Task<TimeZoneInfo> GetSourceTimeZoneByCode(int timeZoneCode)
        {
            // Returns null for codes whose standard name has no matching local time zone.
            await GetSourceTimeZones();
            if (_sourceTimeZones.ContainsKey(timeZoneCode))
            {
                return _sourceTimeZones[timeZoneCode];
            }

            return null;
        }

        private async Task GetSourceTimeZones()
        {
            await _timeZoneGatekeeper.WaitAsync();
            // The cache is checked only after the lock is taken, so later waiters see the loaded
            // cache and skip another retrieval.
            if (_sourceTimeZones != null)
            {

                _timeZoneGatekeeper.Release();
                return;
            }

            try
            {
                // Source records whose standardname matches no local Id are dropped. A duplicate
                // timezonecode among the remaining records would make ToDictionary throw.
                var localTimeZones = TimeZoneInfo.GetSystemTimeZones().ToLookup(item => item.Id, item => item);
                var allTimeZones = await _sourceCrm.RetrieveRecords(QueryType.TimeZones);
                _sourceTimeZones = allTimeZones
                    .Where(record => localTimeZones.Contains(record.GetAttributeValue<string>("standardname")))
                    .ToDictionary(item => item.GetAttributeValue<int>("timezonecode"), item => localTimeZones[item.GetAttributeValue<string>("standardname")].FirstOrDefault());
            }
            catch
            {
                // The lock is released before rethrowing so other callers are not blocked. The
                // cache stays null, so the next call retries the load.
                _timeZoneGatekeeper.Release();
                throw;
            }

            _timeZoneGatekeeper.Release();
        }

        public async Task<int> GetSourceUserTimeZoneCode(EntityReference userReference)
        {
            await GetSourceUsersSettings();

            // A null reference or a user with no settings record falls back to the configured
            // default code.
            if (userReference == null || !_sourceUsersSettings.ContainsKey(userReference.Id))
            {
                return Configuration.DefaultTimeZoneCode;
            }

            return _sourceUsersSettings[userReference.Id].GetAttributeValue<int>("timezonecode");
        }

        private async Task GetSourceUsersSettings()
        {
            await _userSettingsGatekeeper.WaitAsync();

            if (_sourceUsersSettings != null)
            {
                _userSettingsGatekeeper.Release();
                return;
            }

            try
            {
                var usersSettings = await _sourceCrm.RetrieveRecords(QueryType.ConversionContextUsersSettings);
                _sourceUsersSettings = usersSettings.ToDictionary(record => record.Id, record => record);
            }
            catch
            {
                _userSettingsGatekeeper.Release();
                throw;
            }

            _userSettingsGatekeeper.Release();
        }

        public async Task<AttributeMetadata> GetTargetAttributeMetadata(string entityName, string attributeName)
        {
            var entityMetadata = await _targetCrm.MetadataCache.GetEntityMetadata(entityName);
            // Returns null when the entity has no attribute with exactly this logical name.
            return entityMetadata.Attributes.FirstOrDefault(attribute => attribute.LogicalName == attributeName);
        }
    }
}
