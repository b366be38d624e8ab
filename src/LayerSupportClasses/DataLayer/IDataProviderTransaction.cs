using System.Data;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProviderTransaction : IParameterisedTransaction
{
	bool IsTransactionInProgress { get; }
	/// <summary>
	/// This overload returns a parameters dictionary; the other takes one from the caller instead.
	/// </summary>
	Task<Dictionary<string, object>> JoinAsync(
		string name,
		TransactionParticipant caller = null,
		Action onBeforeCommit = null,
		Action onBeforeRollback = null,
		Func<Task> onBeforeCommitAsync = null,
		Func<Task> onBeforeRollbackAsync = null,
		IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);

	/// <summary>
	/// Both JoinAsync overloads default the isolation level to ReadCommitted.
	/// </summary>
	Task JoinAsync(
		Dictionary<string, object> parameters,
		string name,
		TransactionParticipant caller = null,
		Action onBeforeCommit = null,
		Action onBeforeRollback = null,
		Func<Task> onBeforeCommitAsync = null,
		Func<Task> onBeforeRollbackAsync = null,
		IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);

	/// <summary>
	/// Both arguments are optional; exception defaults to null.
	/// </summary>
	Task LeaveAsync(Exception exception = null, TransactionParticipant caller = null);
	Task AbortAsync();
	/// <summary>
	/// Unlike AbortAsync, this takes the error that caused the abort.
	/// </summary>
	Task AbortAnyOngoingTransactionAsync(Exception error);
	Task CommitAsync();
	IEnumerable<string> Trace { get; } // we will use it through debug to trace transaction / participants usage
	IEnumerable<TransactionParticipant> Participants { get; } // we will use it through debug to trace transaction / participants usage
	// DeleteAsync should set this value to something > 0
	// only to be used at each dataProvider level
	// should not be used by business code except for unit test purpose
	int WriteDepth { get; set; }
}
