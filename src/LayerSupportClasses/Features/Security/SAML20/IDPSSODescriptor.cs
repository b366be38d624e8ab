/*
 * Builds an identity provider's settings from a parsed SAML metadata entity descriptor. The
 * constructor scans the descriptor's items for the IDP SSO section, takes RSA public keys from its
 * key descriptors, and picks the HTTP-Redirect and HTTP-POST single sign-on locations by binding
 * URN. Validation runs only after the whole scan, so the constructor either returns a descriptor
 * with a signing key and at least one location, or it throws. Saml20Request reads the locations
 * and WantAuthnRequestsSigned from this object to address and sign its requests.
 */
using QuaraDor.Security.SAML20.Tools;
using AuthLib.Security.Saml20;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    /// <summary>
    /// Models an object which represents a SAML 2.0 IDP.
    /// </summary>
    public class IDPSSODescriptor
    {
        /// <summary>
        /// Public key from the last key descriptor marked for signing. It is required: the
        /// constructor throws when none is found.
        /// </summary>
        internal RSA SigningKey;
        /// <summary>
        /// Public key from the last key descriptor marked for encryption. It stays null when there
        /// is none, and the constructor accepts that.
        /// </summary>
        internal RSA EncryptionKey;

        /// <summary>
        /// Gets the IDP entity ID.
        /// </summary>
        public string EntityID { get; private set; }

        /// <summary>
        /// Gets IDPs single sign on service location for HTTP Redirect binding.
        /// </summary>
        public string SSOLocationRedirect { get; private set; }

        /// <summary>
        /// Gets IDPs single sign on service location for HTTP Post binding.
        /// </summary>
        public string SSOLocationPost { get; private set; }

        internal bool WantAuthnRequestsSigned => this.Configuration.WantAuthnRequestsSigned;

        /// <summary>
        /// The last IDP SSO section found in the metadata. Keys and locations from every section
        /// are merged, with later values overwriting earlier ones.
        /// </summary>
        internal IDPSSODescriptorType Configuration { get; private set; }

        /// <summary>
        /// Instantiates a new IDP SSO descriptor.
        /// </summary>
        /// <param name="config">'EntityDescriptor' object parsed from XML metadata returned by the IDP.</param>
        internal IDPSSODescriptor(EntityDescriptorType config)
        {
            EntityID = config.entityID;
            foreach (var item in config.Items)
            {
                if (item is IDPSSODescriptorType)
                {
                    Configuration = item as IDPSSODescriptorType;
                    // A later descriptor with the same use replaces an earlier key. Descriptors
                    // with any other use value are ignored.
                    foreach (KeyDescriptorType key in Configuration.KeyDescriptor)
                    {
                        if (key.use == KeyTypes.signing)
                        {
                            SigningKey = LoadKeyFromKeyDescriptor(key);
                        }
                        else if (key.use == KeyTypes.encryption)
                        {
                            EncryptionKey = LoadKeyFromKeyDescriptor(key);
                        }
                    }

                    foreach (var endpoint in Configuration.SingleSignOnService)
                    {
                        // Bindings are compared with exact, case-sensitive string equality.
                        // Endpoints with any other binding are skipped.
                        if (endpoint.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"))
                            SSOLocationRedirect = endpoint.Location;
                        else if (endpoint.Binding.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"))
                            SSOLocationPost = endpoint.Location;
                    }
                }
            }

            // These checks run after the loop so that items may appear in any order.
            if (Configuration == null)
            {
                throw new AuthenticationException("Unable to load 'IDPSSODescriptor' configuration from metadata XML.");
            }

            if (string.IsNullOrEmpty(SSOLocationPost) && string.IsNullOrEmpty(SSOLocationRedirect))
            {
                throw new AuthenticationException("Unable to find IDP location from metadata XML.");
            }

            if (SigningKey == null)
            {
                throw new AuthenticationException("Unable to load signing key from metadata XML.");
            }
        }


        /// <summary>
        /// Returns the public key of the first X509Certificate entry found, or null when there is
        /// none. ItemsElementName runs parallel to x509.Items, so the counter maps a name position
        /// to the item holding the raw certificate bytes. For example, names [X509SubjectName,
        /// X509Certificate] give i = 1.
        /// </summary>
        private RSA LoadKeyFromKeyDescriptor(KeyDescriptorType key)
        {
            foreach (X509DataType x509 in key.KeyInfo.Items)
            {
                // Reset for each X509Data element, because the index is relative to that element's
                // own Items array.
                var i = 0;
                foreach (ItemsChoiceType itemType in x509.ItemsElementName)
                {
                    if (itemType == ItemsChoiceType.X509Certificate)
                    {
                        var cert = new X509Certificate2(x509.Items[i] as byte[]);
                        return cert.GetRSAPublicKey();
                    }
                    i++;
                }
            }
            return null;
        }
    }
}
