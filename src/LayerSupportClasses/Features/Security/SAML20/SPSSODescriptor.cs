using AuthLib.Security.Saml20;
using System.Security.Cryptography.X509Certificates;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    /// <summary>
    /// Models this application as a SAML 2.0 service provider.
    /// </summary>
    public class SPSSODescriptor
    {
        /// <summary>
        /// Gets or sets the service provider entity ID (the issuer of its requests).
        /// </summary>
        public string EntityID { get; set; }

        /// <summary>
        /// Gets or sets the assertion consumer service endpoint the IDP answers to.
        /// </summary>
        public EndpointType SelectedEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the binding used to send requests to the IDP.
        /// </summary>
        public SAMLBinding Binding { get; set; }

        /// <summary>
        /// Gets or sets the certificate, with its private key, that signs the requests (needed only when the IDP wants signed requests).
        /// </summary>
        public X509Certificate2 SigningCert { get; set; }
    }
}
