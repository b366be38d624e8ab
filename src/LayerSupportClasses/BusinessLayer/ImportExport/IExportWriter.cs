/*
 * Receives exported rows one DataRow at a time and is disposable.
 */
namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

public interface IExportWriter : IDisposable
{
	public void WriteRow(DataRow row);
}
