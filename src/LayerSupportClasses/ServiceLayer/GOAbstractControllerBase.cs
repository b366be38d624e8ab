using QuaraDor.Practices.Settings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    /// <summary>
    /// The base of the library's controllers: the services, the settings and the JSON settings of the current request
    /// (data-set settings for "/dataset/api/" paths, object-graph settings otherwise, as ObjectGraphOrDataSetSerializationFilterAttribute writes).
    /// </summary>
    public abstract class GOAbstractControllerBase : ControllerBase
    {
        protected IServiceProvider _serviceProvider;
        protected ISettingsProvider _settingsProvider;

        protected GOAbstractControllerBase(IServiceProvider serviceProvider, ISettingsProvider settingsProvider)
        {
            _serviceProvider = serviceProvider;
            _settingsProvider = settingsProvider;
        }

        protected JsonSerializerSettings _jsonSerializerSettings
        {
            get
            {
                if (Request.Path.Value.StartsWith("/dataset/api/"))
                    return ActivatorUtilities.CreateInstance<DataSetSerializationSettings>(_serviceProvider);

                bool.TryParse(Request.Query["ByRef"].FirstOrDefault(), out bool byRef);
                return ActivatorUtilities.CreateInstance<ObjectGraphSerializationSettings>(_serviceProvider, byRef);
            }
        }
    }
}
