namespace QuaraDor.Practices.ORMSupportClasses
{
    /// <summary>An entity as the ORM maps it.</summary>
    public interface IORMEntity
    {
    }

    /// <summary>
    /// An empty marker that Dataset implements.
    /// </summary>
    public interface IDataset
    {
    }

    /// <summary>
    /// An empty marker that DataObjectCollection implements.
    /// </summary>
    public interface IDataObjectCollection
    {
    }

    public interface IIdentifyingFieldsCollection
    {
    }
}
