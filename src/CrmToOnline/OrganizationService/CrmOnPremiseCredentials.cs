/*
 * Holds username/password credentials and an optional home realm URI for an on-premises
 * organization service. GetClient builds a WCF OrganizationServiceProxy for the server's
 * Organization.svc endpoint, runs a WhoAmI request on it, and wraps the proxy in a
 * CrmServiceClient. The constructor and ToXml read and write the same Login element, with the
 * password DPAPI-encrypted on save. Each changed property clears the base IsReady flag.
 */
using System;
using System.Xml.Linq;
using CrmToOnline.InformationEntities;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmToOnline.OrganizationService
{
    public class CrmOnPremiseCredentials : CrmCredentials
    {
        private string _login;
        private string _password;
        private string _homeRealmUri;

        #region Properties

        public string Login
        {
            get => _login;
            // Only a real change clears IsReady; setting the same value leaves it as it is.
            set
            {
                if (_login == value) return;
                IsReady = false;
                _login = value;
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                if (_password == value) return;
                IsReady = false;
                _password = value;
            }
        }

        public string HomeRealmUri
        {
            get => _homeRealmUri;
            set
            {
                if (_homeRealmUri == value) return;
                IsReady = false;
                _homeRealmUri = value;
            }
        }

        #endregion

        #region Read only Properties

        public override AuthType AuthType => AuthType.OnPremise;

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when the username actually changed.
        /// </summary>
        public override bool SetLogin(string login)
        {
            if (Login == login) return false;
            Login = login;
            return true;
        }

        public override string GetLogin() => Login;

        /// <summary>
        /// Returns true only when the password actually changed.
        /// </summary>
        public override bool SetPassword(string password)
        {
            if (Password == password) return false;
            Password = password;
            return true;
        }

        public override string GetPassword() => Password;

        public override CrmServiceClient GetClient(Uri serverUri)
        {
            var credentials = new System.ServiceModel.Description.ClientCredentials();
            credentials.UserName.UserName = Login;
            credentials.UserName.Password = Password;
            // An empty, null or relative HomeRealmUri fails TryCreate and leaves homeRealmUri
            // null, so the proxy is created without a home realm.
            Uri.TryCreate(HomeRealmUri, UriKind.Absolute, out var homeRealmUri);

            // Trailing slashes are trimmed before the endpoint path is added. A server URI ending
            // in /org/ therefore gives .../org/XRMServices/2011/Organization.svc with no doubled
            // slash.
            var organizationServiceProxy = new OrganizationServiceProxy(
                new Uri(serverUri.ToString().TrimEnd('/') + "/XRMServices/2011/Organization.svc"),
                homeRealmUri, credentials, null);

            // The WhoAmI call makes the proxy authenticate now, so bad credentials or an
            // unreachable server throw from GetClient itself.
            organizationServiceProxy.Execute(new WhoAmIRequest());
            return new CrmServiceClient(organizationServiceProxy);
        }

        /// <summary>
        /// A blank username or a blank password counts as empty; HomeRealmUri is optional and not
        /// checked.
        /// </summary>
        public override bool IsEmpty() => string.IsNullOrWhiteSpace(Login) || string.IsNullOrWhiteSpace(Password);

        public override string ToString() => Login;

        #endregion

        #region Constructor

        public CrmOnPremiseCredentials(XElement configElement)
        {
            Login = configElement.Element("Username")?.Value;
            string password = null;
            var xElement = configElement.Element("Password");
            if (xElement != null)
            {
                // A missing or unparsable isEncrypted attribute means the element text is the
                // plain password.
                bool.TryParse(xElement.Attribute("isEncrypted")?.Value, out var encrypted);
                if (encrypted)
                {
                    try
                    {
                        // Decryption uses DPAPI CurrentUser scope with Config.Entropy, so only the
                        // same Windows user can read the stored password.
                        password = System.Text.Encoding.UTF8.GetString(
                            System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(xElement.Value),
                                Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    }
                    catch (Exception)
                    {
                        // On any decryption failure the error is logged and Password is left null,
                        // so IsEmpty returns true.
                        ErrorLog.AddError(new CtoError($"Password decryption failed. Password cleared for user '{Login}'")
                        {
                            RequestName = "Config"
                        });
                    }
                }
                else
                    password = xElement.Value;
            }

            Password = password;
            // A missing element leaves HomeRealmUri null, which GetClient treats as having no home
            // realm.
            HomeRealmUri = configElement.Element("HomeRealmUri")?.Value;
        }

        public override XElement ToXml(bool savePassword)
        {
            var xml = new XElement("Login", new XAttribute("AuthType", AuthType.ToString()),
                new XElement("Username", Login));
            // HomeRealmUri is written only when it is not blank. The password is written only when
            // savePassword is set and the password is not empty. It is always encrypted with
            // isEncrypted=true, so the constructor decrypts it on load.
            if (!string.IsNullOrWhiteSpace(HomeRealmUri))
            {
                xml.Add(new XElement("HomeRealmUri", HomeRealmUri));
            }

            if (savePassword && !string.IsNullOrEmpty(Password))
            {
                xml.Add(new XElement("Password", new XAttribute("isEncrypted", true),
                    Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Password),
                        Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser))));
            }

            return xml;
        }

        public CrmOnPremiseCredentials()
        {
        }

        #endregion
    }
}
