/*
 * Lets Json.NET deserialize the IDataObject and IObjectsDataSet interface types by building
 * concrete instances from a dependency-injection service provider, which Json.NET then fills with
 * the JSON values. Each converter reads the provider through a ServiceProviderContainer only when
 * it creates an object, so the provider can be set or replaced after the converter is built.
 */
using QuaraDor.Practices.ORMSupportClasses;
using System;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.Serialization
{
    //Converts an interface into a concrete implemented class, i.e. an instance

    public class DataObjectConverter : CustomCreationConverter<IDataObject>
    {
        ServiceProviderContainer _serviceProviderContainer;

        public DataObjectConverter(ServiceProviderContainer serviceProviderContainer)
        {
            _serviceProviderContainer = serviceProviderContainer;
        }

        public DataObjectConverter(IServiceProvider serviceProvider)
        {
            _serviceProviderContainer = new ServiceProviderContainer() { ServiceProvider = serviceProvider };
        }


        public override IDataObject Create(Type objectType)
        {
            //get the matching factory using reflection
            Type factoryType = typeof(IDataObjectFactory<>).MakeGenericType(new Type[] { objectType });

            // GetRequiredService throws if no factory is registered for this type.
            // CreateDataObject is called through dynamic because the factory's generic type is
            // only known at runtime.
            var objectFactory = _serviceProviderContainer.ServiceProvider.GetRequiredService(factoryType);

            return (IDataObject)((dynamic)objectFactory).CreateDataObject();
        }
    }

    public class ObjectsDataSetConverter : CustomCreationConverter<IObjectsDataSet>
    {
        ServiceProviderContainer _serviceProviderContainer;

        public ObjectsDataSetConverter(ServiceProviderContainer serviceProviderContainer)
        {
            _serviceProviderContainer = serviceProviderContainer;
        }

        public ObjectsDataSetConverter(IServiceProvider serviceProvider)
        {
            _serviceProviderContainer = new ServiceProviderContainer() { ServiceProvider = serviceProvider };
        }

        public override IObjectsDataSet Create(Type objectType)
        {
            // The requested type itself is resolved, and if the registered service does not
            // implement IObjectsDataSet, the as cast yields null.
            return _serviceProviderContainer.ServiceProvider.GetRequiredService(objectType) as IObjectsDataSet;
        }

    }
}
