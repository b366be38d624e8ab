/*
 * JSON settings for object graphs. Type names are written for every object and are bound through a
 * template built from the RootNamespace setting. Data objects and data sets go through custom
 * converters that can resolve services from the supplied provider.
 */
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Serialization;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    public class ObjectGraphSerializationSettings : JsonSerializerSettings
    {
        public ObjectGraphSerializationSettings(IServiceProvider serviceProvider, Boolean byRef)
        {
            ISettingsProvider settingsProvider = serviceProvider.GetRequiredService<ISettingsProvider>();
            // The doubled braces leave a literal {0}. For example, RootNamespace "App" gives
            // "App.Data.DataObjects.{0}, App.Data.DataObjects".
            SerializationBinder = new TypeNameSerializationBinder($"{settingsProvider["RootNamespace"]}.Data.DataObjects.{{0}}, {(settingsProvider["RootNamespace"])}.Data.DataObjects");
            if (byRef)
            {
                // By-reference mode writes $id/$ref markers, so each shared object appears only
                // once.
                PreserveReferencesHandling = PreserveReferencesHandling.All;
            }
            else
            {
                // Otherwise a repeated object is written out in full each time it appears, with no
                // reference markers.
                PreserveReferencesHandling = PreserveReferencesHandling.None;
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
            }
            TypeNameHandling = TypeNameHandling.Objects;
            DateFormatHandling = DateFormatHandling.IsoDateFormat;
            ServiceProviderContainer container = new ServiceProviderContainer();
            container.ServiceProvider = serviceProvider;
            Converters.Add(new DataObjectConverter(container));
            Converters.Add(new ObjectsDataSetConverter(container));
        }
    }
}
