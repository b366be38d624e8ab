/*
 * The untyped interface lets DeleteRawAsync work on any IDataObject. The generic interface extends
 * IDataProvider<TEntity> and adds overloads in which one settings object per operation replaces
 * the long lists of optional parameters.
 */
using System.Linq.Expressions;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProvider2 
{
	Task DeleteRawAsync(IDataObject entity, DataProviderDeleteSettings settings);
}

public interface IDataProvider2<TEntity> : IDataProvider<TEntity>, IDataProvider2
	where TEntity : IDataObject
{
	Task DeleteAsync(TEntity entity, DataProviderDeleteSettings settings);
	Task<TEntity> GetAsync(TEntity entity, DataProviderGetSettings settings);
	Task<DataObjectCollection<TEntity>> GetCollectionAsync(DataProviderGetCollectionSettings settings);
	Task<TEntity> SaveAsync(TEntity entity, DataProviderSaveSettings settings);
	Task<int> CountAsync(DataProviderCountSettings settings);
}
