/*
 * Gives component API extensions a provider to register against and an event for request actions.
 * Init passes this provider to each registered IComponentApiExtension once per provider instance.
 * OnRequestAction forwards response data to every handler subscribed by then.
 */
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions
{
    public class ComponentApiExtensionProvider : IComponentApiExtensionProvider
    {
        protected IServiceProvider _serviceProvider;

        public ComponentApiExtensionProvider(IServiceProvider provider)
        {
            _serviceProvider = provider;
            Initializer = new ApiExtensionInitializer();
        }

        private ApiExtensionInitializer Initializer;

        public delegate void DelegateOnProcessRequestAction(ApiExtensionResponseData responseInfo);
        public event DelegateOnProcessRequestAction OnProcessRequestAction;
        public void Init()
        {
            Initializer.Init<IComponentApiExtension>(this, _serviceProvider);
        }
        public void OnRequestAction(ApiExtensionResponseData responseInfo)
        {
            // Does nothing when no handler is subscribed.
            if (OnProcessRequestAction != null)
                OnProcessRequestAction(responseInfo);
        }
    }
}
