/*
 * Holds one licence key, checks its signature and reads organization name, organization id,
 * version, user count and expiry from the signed XML, then tests those values against a target CRM
 * connection. Setting Key resets Type and parses the key again. ValidateLicenceKey runs under a
 * one-slot semaphore, parses once more, queries the user count and the organization record, and
 * collects a message for each failed check. The organization record is loaded once into a field
 * that the name and id lookups share. GetLicenceRequest uses the same lookups to build a request
 * XML with the element names the parser reads.
 */
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace CrmToOnline
{
    internal class LicenceManager
    {
        /// <summary>
        /// Sole instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static LicenceManager Licence = new LicenceManager();

        private LicenceManager()
        {
        }
        /// <summary>
        /// Initial and maximum count of 1, so only one ValidateLicenceKey call runs its checks at a
        /// time; the release is in the finally block, so a thrown exception still frees it.
        /// </summary>
        private readonly SemaphoreSlim _keyValidation = new SemaphoreSlim(1, 1);

        private string _key;

        public string Key
        {
            get => _key;
            set
            {
                // Assigning the same string again skips the reset, so Type keeps its last
                // validated value.
                if (value == _key)
                {
                    return;
                }

                _key = value;
                // A new key has no licence type until ValidateLicenceKey runs; parsing here only
                // refreshes the detail properties, and its result is ignored.
                Type = LizenzTyp.None;
                ParseLicenceKey();
            }
        }

        public string OrganizationName { get; private set; }

        public Guid OrganizationId { get; private set; }

        public Version Version { get; private set; }

        public int Users { get; private set; }

        public DateTime? ExpirationDate { get; private set; }

        public LizenzTyp Type { get; private set; } = LizenzTyp.None;

        /// <summary>
        /// Returns false and clears every detail property when the signature check fails. On
        /// success each element is read with TryParse, so a missing or unparsable element leaves
        /// that property at its previous value.
        /// </summary>
        private bool ParseLicenceKey()
        {
            var donaubauer = new Donaubauer.Licensing();
            if (!donaubauer.CheckLicenceSignatureOnly(Key, out XmlDocument xDoc))
            {
                OrganizationName = null;
                OrganizationId = Guid.Empty;
                Version = null;
                Users = 0;
                ExpirationDate = null;
                return false;
            }

            OrganizationName = xDoc?.SelectSingleNode("//orgname")?.InnerText;
            if (Guid.TryParse(xDoc?.SelectSingleNode("//organizationid")?.InnerText, out Guid organizationId))
            {
                OrganizationId = organizationId;
            }

            if (Version.TryParse(xDoc?.SelectSingleNode("//version")?.InnerText ?? string.Empty, out Version result))
            {
                Version = result;
            }

            if (int.TryParse(xDoc?.SelectSingleNode("//user")?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out int user))
            {
                Users = user;
            }

            // Read with invariant culture, and a date string without a zone is taken as UTC.
            if (DateTime.TryParse(xDoc?.SelectSingleNode("//expirationdate")?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime expirationDate))
            {
                ExpirationDate = expirationDate;
            }

            return true;
        }

        /// <summary>
        /// Connection for the organization lookups, set by ValidateLicenceKey and GetLicenceRequest
        /// before those lookups run.
        /// </summary>
        private TargetCrmConnection _connection;

        /// <summary>
        /// An empty list means Type ended as Standard. The checks after parsing run independently,
        /// so several messages can come back, and any later failure turns Demo into None.
        /// </summary>
        public async Task<List<string>> ValidateLicenceKey(TargetCrmConnection connection)
        {
            var status = new List<string>();
            if (connection == null)
            {
                status.Add("no Connection");
                Type = LizenzTyp.None;
                return status;
            }
            try
            {
                await _keyValidation.WaitAsync();

                _connection = connection;

                if (string.IsNullOrWhiteSpace(Key))
                {
                    status.Add("no Licence Key");
                    Type = LizenzTyp.None;
                    return status;
                }

                if (!ParseLicenceKey())
                {
                    status.Add("Licence Key invalid");
                    Type = LizenzTyp.None;
                    return status;
                }

                Type = LizenzTyp.Standard;

                // Example: a licence with user 25 and 30 users in the target gives None; a licence
                // with user 0 and at least one user in the target gives Demo.
                if ((await _connection.RetrieveRecords(QueryType.UserCount)).Count > Users)
                {
                    if (Users == 0)
                    {
                        status.Add("Demo Mode");
                        Type = LizenzTyp.Demo;
                    }
                    else
                    {
                        status.Add("More user in target system than accounted for in licence");
                        Type = LizenzTyp.None;
                    }
                }

                // An empty organization name in the licence skips the name check, while the id is
                // always compared.
                if (!string.IsNullOrWhiteSpace(OrganizationName) && OrganizationName != await GetOrganizationName())
                {
                    status.Add("incorrect Organization Name");
                    Type = LizenzTyp.None;
                }

                if (OrganizationId != await GetOrganizationId())
                {
                    status.Add("incorrect Organization Id");
                    Type = LizenzTyp.None;
                }

                // Compares calendar days, so the licence still passes on its expiry date; with no
                // date the lifted comparison is false and the check passes.
                if (ExpirationDate?.Date < DateTime.Today)
                {
                    status.Add("Licence Key expired");
                    Type = LizenzTyp.None;
                }

                var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Major must match and the running minor may not exceed the licence's, e.g.
                // licence 2.3 accepts build 2.1 and 2.3 but not 2.4 or 3.0.
                if (assemblyVersion.Major != Version.Major || assemblyVersion.Minor > Version.Minor)
                {
                    status.Add("Licence version is invalid");
                    Type = LizenzTyp.None;
                }
            }
            catch (Exception ex)
            {
                Type = LizenzTyp.None;
                status.Add(ex.Message);
            }
            finally
            {
                _keyValidation.Release();
            }

            return status;
        }

        /// <summary>
        /// Organization record shared by both lookups; once loaded it is reused and never reloaded.
        /// </summary>
        private Entity _organization;

        private async Task<string> GetOrganizationName()
        {
            if (_organization == null)
            {
                _organization = (await _connection.RetrieveRecords(QueryType.Organization))?.FirstOrDefault();
            }
            return _organization?.GetAttributeValue<string>("name");
        }

        private async Task<Guid> GetOrganizationId()
        {
            if (_organization == null)
            {
                _organization = (await _connection.RetrieveRecords(QueryType.Organization))?.FirstOrDefault();
            }
            // Falls back to Guid.Empty when no organization record was returned.
            return _organization?.GetAttributeValue<Guid>("organizationid") ?? Guid.Empty;
        }

        public async Task<string> GetLicenceRequest(TargetCrmConnection connection)
        {
            _connection = connection;

            var orgname = await GetOrganizationName();
            var organizationid = await GetOrganizationId();
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            return $"<CrmToOnline><orgname>{orgname}</orgname><organizationid>{organizationid}</organizationid><version>{version}</version><user>0</user></CrmToOnline>";
        }
    }
}
