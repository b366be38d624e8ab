/*
 * Import/export components declare async events as Func returning Task, so handlers can be
 * awaited. The base interface has before and after events for a whole import or export, and the
 * generic interface adds per-data-row events typed by TENTITY.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

public interface IImportExportComponent
{
	event Func<OnBeforeImportEventArgs, Task> OnBeforeImportAsync;
	event Func<OnAfterImportEventArgs, Task> OnAfterImportAsync;
	event Func<OnBeforeExportEventArgs, Task> OnBeforeExportAsync;
	event Func<OnAfterExportEventArgs, Task> OnAfterExportAsync;
}

public interface IImportExportComponent<TENTITY> : IImportExportComponent
	where TENTITY : IDataObject
{
	event Func<OnBeforeImportDataRowEventArgs<TENTITY>, Task> OnBeforeImportDataRowAsync;
	event Func<OnAfterImportDataRowEventArgs<TENTITY>, Task> OnAfterImportDataRowAsync;
	event Func<OnBeforeExportDataRowEventArgs<TENTITY>, Task> OnBeforeExportDataRowAsync;
	event Func<OnAfterExportDataRowEventArgs<TENTITY>, Task> OnAfterExportDataRowAsync;
} 
