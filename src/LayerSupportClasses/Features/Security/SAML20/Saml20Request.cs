using QuaraDor.Security.SAML20.Tools;
using System;
using AuthLib.Security.Saml20;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    /// <summary>
    /// Represents a SAML protocol request message.
    /// </summary>
    public class Saml20Request
    {
        internal AuthnRequestType Request { get; }

        /// <summary>
        /// Gets the encoded form of the SAML request. This format is specific to each SAML binding.
        /// </summary>
        public string SAMLRequest { get; }

        /// <summary>
        /// Gets the signing algorithm used to sign the SAML request. If the value is empty, the request is not signed.
        /// </summary>
        public string SigAlg { get; }

        /// <summary>
        /// The HTTP Redirect binding's signature of the query string "SAMLRequest=...&amp;SigAlg=..." (empty when the request is not signed).
        /// </summary>
        private readonly string signature = "";

        /// <summary>
        /// Instantiates a new SAML 2.0 protocol request.
        /// </summary>
        /// <param name="config">Service provider configuration.</param>
        /// <param name="idp">IDP SSO descriptor.</param>
        internal Saml20Request(SPSSODescriptor config, IDPSSODescriptor idp)
        {
            // An empty SigAlg marks the request as unsigned, and GetRedirectUrl relies on that.
            SigAlg = "";

            // The ID is "GO" plus 32 hex digits, so it never starts with a digit, as XML ID values
            // require. The response is always requested over HTTP-POST, whichever binding carries
            // the request.
            Request = new AuthnRequestType()
            {
                Issuer = new NameIDType() { Value = config.EntityID },
                IssueInstant = DateTime.UtcNow,
                ID = "GO" + Guid.NewGuid().ToString("N"),
                ForceAuthn = false,
                AssertionConsumerServiceURL = config.SelectedEndpoint.Location,
                ProtocolBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST",
                ProviderName = config.EntityID,
                Version = "2.0",
            };

            // Any binding other than HTTP_REDIRECT is handled as POST.
            if (config.Binding == SAMLBinding.HTTP_REDIRECT)
            {
                Request.Destination = idp.SSOLocationRedirect;

                if (idp.WantAuthnRequestsSigned)
                {
                    Tuple<string, string> signedRequest = Utils.SerializeSignedDeflate64(Request, config.SigningCert);
                    SAMLRequest = signedRequest.Item1;
                    SigAlg = signedRequest.Item2;
                    // These bytes must match the query string that GetRedirectUrl builds: the same
                    // parts in the same order with the same URL encoding. The IDP checks the
                    // signature against the query it receives.
                    var signedQuery = Encoding.UTF8.GetBytes("SAMLRequest=" + HttpUtility.UrlEncode(SAMLRequest) + "&SigAlg=" + HttpUtility.UrlEncode(SigAlg));
                    // SigningCert must carry an RSA private key. The signature uses SHA-256 with
                    // PKCS#1 v1.5 padding.
                    signature = Convert.ToBase64String(config.SigningCert.GetRSAPrivateKey().SignData(signedQuery, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
                else
                {
                    SAMLRequest = Utils.SerializeDeflate64(Request);
                }
            }
            else
            {
                Request.Destination = idp.SSOLocationPost;

                if (idp.WantAuthnRequestsSigned)
                {
                    // The POST path produces no query-string signature, so signature stays empty.
                    Tuple<string, string> signedRequest = Utils.SerializeSigned64(Request, config.SigningCert);
                    SAMLRequest = signedRequest.Item1;
                    SigAlg = signedRequest.Item2;
                }
                else
                {
                    SAMLRequest = Utils.Serialize64(Request);
                }
            }
        }

        /// <summary>
        /// Gets the URL to the IDP redirect service (applies only to HTTP Redirect binding).
        /// </summary>
        /// <returns>Redirect URL.</returns>
        public string GetRedirectUrl()
        {
            // Destination is empty when the IDP metadata listed no location for the chosen
            // binding.
            if (string.IsNullOrEmpty(Request.Destination))
            {
                throw new AuthenticationException("Invalid destination value");
            }

            return GetRedirectUrl(Request.Destination);
        }

        /// <summary>
        /// Gets the URL to the IDP redirect service (applies only to HTTP Redirect binding).
        /// </summary>
        /// <param name="samlEndpoint">The SAML service endpoint.</param>
        /// <returns>Redirect URL.</returns>
        public string GetRedirectUrl(string samlEndpoint)
        {
            var separator = samlEndpoint.Contains("?") ? "&" : "?";
            // Signature is appended only when both SigAlg and signature are set. A POST-signed
            // request therefore yields SAMLRequest and SigAlg only.
            return SigAlg.Length > 0
                ? samlEndpoint + separator + "SAMLRequest=" + HttpUtility.UrlEncode(SAMLRequest) + "&SigAlg=" + HttpUtility.UrlEncode(SigAlg) + (signature.Length > 0 ? "&Signature=" + HttpUtility.UrlEncode(signature) : "")
                : samlEndpoint + separator + "SAMLRequest=" + HttpUtility.UrlEncode(SAMLRequest);
        }
    }
}
