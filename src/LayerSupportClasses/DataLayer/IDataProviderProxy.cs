/*
 * Synchronous, untyped counterpart of the data providers. Entities travel as IDataObject, and
 * collection and count calls take the entity Type plus a string filter predicate with positional
 * arguments. Context, parameters and skipSecurity are optional, as in the async providers.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProviderProxy
{
	void Delete(
		IDataObject entity,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	IDataObject Get(
		IDataObject entity,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	/// <summary>
	/// pageNumber and pageSize both default to 0.
	/// </summary>
	DataObjectCollection<IDataObject> GetCollection(
		Type entityType,
		string filterPredicate,
		object[] filterArguments = null,
		string orderByPredicate = null,
		int pageNumber = 0,
		int pageSize = 0,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	IDataObject Save(
		IDataObject entity,
		List<string> includes = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);

	/// <summary>
	/// Unlike GetCollection, filterArguments has no default here, so callers must pass it, even as
	/// null.
	/// </summary>
	int Count(
		Type entityType,
		string filterPredicate,
		object[] filterArguments,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);
}
