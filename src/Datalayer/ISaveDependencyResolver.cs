namespace QuaraDor.Practices.Datalayer
{
    using System.Collections.Generic;
    using QuaraDor.Practices.ORMSupportClasses;

    /// <summary>
    /// Sorts the objects of a save set in the order in which they must be saved.
    /// </summary>
    public interface ISaveDependencyResolver
    {
        /// <summary>
        /// Callers save the objects in the order this enumeration yields.
        /// </summary>
        IEnumerable<IDataObject> Sort(IObjectsDataSet saveset);
    }
}
