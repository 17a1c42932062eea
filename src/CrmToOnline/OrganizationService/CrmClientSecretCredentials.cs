/*
 * Holds client id and client secret credentials for a ClientSecret CrmServiceClient connection.
 * The constructor reads them from a config XElement and decrypts the secret when it is flagged as
 * encrypted. ToXml writes the same shape back, encrypting the secret with Windows DPAPI under the
 * current user and Config.Entropy. SetLogin/SetPassword map onto ClientId and ClientSecret, and
 * each changed value clears the base IsReady flag.
 */
using System;
using System.Xml.Linq;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmToOnline.OrganizationService
{
    public class CrmClientSecretCredentials : CrmCredentials
    {
        private string _clientId;
        private string _clientSecret;

        #region Properties

        public string ClientId
        {
            get => _clientId;
            // Only a real change clears IsReady; reassigning the current id leaves IsReady as it
            // is.
            set
            {
                if (_clientId == value) return;
                IsReady = false;
                _clientId = value;
            }
        }

        public string ClientSecret
        {
            get => _clientSecret;
            set
            {
                if (_clientSecret == value) return;
                IsReady = false;
                _clientSecret = value;
            }
        }

        #endregion

        #region Read only Properties

        public override AuthType AuthType => AuthType.ClientSecret;

        #endregion

        #region Methods

        public override bool SetLogin(string login)
        {
            if (ClientId == login) return false;
            ClientId = login;
            return true;
        }

        public override string GetLogin() => ClientId;

        /// <summary>
        /// Returns true only when the secret actually changed.
        /// </summary>
        public override bool SetPassword(string password)
        {
            if (ClientSecret == password) return false;
            ClientSecret = password;
            return true;
        }

        public override string GetPassword() => ClientSecret;


        public override CrmServiceClient GetClient(Uri serverUri)
        {
            // RequireNewInstance=true stops CrmServiceClient from reusing a cached connection for
            // the same string.
            var clientSecretAuthConnectionString =
                $"AuthType=ClientSecret;Url={serverUri};ClientId={ClientId};ClientSecret={ClientSecret};RequireNewInstance=true;";
            return new CrmServiceClient(clientSecretAuthConnectionString);
        }

        public override bool IsEmpty() => string.IsNullOrWhiteSpace(ClientId) || string.IsNullOrWhiteSpace(ClientSecret);

        public override string ToString() => ClientId;

        #endregion


        #region Constructor

        public CrmClientSecretCredentials(XElement configElement)
        {
            ClientId = configElement.Element("ClientId")?.Value;
            string password = null;
            var xElement = configElement.Element("ClientSecret");
            if (xElement != null)
            {
                // A missing or unparsable isEncrypted attribute leaves encrypted false, so the
                // element text is taken as the plain secret.
                bool.TryParse(xElement.Attribute("isEncrypted")?.Value, out var encrypted);
                if (encrypted)
                {
                    try
                    {
                        // Decrypts base64 text with DPAPI CurrentUser scope and Config.Entropy.
                        // This works only for the Windows user who encrypted it and only with the
                        // same entropy.
                        password = System.Text.Encoding.UTF8.GetString(
                            System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(xElement.Value),
                                Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    }
                    catch (Exception)
                    {
                        // On any failure (bad base64, wrong user or wrong entropy) the error is
                        // logged and password stays null. ClientSecret then ends up null and
                        // IsEmpty returns true.
                        ErrorLog.AddError(new CtoError($"Password decryption failed. Password cleared for user '{ClientId}'")
                        {
                            RequestName = "Config"
                        });
                    }
                }
                else
                    password = xElement.Value;
            }

            ClientSecret = password;
        }

        public override XElement ToXml(bool savePassword)
        {
            var xml = new XElement("Login", new XAttribute("AuthType", AuthType.ToString()),
                new XElement("ClientId", ClientId));
            // The secret is saved only when savePassword is set and the secret is not empty. It is
            // always saved encrypted with isEncrypted=true, so the constructor decrypts it on
            // load.
            if (savePassword && !string.IsNullOrEmpty(ClientSecret))
            {
                xml.Add(new XElement("ClientSecret", new XAttribute("isEncrypted", true),
                    Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(ClientSecret),
                        Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser))));
            }

            return xml;
        }

        public CrmClientSecretCredentials()
        {
        }

        #endregion
    }
}
