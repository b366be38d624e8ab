using AuthLib.Security.Saml20;
using Microsoft.Extensions.Configuration;
using QuaraDor.Security.SAML20.Tools;
using System;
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

        public virtual Saml20Request GenerateRequest()
        {
            var SAMLSection = _configuration.GetSection("SAMLConfiguration");

            var metadata = Utils.LoadXml<EntityDescriptorType>(GetRequired(SAMLSection, "IdpMetadataFile"));
            // Absent elements deserialise as null arrays, which IDPSSODescriptor walks; empty ones let it report what is missing.
            metadata.Items ??= new object[0];
            foreach (var descriptor in metadata.Items.OfType<IDPSSODescriptorType>())
            {
                descriptor.KeyDescriptor ??= new KeyDescriptorType[0];
                descriptor.SingleSignOnService ??= new EndpointType[0];
            }
            var idp = new IDPSSODescriptor(metadata);

            var bindingName = SAMLSection["Binding"];
            var binding = SAMLBinding.HTTP_REDIRECT;
            if (!string.IsNullOrEmpty(bindingName) && (!Enum.TryParse(bindingName.Replace('-', '_'), true, out binding) || !Enum.IsDefined(binding)))
            {
                throw new AuthenticationException($"Unknown SAML binding '{bindingName}' (use HTTP_REDIRECT or HTTP_POST).");
            }

            var sp = new SPSSODescriptor
            {
                EntityID = GetRequired(SAMLSection, "EntityId"),
                SelectedEndpoint = new EndpointType
                {
                    Binding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST",
                    Location = GetRequired(SAMLSection, "AssertionConsumerServiceUrl"),
                },
                Binding = binding,
            };

            if (idp.WantAuthnRequestsSigned)
            {
                // Exportable: Utils.SignXmlDocument exports the private key.
                sp.SigningCert = X509CertificateLoader.LoadPkcs12FromFile(GetRequired(SAMLSection, "SigningCertificateFile"),
                    SAMLSection["SigningCertificatePassword"], X509KeyStorageFlags.Exportable);
                if (!sp.SigningCert.HasPrivateKey)
                {
                    throw new AuthenticationException("The SAML signing certificate has no private key.");
                }
            }

            return new Saml20Request(sp, idp);
        }

        private static string GetRequired(IConfigurationSection section, string key)
        {
            var value = section[key];
            if (string.IsNullOrEmpty(value))
            {
                throw new AuthenticationException($"Missing setting '{section.Path}:{key}'.");
            }
            return value;
        }
    }
}
