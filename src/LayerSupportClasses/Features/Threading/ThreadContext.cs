/*
 * Holds per-context values (the current HTTP context, a database key, a session object, the base
 * URL and the web root) alongside the inherited user identity. ServicePath falls back to BaseUrl
 * and WebRootPath when no HTTP request is active, so background code must set them first.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Security.Common;
using Microsoft.AspNetCore.Http;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Threading
{
    public class ThreadContext : UserIdentity, IThreadContext
    {
        private IHttpContextAccessor _httpContextAccessor;
        private string _dbKey;

        public ThreadContext(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }
        public Microsoft.AspNetCore.Http.HttpContext HttpContext
        {
            get => _httpContextAccessor.HttpContext;
        }
        public string DbKey
        {
            get
            {
                // Never returns null: an unset or null key reads as an empty string.
                return _dbKey ?? "";
            }
            set
            {
                _dbKey = value;
            }
        }

        public object Session { get; set; }

        public string BaseUrl { get; set; }

        public string WebRootPath { get; set; }
    }
}
