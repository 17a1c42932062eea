/*
 * Base for CRM connection credentials: static factories choose a concrete subclass by AuthType,
 * either empty or built from an XML config element, and the label helpers give per-type field
 * names. Subclasses store the login and secret, serialize to XML and build a CrmServiceClient.
 * TryLogin calls GetClient on a worker thread and copies readiness, errors, the current user id
 * and the server version into the shared properties, so those hold results only after the returned
 * task completes.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmToOnline.OrganizationService
{
    public abstract class CrmCredentials
    {
        public Guid UserId { get; set; }
        public Version CrmVersion { get; set; }

        #region Read only Properties

        /// <summary>
        /// Written by TryLogin: false when GetClient throws, otherwise the client's own IsReady
        /// value.
        /// </summary>
        public bool IsReady { get; protected set; }

        public string LastCrmError { get; set; }
        public Exception LastCrmException { get; set; }

        #endregion

        #region abstract Properties

        public abstract AuthType AuthType { get; }

        #endregion

        #region Methods

        public abstract bool SetLogin(string login);
        public abstract string GetLogin();
        public abstract bool SetPassword(string password);
        public abstract string GetPassword();

        public abstract XElement ToXml(bool savePassword);
        public abstract CrmServiceClient GetClient(Uri serverUri);
        public abstract bool IsEmpty();
        public abstract override string ToString();

        #endregion

        #region Static Methods

        /// <summary>
        /// Returns an empty instance for the four supported types; Unknown or any other value
        /// throws ArgumentException.
        /// </summary>
        public static CrmCredentials Create(AuthType authType)
        {
            switch (authType)
            {
                case AuthType.OAuth:
                    return new CrmOAuthCredentials();
                case AuthType.OnPremise:
                    return new CrmOnPremiseCredentials();
                case AuthType.Certificate:
                    return new CrmCertificateCredentials();
                case AuthType.ClientSecret:
                    return new CrmClientSecretCredentials();
                default:
                    throw new ArgumentException("Unknown AuthType", nameof(authType));
            }
        }

        public static CrmCredentials Create(XElement configElement, AuthType defaultAuthType)
        {
            // A missing or unparseable attribute makes TryParse leave the enum's default value in
            // authType; when the result equals Unknown, defaultAuthType is used, and if that is
            // also Unknown the switch below throws.
            Enum.TryParse(configElement.Attribute("AuthType")?.Value, out AuthType authType);
            if (authType == AuthType.Unknown)
                authType = defaultAuthType;

            switch (authType)
            {
                case AuthType.OAuth:
                    return new CrmOAuthCredentials(configElement);
                case AuthType.OnPremise:
                    return new CrmOnPremiseCredentials(configElement);
                case AuthType.Certificate:
                    return new CrmCertificateCredentials(configElement);
                case AuthType.ClientSecret:
                    return new CrmClientSecretCredentials(configElement);
                case AuthType.Unknown:
                    throw new ArgumentException("Unknown AuthType", nameof(authType));
                default:
                    throw new ArgumentException("Unknown AuthType", nameof(authType));
            }
        }

        /// <summary>
        /// Certificate and ClientSecret log in with an application id, so their login field is
        /// labelled "ClientId"; any unlisted type falls back to "User".
        /// </summary>
        public static string GetLoginLabel(AuthType authType)
        {
            switch (authType)
            {
                case AuthType.OAuth:
                    return "User";
                case AuthType.OnPremise:
                    return "User";
                case AuthType.Certificate:
                    return "ClientId";
                case AuthType.ClientSecret:
                    return "ClientId";
                default:
                    return "User";
            }
        }

        /// <summary>
        /// The secret field is named per type: Thumbprint for certificates, ClientSecret for
        /// secrets, Password otherwise.
        /// </summary>
        public static string GetPasswordLabel(AuthType authType)
        {
            switch (authType)
            {
                case AuthType.OAuth:
                    return "Password";
                case AuthType.OnPremise:
                    return "Password";
                case AuthType.Certificate:
                    return "Thumbprint";
                case AuthType.ClientSecret:
                    return "ClientSecret";
                default:
                    return "Password";
            }
        }

        #endregion

        protected CrmCredentials()
        {
        }

        public Task TryLogin(Uri serverUrl) =>
            Task.Run(() =>
            {
                CrmServiceClient client;
                try
                {
                    // An exception from GetClient is recorded in the error properties instead of
                    // faulting the returned task.
                    client = GetClient(serverUrl);
                }
                catch (Exception ex)
                {
                    IsReady = false;
                    LastCrmException = ex;
                    LastCrmError = ex.Message;
                    return;
                }

                // The client's error state is copied even when it is not ready, so callers can
                // show why the connection failed.
                IsReady = client.IsReady;
                LastCrmError = client.LastCrmError;
                LastCrmException = client.LastCrmException;
                if (!client.IsReady)
                    return;
                // Runs only on a ready client; exceptions from these two calls are not caught here
                // and surface through the returned task.
                UserId = client.GetMyCrmUserId();
                // The version string is parsed by the Version constructor, e.g. "9.2.1" gives
                // Major 9, Minor 2, Build 1.
                CrmVersion =
                    new Version(((RetrieveVersionResponse) client.Execute(new RetrieveVersionRequest())).Version);
            });
    }
}
