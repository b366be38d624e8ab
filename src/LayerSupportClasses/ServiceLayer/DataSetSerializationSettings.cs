/*
 * Configures Newtonsoft.Json for dataset payloads. Type names resolve through a binder built from
 * the RootNamespace setting, and $type is written only when a value's runtime type differs from
 * its declared type. Reference loops are skipped instead of failing, and two converters handle
 * data objects and object datasets using the given service provider.
 */
using System;
using Newtonsoft.Json;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Serialization;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public class DataSetSerializationSettings : JsonSerializerSettings
{

    public DataSetSerializationSettings(IServiceProvider serviceProvider, ISettingsProvider settingsProvider)
    {
        SerializationBinder = new TypeNameSerializationBinder(settingsProvider["RootNamespace"] + ".Data.DataObjects.{0}, " + settingsProvider["RootNamespace"] + ".Data.DataObjects");
        TypeNameHandling = TypeNameHandling.Auto;
        DateFormatHandling = DateFormatHandling.IsoDateFormat;
        PreserveReferencesHandling = PreserveReferencesHandling.None;
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        ServiceProviderContainer providerContainer = new();
        providerContainer.ServiceProvider = serviceProvider;

        Converters.Add(new DataObjectConverter(providerContainer));
        Converters.Add(new ObjectsDataSetConverter(providerContainer));
    }
}
