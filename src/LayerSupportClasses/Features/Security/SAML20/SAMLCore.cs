using AuthLib.Security.Saml20;
using Microsoft.Extensions.Configuration;
using QuaraDor.Security.SAML20.Tools;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    /// <summary>
    /// Builds the SAML 2.0 authentication requests of this service provider from the "SAMLConfiguration" section:
    /// EntityId, AssertionConsumerServiceUrl, Binding (HTTP_REDIRECT or HTTP_POST), IdpMetadataFile,
    /// SigningCertificateFile and SigningCertificatePassword (a PKCS#12 file, read only when the IDP wants signed requests).
    /// </summary>
    public class SAMLCore
    {
        protected IConfiguration _configuration;

        public SAMLCore(IConfiguration configuration)
        {
            this._configuration = configuration;
        }

        /// <summary>
        /// Reads the metadata file and, when needed, the certificate on every call; nothing is
        /// cached.
        /// </summary>
        public virtual Saml20Request GenerateRequest()
        {
            var SAMLSection = _configuration.GetSection("SAMLConfiguration");

            var metadata = Utils.LoadXml<EntityDescriptorType>(SAMLSection["IdpMetadataFile"]);
            // Absent elements deserialise as null arrays, which IDPSSODescriptor walks; empty ones let it report what is missing.
            metadata.Items ??= new object[0];
            foreach (var descriptor in metadata.Items.OfType<IDPSSODescriptorType>())
            {
                descriptor.KeyDescriptor ??= new KeyDescriptorType[0];
                descriptor.SingleSignOnService ??= new EndpointType[0];
            }
            var idp = new IDPSSODescriptor(metadata);

            var sp = new SPSSODescriptor
            {
                EntityID = SAMLSection["EntityId"],
                SelectedEndpoint = new EndpointType { Location = SAMLSection["AssertionConsumerServiceUrl"] },
                Binding = SAMLSection.GetValue("Binding", SAMLBinding.HTTP_REDIRECT),
            };

            // The certificate is read only here, so its file and password may be absent when the
            // IDP does not want signed requests.
            if (idp.WantAuthnRequestsSigned)
            {
                sp.SigningCert = X509CertificateLoader.LoadPkcs12FromFile(SAMLSection["SigningCertificateFile"], SAMLSection["SigningCertificatePassword"]);
            }

            return new Saml20Request(sp, idp);
        }
    }
}
