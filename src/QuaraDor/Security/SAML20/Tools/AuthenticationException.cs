using System;

namespace QuaraDor.Security.SAML20.Tools
{
    /// <summary>
    /// Raised when a SAML 2.0 exchange cannot go on: unusable metadata or settings, or a message that does not verify.
    /// </summary>
    public class AuthenticationException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public AuthenticationException(string message)
            : base(message)
        {
        }
    }
}
