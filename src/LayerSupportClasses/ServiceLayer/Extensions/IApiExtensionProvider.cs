using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions
{
    /// <summary>
    /// What an API extension subscribes to.
    /// </summary>
    public interface IApiExtensionProvider
    {
    }

    public interface IComponentApiExtensionProvider : IApiExtensionProvider
    {
        void Init();
        void OnRequestAction(ApiExtensionResponseData responseInfo);
    }

    public interface IEntityApiExtensionProvider<TEntity> : IApiExtensionProvider where TEntity : IDataObject
    {
        void Init();
        void OnRequestAction(ApiExtensionResponseData responseInfo);
    }

    /// <summary>
    /// An extension of the API, initialised with the provider whose events it subscribes to.
    /// </summary>
    public interface ITargetApiExtension
    {
        void Init(IApiExtensionProvider provider);
    }

    public interface IComponentApiExtension : ITargetApiExtension
    {
    }

    public interface IEntityApiExtension<TEntity> : ITargetApiExtension where TEntity : IDataObject
    {
    }

    /// <summary>
    /// What an API request is doing: its action, the step (context) and the data.
    /// </summary>
    public class ApiExtensionResponseData
    {
        public string action { get; set; }
        public string context { get; set; }
        public string data { get; set; }
    }
}
