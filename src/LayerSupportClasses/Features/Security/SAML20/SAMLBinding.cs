namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    /// <summary>
    /// SAML 2.0 binding used to send the authentication request to the IDP.
    /// </summary>
    public enum SAMLBinding
    {
        /// <summary>
        /// urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect
        /// </summary>
        HTTP_REDIRECT,

        /// <summary>
        /// urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST
        /// </summary>
        HTTP_POST,
    }
}
