/*
 * Bundles two wait conditions, held as strings, with PuppeteerSharp PdfOptions into one settings
 * object for PDF conversion.
 */
using PuppeteerSharp;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Converters
{
    public class PdfConverterConfig
    {

        public string WaitForSelector { get; set; }

        public string WaitForFunction { get; set; }

        public PdfOptions Options { get; set; }
    }
}
