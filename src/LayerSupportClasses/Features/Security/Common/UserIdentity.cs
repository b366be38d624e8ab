namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.Common
{
    /// <summary>
    /// The tokens that identify the current user and application.
    /// </summary>
    public class UserIdentity
    {
        /// <summary>
        /// Plain settable strings; nothing here checks or requires either token.
        /// </summary>
        public string UserToken { get; set; }

        public string ApplicationToken { get; set; }
    }
}
