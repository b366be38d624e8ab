namespace QuaraDor.Practices.ORMSupportClasses
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The set of data objects loaded or saved together. The application's data set implements it.
    /// </summary>
    public interface IObjectsDataSet
    {
        bool SerializeTechnicalProperties { get; set; }
        /// <summary>
        /// Dataset calls this only after GetObject has found no match.
        /// </summary>
        void AddObject(IDataObject objectToAdd);
        void AddOrReplaceObject(IDataObject objectToAdd);
        void RemoveObject(IDataObject objectToRemove);
        /// <summary>
        /// Dataset treats null as absent, and treats a non-null result as the instance this set
        /// holds.
        /// </summary>
        T GetObject<T>(T objectToGet) where T : class, IDataObject;
        IEnumerable<IDataObject> GetAllObjects();
        IObjectsDataSet Clone();
        void Merge(IObjectsDataSet dataSetToMerge);
        void EnsureInitialized();
        void ReconstructIndexes();
        void InitializeRelationsToInclude(Type entityType, List<string> includes);
    }
}
