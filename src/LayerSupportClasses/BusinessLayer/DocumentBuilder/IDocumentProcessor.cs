/*
 * Contract for placeholder replacement in .docx content. Path variants either write to a new file
 * or save in place through the storage provider, which SetStorageContainer can replace. Stream
 * variants edit the caller's stream or write to another stream.
 */
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.DocumentBuilder;

public interface IDocumentProcessor
{
	public void SetStorageContainer(IStorageProvider storageProvider);
	void SearchAndReplaceAndSaveAs(string fullPathFileIn, DocumentParameters documentParameters, string fullPathFileoutput);
	void SearchAndReplaceAndSave(string fullPathFileIn, DocumentParameters documentParameters);
	void SearchAndReplaceAndSave(Stream inputDocxStream, DocumentParameters documentParameters);
	void SearchAndReplaceAndSaveAs(Stream inputDocxStream, DocumentParameters documentParameters, Stream outputDocxStream);
}
