/*
 * Rewrites successful object results of MVC actions as JSON using the project's serialization
 * settings. Requests under /dataset/api/ use the data-set settings, and all other requests use the
 * object-graph settings, whose reference mode comes from the ByRef query parameter. Any other kind
 * of result passes through untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    public class ObjectGraphOrDataSetSerializationFilterAttribute : ActionFilterAttribute
    {
        private readonly IServiceProvider _serviceProvider;

        public ObjectGraphOrDataSetSerializationFilterAttribute(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            // Results with status 400 to 599 keep their default formatting. Null, lower and higher
            // status codes are re-serialized.
            if (context.Result is ObjectResult result && (result.StatusCode == null || result.StatusCode < 400 || result.StatusCode > 599))
            {
                string requestPath = context.HttpContext.Request.Path.Value;
                JsonSerializerSettings serializationSettings;
                // The prefix comparison is case-sensitive.
                if (!requestPath.StartsWith("/dataset/api/"))
                    serializationSettings = ActivatorUtilities.CreateInstance<ObjectGraphSerializationSettings>(_serviceProvider, GetByRefFromQuery(context.HttpContext.Request.Query));
                else
                    serializationSettings = ActivatorUtilities.CreateInstance<DataSetSerializationSettings>(_serviceProvider);

                // The original status code is carried over to the JSON result.
                context.Result = new JsonResult(result.Value, serializationSettings) { StatusCode = result.StatusCode };
            }
            base.OnActionExecuted(context);
        }

        /// <summary>
        /// Only the first ByRef value counts. bool.TryParse ignores case, so "true" and "True" give
        /// true, while a missing or unparsable value gives false.
        /// </summary>
        private static Boolean GetByRefFromQuery(IQueryCollection query)
        {
            if (query.TryGetValue("ByRef", out StringValues byRef))
            {
                Boolean result;
                return bool.TryParse(byRef.FirstOrDefault(), out result) && result;
            }
            return false;
        }
    }
}
