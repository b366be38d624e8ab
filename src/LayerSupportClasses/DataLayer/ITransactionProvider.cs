namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface ITransactionProvider
{
	/// <summary>
	/// Both methods receive the operation's parameters, the same dictionary the ITransactionAudit
	/// hooks get.
	/// </summary>
	IDataProviderTransaction NewTransaction(Dictionary<string, object> parameters);
	IDataProviderTransaction GetTransaction(Dictionary<string, object> parameters);
}

/// <summary>
/// The transaction that a client (a caller outside the data providers) starts.
/// </summary>
public interface IClientTransaction : IDataProviderTransaction
{
}
