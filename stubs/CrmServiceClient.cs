// Stands in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient (package Microsoft.CrmSdk.XrmTooling.CoreAssembly),
// which is not served here, and for the CRM server behind it, which can't be had here: a connection string's client
// serves the in-memory organization of the CRM stand-in that its Url names (CrmToOnline.StandIn.Organization);
// the OrganizationServiceProxy form only forwards to the proxy. Only the members that the program calls.
using System;
using System.Data.Common;
using CrmToOnline.StandIn;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    /// <summary>
    ///     A connection to a CRM organization.
    /// </summary>
    /// <remarks>
    ///     Sign-in is not rebuilt: any non-empty login (user and password, client id and secret or thumbprint) is accepted,
    ///     and the calling user is the organization file's own. Without an organization file for the Url the client is not
    ///     ready, with <see cref="LastCrmError" /> and <see cref="LastCrmException" /> set.
    /// </remarks>
    public class CrmServiceClient : IOrganizationService
    {
        private readonly Organization _organization;
        private Guid _callerId;

        /// <summary>Connects with a connection string (AuthType, Url, Username/Password or ClientId/ClientSecret/Thumbprint ...).</summary>
        /// <param name="crmConnectionString">The connection string; values may be quoted, with '' for a quote.</param>
        public CrmServiceClient(string crmConnectionString)
        {
            try
            {
                var settings = new DbConnectionStringBuilder { ConnectionString = crmConnectionString };
                string Setting(params string[] keys)
                {
                    foreach (var key in keys)
                    {
                        if (settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
                        {
                            return Convert.ToString(value);
                        }
                    }
                    return null;
                }

                var url = Setting("Url", "ServiceUri") ?? throw new ArgumentException("The connection string names no Url.");
                if (Setting("Username", "ClientId", "AppId") == null || Setting("Password", "ClientSecret", "Thumbprint") == null)
                {
                    throw new UnauthorizedAccessException($"{Setting("AuthType") ?? "The"} login needs a user or client id and a password, secret or thumbprint.");
                }
                _organization = Organization.Open(new Uri(url));
                IsReady = true;
            }
            catch (Exception exception)
            {
                LastCrmException = exception;
                LastCrmError = exception.Message;
            }
        }

        /// <summary>Wraps an authenticated organization service proxy (on-premise); every call goes to the proxy.</summary>
        public CrmServiceClient(OrganizationServiceProxy externalOrganizationServiceProxy)
        {
            OrganizationServiceProxy = externalOrganizationServiceProxy ?? throw new ArgumentNullException(nameof(externalOrganizationServiceProxy));
            IsReady = true;
        }

        /// <summary>The timeout of the connections.</summary>
        public static TimeSpan MaxConnectionTimeout { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>The number of retries of a failed call (the stand-in does not retry).</summary>
        public int MaxRetryCount { get; set; } = 10;

        /// <summary>Whether the connection is established.</summary>
        public bool IsReady { get; }

        /// <summary>The last error of the connection.</summary>
        public string LastCrmError { get; }

        /// <summary>The last exception of the connection.</summary>
        public Exception LastCrmException { get; }

        /// <summary>The proxy of the on-premise form, null for a connection string's client.</summary>
        public OrganizationServiceProxy OrganizationServiceProxy { get; }

        /// <summary>The user on whose behalf calls are made (impersonation); Guid.Empty for the calling user.</summary>
        public Guid CallerId
        {
            get => OrganizationServiceProxy?.CallerId ?? _callerId;
            set
            {
                if (OrganizationServiceProxy != null)
                {
                    OrganizationServiceProxy.CallerId = value;
                }
                _callerId = value;
            }
        }

        /// <summary>The id of the logged in user.</summary>
        public Guid GetMyCrmUserId() =>
            OrganizationServiceProxy != null ? ((WhoAmIResponse)OrganizationServiceProxy.Execute(new WhoAmIRequest())).UserId : Ready.UserId;

        private Organization Ready => _organization ?? throw new InvalidOperationException(LastCrmError ?? "The connection is not ready.");

        /// <inheritdoc />
        public OrganizationResponse Execute(OrganizationRequest request) =>
            OrganizationServiceProxy != null ? OrganizationServiceProxy.Execute(request) : Ready.Execute(request, _callerId);

        /// <inheritdoc />
        public Guid Create(Entity entity) => (Guid)Execute(new CreateRequest { Target = entity }).Results["id"];

        /// <inheritdoc />
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            ((RetrieveResponse)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet })).Entity;

        /// <inheritdoc />
        public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

        /// <inheritdoc />
        public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });

        /// <inheritdoc />
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        /// <inheritdoc />
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        /// <inheritdoc />
        public EntityCollection RetrieveMultiple(QueryBase query) =>
            ((RetrieveMultipleResponse)Execute(new RetrieveMultipleRequest { Query = query })).EntityCollection;
    }
}
