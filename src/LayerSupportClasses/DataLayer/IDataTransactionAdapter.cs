using System.Data;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// The physical database transaction, supplied by the application's persistence.
/// </summary>
public interface IDataTransactionAdapter
{
	bool IsTransactionInProgress { get; }
	string TransactionName { get; }
	/// <summary>
	/// Opens the transaction that Commit or Rollback then ends.
	/// </summary>
	void StartTransaction(IsolationLevel isolationLevel, string name);
	void Commit();
	void Rollback();
}
