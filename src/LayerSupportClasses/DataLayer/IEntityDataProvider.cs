/*
 * Returns the untyped data provider to use for a given entity.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IEntityDataProvider
{
	IDataProvider GetDataProviderForEntity(IDataObject entity);
} 
