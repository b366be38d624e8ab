/*
 * Typed async CRUD contract for one entity type. It extends the untyped IDataProvider, so a
 * provider can be used through either interface. Each operation takes an optional LambdaExpression
 * security filter, data set context, parameters dictionary and skipSecurity flag, and get and save
 * also take include paths.
 */
using System.Linq.Expressions;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProvider<TENTITY> : IDataProvider
	where TENTITY : IDataObject
{
	/// <summary>
	/// Overloads the untyped DeleteAsync with an entity typed as TENTITY.
	/// </summary>
	Task DeleteAsync(
		TENTITY entity,
		LambdaExpression securityFilterExpression = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	Task<TENTITY> GetAsync(
		TENTITY entity,
		LambdaExpression securityFilterExpression = null,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	/// <summary>
	/// Filtering is a string predicate with positional arguments, ordering is a string, and
	/// pageNumber and pageSize default to 0.
	/// </summary>
	Task<DataObjectCollection<TENTITY>> GetCollectionAsync(
		LambdaExpression securityFilterExpression = null,
		string filterPredicate = null,
		object[] filterArguments = null,
		string orderByPredicate = null,
		int pageNumber = 0,
		int pageSize = 0,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	Task<TENTITY> SaveAsync(
		TENTITY entity,
		LambdaExpression securityFilterExpression = null,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	Task<int> CountAsync(
		LambdaExpression securityFilterExpression = null,
		string filterPredicate = null,
		object[] filterArguments = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	/// <summary>
	/// Takes only parameters and skipSecurity: no security filter, context or includes.
	/// </summary>
	Task<TENTITY> SaveOutOfTransactionAsync(
		TENTITY entity, 
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);
}
