/*
 * Holds username/password OAuth credentials plus the app id and redirect URI for a
 * CrmServiceClient connection, each with a built-in default. An id, read from config or freshly
 * generated, names this login's token cache file under Config.TokenCachePath. The id is saved back
 * so that reloads reuse the same file. GetClient first connects with the password and, if that
 * client is not ready, reconnects without it against the same token cache. Passwords are stored
 * with the same DPAPI scheme in the constructor and ToXml, and each changed property clears the
 * base IsReady flag.
 */
using System;
using System.IO;
using System.Xml.Linq;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmToOnline.OrganizationService
{
    public class CrmOAuthCredentials : CrmCredentials
    {
        #region Private Members

        /// <summary>
        /// File-name-safe identifier used as the token cache file name; it is fixed for the
        /// object's lifetime.
        /// </summary>
        private readonly string _id;
        private string _login;
        private string _password;
        private string _appId = "51f81489-12ee-4a9e-aaae-a2591f45987d"; // default SDK AppId
        private string _redirectUrl = "app://58145B91-0C36-4500-8554-080854F2AC97"; // default SDK RedirectUri

        #endregion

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

        public string AppId
        {
            get => _appId;
            set
            {
                if (_appId == value) return;
                IsReady = false;
                _appId = value;
            }
        }

        public string RedirectUrl
        {
            get => _redirectUrl;
            set
            {
                if (_redirectUrl == value) return;
                IsReady = false;
                _redirectUrl = value;
            }
        }

        #endregion

        #region Read only Properties

        public override AuthType AuthType => AuthType.OAuth;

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

        public override bool SetPassword(string password)
        {
            if (Password == password) return false;
            Password = password;
            return true;
        }

        public override string GetPassword() => Password;

        public override CrmServiceClient GetClient(Uri serverUri)
        {
            // The token cache file lives in this directory, so the directory is created before
            // connecting.
            if (!Directory.Exists(Config.TokenCachePath))
            {
                Directory.CreateDirectory(Config.TokenCachePath);
            }
            // Single quotes are doubled because the values sit inside quoted connection string
            // values, so a'b becomes 'a''b'.
            var loginString = Login.Replace("'", "''");
            var newConnection = new CrmServiceClient(
                $"AuthType=OAuth;Username='{loginString}';Password='{Password.Replace("'", "''")}';Url={serverUri};AppId={AppId};RedirectUri={RedirectUrl};RequireNewInstance=true;TokenCacheStorePath={Config.TokenCachePath}\\{_id}.data");
            // When the password login does not produce a ready client, a second client is built
            // with no Password but the same TokenCacheStorePath. That client is returned whether
            // or not it is ready.
            if (newConnection.IsReady)
                return newConnection;
            return new CrmServiceClient(
                $"AuthType=OAuth;Username='{loginString}';Url={serverUri};AppId={AppId};RedirectUri={RedirectUrl};RequireNewInstance=true;TokenCacheStorePath={Config.TokenCachePath}\\{_id}.data");
        }

        /// <summary>
        /// A blank username or a blank password counts as empty.
        /// </summary>
        public override bool IsEmpty() => string.IsNullOrWhiteSpace(Login) || string.IsNullOrWhiteSpace(Password);

        public override string ToString() => Login;

        #endregion

        #region Constructor

        public CrmOAuthCredentials(XElement configElement)
        {
            Login = configElement.Element("Username")?.Value;
            // A missing Id attribute gets a new GUID in "N" format, which is 32 hex digits with no
            // dashes.
            _id = configElement.Attribute("Id")?.Value ?? Guid.NewGuid().ToString("N");
            // Each invalid file name character is replaced with '_', so an Id such as a/b becomes
            // a_b and can serve as a file name.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                _id = _id.Replace(invalidChar, '_');
            }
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
                        password = System.Text.Encoding.UTF8.GetString(
                            System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(xElement.Value),
                                Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    }
                    catch (Exception)
                    {
                        // On any decryption failure the error is logged and Password stays null,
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
            // A missing element keeps the current value, which is the default from the field
            // initializer.
            AppId = configElement.Element("AppId")?.Value ?? AppId;
            RedirectUrl = configElement.Element("RedirectUrl")?.Value ?? RedirectUrl;
        }

        public override XElement ToXml(bool savePassword)
        {
            // Id is always written so the token cache file name survives a save and reload. The
            // password is written only when savePassword is set and the password is not empty, and
            // it is always DPAPI-encrypted.
            XElement xml = new XElement("Login", new XAttribute("Id", _id), new XAttribute("AuthType", AuthType.ToString()),
                new XElement("Username", Login), new XElement("AppId", AppId), new XElement("RedirectUrl", RedirectUrl));
            if (savePassword && !string.IsNullOrEmpty(Password))
            {
                xml.Add(new XElement("Password", new XAttribute("isEncrypted", true),
                    Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Password),
                        Config.Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser))));
            }

            return xml;
        }

        public CrmOAuthCredentials()
        {
            _id = Guid.NewGuid().ToString("N");
        }

        #endregion
    }
}
