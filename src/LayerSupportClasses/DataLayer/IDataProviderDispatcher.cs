/*
 * Dispatches work for one entity or a collection, given include paths, a data set context,
 * parameters and a skipSecurity flag that defaults to false.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProviderDispatcher<TENTITY>
	where TENTITY : IDataObject
{
	Task DispatchForEntityAsync(TENTITY entity, List<string> includes, IObjectsDataSet context, Dictionary<string, object> parameters, bool skipSecurity = false);
	Task DispatchForEntityCollectionAsync(IEnumerable<TENTITY> entities, List<string> includes, IObjectsDataSet context, Dictionary<string, object> parameters, bool skipSecurity = false);
}
