/*
 * Async hooks around data-provider work: before and after events for delete, get, get collection,
 * save, count and data-set save. Each event has its own event-args type, and every handler returns
 * a Task so it can be awaited.
 */
namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDataProviderExtensionProvider 
{
	event Func<OnBeforeDeleteEventArgs, Task> OnBeforeDelete;
	event Func<OnAfterDeleteEventArgs, Task> OnAfterDelete;
	event Func<OnBeforeGetEventArgs, Task> OnBeforeGet;
	event Func<OnAfterGetEventArgs, Task> OnAfterGet;
	event Func<OnBeforeGetCollectionEventArgs, Task> OnBeforeGetCollection;
	event Func<OnAfterGetCollectionEventArgs, Task> OnAfterGetCollection;
	event Func<OnBeforeSaveEventArgs, Task> OnBeforeSave;
	event Func<OnAfterSaveEventArgs, Task> OnAfterSave;
	event Func<OnBeforeCountEventArgs, Task> OnBeforeCount;
	event Func<OnAfterCountEventArgs, Task> OnAfterCount;
	event Func<OnBeforeSaveDataSetEventArgs, Task> OnBeforeSaveDataSet;
	event Func<OnAfterSaveDataSetEventArgs, Task> OnAfterSaveDataSet;
} 
