/*
 * Holds app-registration certificate credentials (client id, certificate thumbprint and an
 * optional certificate store name) for connecting through CrmServiceClient. Values come from a
 * config XElement or through the generic SetLogin/SetPassword pair, which here map onto ClientId
 * and Thumbprint. Any changed value clears the base IsReady flag. GetClient turns the values into
 * a certificate connection string, and ToXml writes them back in the shape the XElement
 * constructor reads.
 */
using System;
using System.Xml.Linq;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmToOnline.OrganizationService
{
    public class CrmCertificateCredentials : CrmCredentials
    {
        private string _clientId;
        private string _thumbprint;
        private string _storeName;

        #region Properties

        public string ClientId
        {
            get => _clientId;
            // Only a real change clears IsReady; assigning the value it already has leaves IsReady
            // as it is.
            set
            {
                if (_clientId == value) return;
                IsReady = false;
                _clientId = value;
            }
        }

        public string Thumbprint
        {
            get => _thumbprint;
            set
            {
                if (_thumbprint == value) return;
                IsReady = false;
                _thumbprint = value;
            }
        }

        public string StoreName
        {
            get => _storeName;
            set
            {
                if (_storeName == value) return;
                IsReady = false;
                _storeName = value;
            }
        }

        #endregion

        #region Read only Properties

        public override AuthType AuthType => AuthType.Certificate;

        #endregion

        #region Methods

        /// <summary>
        /// The generic login is the client id here; returns true only when it actually changed.
        /// </summary>
        public override bool SetLogin(string login)
        {
            if (ClientId == login) return false;
            ClientId = login;
            return true;
        }

        public override string GetLogin() => ClientId;

        /// <summary>
        /// The generic password slot holds the certificate thumbprint; returns true only when it
        /// actually changed.
        /// </summary>
        public override bool SetPassword(string password)
        {
            if (Thumbprint == password) return false;
            Thumbprint = password;
            return true;
        }

        public override string GetPassword() => Thumbprint;

        public override CrmServiceClient GetClient(Uri serverUri)
        {
            // RequireNewInstance=true makes CrmServiceClient open a fresh connection rather than
            // reuse a cached one for the same string.
            var certificateAuthConnectionString =
                $"AuthType=Certificate;Url={serverUri};ClientId={ClientId};Thumbprint={Thumbprint};RequireNewInstance=true;";
            // A blank store name is left out of the connection string entirely.
            if (!string.IsNullOrWhiteSpace(StoreName))
            {
                certificateAuthConnectionString += $"StoreName={StoreName};";
            }

            return new CrmServiceClient(certificateAuthConnectionString);
        }

        /// <summary>
        /// Either a blank client id or a blank thumbprint counts as empty; StoreName is optional
        /// and not checked.
        /// </summary>
        public override bool IsEmpty() => string.IsNullOrWhiteSpace(ClientId) || string.IsNullOrWhiteSpace(Thumbprint);

        public override string ToString() => ClientId;

        #endregion

        #region Constructor

        /// <summary>
        /// A missing element yields null for that property.
        /// </summary>
        public CrmCertificateCredentials(XElement configElement)
        {
            ClientId = configElement.Element("ClientId")?.Value;
            Thumbprint = configElement.Element("Thumbprint")?.Value;
            StoreName = configElement.Element("StoreName")?.Value;
        }

        public CrmCertificateCredentials()
        {
        }

        /// <summary>
        /// The thumbprint is written as plain text whatever savePassword is. StoreName is written
        /// only when it is not blank, matching what the constructor reads back.
        /// </summary>
        public override XElement ToXml(bool savePassword)
        {
            var xml = new XElement("Login", new XAttribute("AuthType", AuthType.ToString()),
                new XElement("ClientId", ClientId), new XElement("Thumbprint", Thumbprint));
            if (!string.IsNullOrWhiteSpace(StoreName))
            {
                xml.Add(new XElement("StoreName", StoreName));
            }

            return xml;
        }

        #endregion
    }
}
