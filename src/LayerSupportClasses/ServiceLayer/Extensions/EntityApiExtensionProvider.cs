/*
 * Per-entity counterpart of the component provider. Init passes this provider to each registered
 * IEntityApiExtension for TEntity once per provider instance, and OnRequestAction forwards
 * response data to the subscribed handlers. Each closed generic type resolves its own set of
 * extensions.
 */
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using QuaraDor.Practices.ORMSupportClasses;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions
{
    public class EntityApiExtensionProvider<TEntity> : IEntityApiExtensionProvider<TEntity> where TEntity : IDataObject
    {
        protected IServiceProvider _serviceProvider;

        public EntityApiExtensionProvider(IServiceProvider provider)
        {
            _serviceProvider = provider;
            Initializer = new ApiExtensionInitializer();
        }

        private ApiExtensionInitializer Initializer;

        public delegate void DelegateOnProcessRequestAction(ApiExtensionResponseData responseInfo);
        public event DelegateOnProcessRequestAction OnProcessRequestAction;
        public void Init()
        {
            Initializer.Init<IEntityApiExtension<TEntity>>(this, _serviceProvider);
        }
        public void OnRequestAction(ApiExtensionResponseData responseInfo)
        {
            // Does nothing when no handler is subscribed.
            if (OnProcessRequestAction != null)
                OnProcessRequestAction(responseInfo);
        }
    }
}
