/*
 * Holds a service provider that converters read each time they create objects.
 */
using QuaraDor.Practices.ORMSupportClasses;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.Serialization
{
    public class ServiceProviderContainer
    {
        public IServiceProvider ServiceProvider { get; set; }
    }
}
