/*
 * Disposable import source: GetRows takes a DataRow and yields DataRow results.
 */
namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

public interface IImportReader : IDisposable
{
	IEnumerable<DataRow> GetRows(DataRow row);
}
