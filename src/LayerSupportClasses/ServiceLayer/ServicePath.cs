/*
 * Derives the application's base URL and web root from the current HTTP request when there is one.
 * Otherwise it uses the values on IThreadContext, so code running outside a request produces the
 * same paths. Both dependencies are resolved from the service provider on every access.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    public class ServicePath : IServicePath
    {
        protected IServiceProvider _serviceProvider;
        protected IThreadContext _threadContext { get => _serviceProvider.GetRequiredService<IThreadContext>(); }
        protected IHttpContextAccessor _httpContextAccessor { get => _serviceProvider.GetRequiredService <IHttpContextAccessor>(); }

        public ServicePath(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public String ProjectBaseURL()
        {
            HttpContext context = _httpContextAccessor.HttpContext;
            if (context != null)
            {
                var absUrl = UriHelper.GetEncodedUrl(context.Request);
                var uri = new Uri(absUrl);
                return $"{uri.Scheme}://{uri.Host}{(uri.Port == 80 || uri.Port == 443 ? "" : ":" + uri.Port)}{context.Request.PathBase.Value}";
            }
            else
            {
                // Outside a request the thread context must already hold BaseUrl, because nothing
                // else supplies it.
                return _threadContext.BaseUrl;
            }
        }

        public String WebRootPath()
        {
            HttpContext context = _httpContextAccessor.HttpContext;
            if (context != null)
            {
                // The web root is taken from the request's hosting environment.
                var env = (Microsoft.AspNetCore.Hosting.IWebHostEnvironment)context.RequestServices.GetRequiredService(typeof(Microsoft.AspNetCore.Hosting.IWebHostEnvironment));
                return env.WebRootPath;
            }
            else
            {
                return _threadContext.WebRootPath;
            }
        }

        public string BaseURL()
        {
            HttpContext context = _httpContextAccessor.HttpContext;
            var absUrl = context != null ? UriHelper.GetEncodedUrl(context.Request) : _threadContext.BaseUrl;
            var uri = new Uri(absUrl);
            return (uri.Scheme + "://" + uri.Host).TrimEnd('/');
        }
    }
}
