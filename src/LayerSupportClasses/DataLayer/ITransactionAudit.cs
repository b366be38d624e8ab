/*
 * Auditor contract of async hooks at three levels: the transaction, each write operation in it,
 * and each entity saved or deleted; every hook gets a parameter dictionary.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// Optional service that audits transactions and the data writes made in them.
/// </summary>
public interface ITransactionAudit
{
	Task OnTransactionStartedAsync(Dictionary<string, object> parameters);
	Task OnBeforeCommitTransactionAsync(Dictionary<string, object> parameters);
	Task OnTransactionCompleteAsync(Dictionary<string, object> parameters, EnumTransactionResult outcome);
	Task OnBeginDataWriteOperationAsync(Dictionary<string, object> parameters);
	/// <summary>
	/// The End hook and the After save and delete hooks also take an Exception, so an
	/// implementation can record a failed operation.
	/// </summary>
	Task OnEndDataWriteOperationAsync(Dictionary<string, object> parameters, Exception exception);
	Task OnBeforeSaveAsync(IDataObject entity, Dictionary<string, object> parameters);
	Task OnAfterSaveAsync(IDataObject entity, Dictionary<string, object> parameters, Exception exception);
	Task OnBeforeDeleteAsync(IDataObject entity, Dictionary<string, object> parameters);
	Task OnAfterDeleteAsync(IDataObject entity, Dictionary<string, object> parameters, Exception exception);
}
