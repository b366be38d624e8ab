/*
 * Base controller that adds a log engine and a lazily created component API extension provider.
 * The provider is resolved from the service container and initialized on first access, and
 * Extensions returns that same instance.
 */
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.Settings;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    public class GOControllerBase : GOAbstractControllerBase
    {
        protected ILogEngine _logEngine;
        private IComponentApiExtensionProvider __componentApiExtensionProvider;

        public GOControllerBase(
            IServiceProvider serviceProvider,
            ISettingsProvider settingsProvider,
            ILogEngine logEngine) : base(serviceProvider, settingsProvider)
        {
            _logEngine = logEngine;
        }

        protected IComponentApiExtensionProvider _componentApiExtensionProvider
        {
            get
            {
                // Resolved only on first access, so controllers that never use extensions do not
                // pay the initialization cost.
                if (__componentApiExtensionProvider == null)
                {
                    __componentApiExtensionProvider = _serviceProvider.GetRequiredService<IComponentApiExtensionProvider>();
                    // Init runs before the provider is first returned, so extensions are
                    // registered before any handler use. The initializer inside the provider
                    // prevents a second run if the container hands out a shared instance.
                    __componentApiExtensionProvider.Init();
                }
                return __componentApiExtensionProvider;
            }
        }

        protected IComponentApiExtensionProvider Extensions
        {
            get { return _componentApiExtensionProvider; }
        }
    }
}
