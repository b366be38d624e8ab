/*
 * Reports a delete strategy's DeletePhase, whether a delete is in progress, its root object and
 * the dry flag. Init and DeleteAsync both take a parameters dictionary.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProviderDeleteStrategy
{
	DeletePhase Phase { get; } 
	bool IsDeleteInProgress { get; }
	IDataObject RootObject { get; }
	bool IsDry { get; }
	void Init(Dictionary<string, object> parameters);
	Task DeleteAsync(IDataObject rootObject, DataProviderDeleteSettings settings, Dictionary<string, object> parameters);
} 
