/*
 * Converts HTML content under a PdfConverterConfig, either into returned bytes or into a file at a
 * given path.
 */
namespace QuaraDor.Practices.LayerSupportClasses.Features.Converters;

public interface IPdfConverterService
{
    Task<byte[]> ConvertHtmlToStreamAsync(string htmlContent, PdfConverterConfig config);
    Task ConvertHtmlToPdfAsync(string htmlContent, string filePath, PdfConverterConfig config);
}
