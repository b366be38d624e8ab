/*
 * Logs an import job's messages at five kinds: information, warning, error, ignored error and
 * skipped line. Each can take a line number, details and data, and all three default to null.
 */
namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

public interface IImportJobLogger
{
	void LogInformation(string informationToLog, int? lineNumber = null, string details = null, string data = null);
	void LogWarning(string warningToLog, int? lineNumber = null, string details = null, string data = null);
	void LogError(string errorToLog, int? lineNumber = null, string details = null, string data = null);
	void LogIgnoredError(string errorToLog, int? lineNumber = null, string details = null, string data = null);
	void LogLineSkipped(string lineSkippedToLog, int? lineNumber = null, string details = null, string data = null);
}
