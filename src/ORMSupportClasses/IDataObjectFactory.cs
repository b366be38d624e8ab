namespace QuaraDor.Practices.ORMSupportClasses
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Creates and deserializes the data objects of one entity. The application implements one per entity.
    /// </summary>
    public interface IDataObjectFactory<TENTITY> where TENTITY : IDataObject
    {
        TENTITY CreateDataObject();
        TENTITY CreateDataObject(List<string> pks);
        object CreateDataSetContainer(TENTITY entity);
        object CreateDataSetContainer(DataObjectCollection<TENTITY> entities);
        /// <summary>
        /// Both deserializers use the caller's Newtonsoft.Json settings.
        /// </summary>
        TENTITY DeserializeObject(string json, JsonSerializerSettings settings);
        TENTITY DeserializeFromContainer(string json, JsonSerializerSettings settings);
    }
}
