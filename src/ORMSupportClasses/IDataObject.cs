namespace QuaraDor.Practices.ORMSupportClasses
{
    /// <summary>
    /// A data object of the object model: its state flags, the data set it belongs to and its copy operations.
    /// </summary>
    public interface IDataObject
    {
        /// <summary>
        /// Dataset sets this to null when it detaches an object, so null means no owning data set.
        /// </summary>
        IObjectsDataSet ObjectsDataSet { get; set; }
        bool IsNew { get; set; }
        bool IsDirty { get; set; }
        bool IsMarkedForDeletion { get; set; }
        int? InternalObjectId { get; set; }
        string PrimaryKeyString { get; }
        IDataObject Clone(bool recursive);
        void CopyValuesFrom(IDataObject sourceObject, bool deepCopy);
        void ClearLazyLoadFlags();
        /// <summary>
        /// Dataset calls this in both directions to find connected objects.
        /// </summary>
        bool HasUpstreamReferenceTo(IDataObject other);
    }
}
