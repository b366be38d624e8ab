using System.Linq.Expressions;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// A data provider whatever its entity type (IDataProvider&lt;TENTITY&gt; declares the typed operations).
/// </summary>
public interface IDataProvider
{
	/// <summary>
	/// Untyped delete for callers holding only an IDataObject, as EntityDataProvider returns; every
	/// argument after entity is optional.
	/// </summary>
	Task DeleteAsync(
		IDataObject entity,
		LambdaExpression securityFilterExpression = null,
		IObjectsDataSet context = null,
		Dictionary<string, object> parameters = null,
		bool skipSecurity = false);
}
