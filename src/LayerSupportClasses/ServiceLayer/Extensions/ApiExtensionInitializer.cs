/*
 * Calls Init on every registered extension of a given service type at most once per initializer
 * instance. It uses double-checked locking so that concurrent first calls still initialize only
 * once.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions
{
    public class ApiExtensionInitializer
    {
        private object _lock = new object();
        private bool _isInitialized = false;

        public void Init<TApiExtension>(IApiExtensionProvider provider, IServiceProvider serviceProvider)
        {
            if (_isInitialized) return;
            lock (_lock)
            {
                // Checked again inside the lock, because another thread may have finished
                // initializing while this one waited.
                if (_isInitialized) return;

                // Each resolved service is cast to ITargetApiExtension, so a registration that
                // does not implement it throws here.
                foreach (ITargetApiExtension extension in serviceProvider.GetServices<TApiExtension>())
                    extension.Init(provider);

                // Set only after every extension succeeds, so an exception allows a later call to
                // retry.
                _isInitialized = true;
            }
        }
    }
}
