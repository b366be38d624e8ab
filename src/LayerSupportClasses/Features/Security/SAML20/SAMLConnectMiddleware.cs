/*
 * Starts a SAML 2.0 login: every request that reaches this middleware gets a request from SAMLCore
 * and is answered with a redirect to its URL. The next delegate is not stored, so the pipeline
 * ends here and later middleware never runs for these requests.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20
{
    public class SAMLConnectMiddleware
    {
        protected IServiceProvider _serviceProvider;

        public SAMLConnectMiddleware(RequestDelegate next, IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private static readonly NLog.Logger techLogger = NLog.LogManager.GetCurrentClassLogger();

        public async Task Invoke(HttpContext context)
        {
            techLogger.Info("Debut Connect SAML : ProcessRequest");
            try
            {
                // Resolved per request from the provider given at construction; a missing
                // registration throws InvalidOperationException, which is logged and rethrown.
                SAMLCore core = _serviceProvider.GetRequiredService<SAMLCore>();
                Saml20Request samlRequest = core.GenerateRequest();

                string redirectUrl = samlRequest.GetRedirectUrl();
                context.Response.ContentType = "text/xml";
                // false gives a 302 temporary redirect; CompleteAsync then ends the response.
                context.Response.Redirect(redirectUrl, false);
                await context.Response.CompleteAsync();
                techLogger.Info("Fin sans erreur Connect SAML.");
            }
            catch (Exception e)
            {
                techLogger.Error(e);
                // Rethrown after logging so upstream error handling still sees the failure.
                throw;
            }
        }
    }

    public static class SAMLConnectExtensions
    {
        public static IApplicationBuilder UseSAMLConnectMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<SAMLConnectMiddleware>();
        }
    }
}
