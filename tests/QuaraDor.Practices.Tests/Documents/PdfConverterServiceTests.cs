/*
 * Prints HTML to PDF through the converter service, which drives headless Chromium with
 * PuppeteerSharp, and checks the file with the poppler helpers for its text and first-page size in
 * points. With a null config the page comes out A4 (596 x 842). A config that waits for a selector
 * and asks for A5 gives 420 x 596. Each instance uses its own temp directory, which Dispose
 * deletes.
 */
using PuppeteerSharp;
using PuppeteerSharp.Media;
using QuaraDor.Practices.LayerSupportClasses.Features.Converters;
using Xunit;

namespace QuaraDor.Practices.Tests.Documents;

// Chromium comes from PUPPETEER_EXECUTABLE_PATH (test.sh sets it).
public class PdfConverterServiceTests : IDisposable
{
    // The late paragraph appears well after the page has loaded: a PDF printed without waiting lacks it.
    private const string LatePage = @"<h1>Invoice 42</h1><script>
        setTimeout(() => { document.body.insertAdjacentHTML('beforeend', '<p id=""late"">Paid in full</p>'); }, 1500);</script>";

    private readonly string _dir = Directory.CreateTempSubdirectory("pdfconv").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ConvertsHtmlToPdfBytesOnA4()
    {
        string pdf = Path.Combine(_dir, "bytes.pdf");

        // The byte overload returns the PDF in memory. It is written to disk only because
        // pdftotext and pdfinfo read files.
        File.WriteAllBytes(pdf, await new PdfConverterService().ConvertHtmlToStreamAsync("<h1>Invoice 42</h1><p>Total: 12 €</p>", null));

        Assert.Contains("Invoice 42", Pdf.Text(pdf));
        Assert.Contains("Total: 12 €", Pdf.Text(pdf));
        Assert.Equal((596, 842), Pdf.PageSize(pdf));
    }

    [Fact]
    public async Task ConvertsHtmlToPdfFileWithConfig()
    {
        string pdf = Path.Combine(_dir, "file.pdf");
        var config = new PdfConverterConfig
        {
            WaitForSelector = "#late",
            Options = new PdfOptions { Format = PaperFormat.A5 },
        };

        // WaitForSelector "#late" holds printing until the script inserts the paragraph, so "Paid
        // in full" appears in the text.
        await new PdfConverterService().ConvertHtmlToPdfAsync(LatePage, pdf, config);

        Assert.Contains("Paid in full", Pdf.Text(pdf));
        Assert.Equal((420, 596), Pdf.PageSize(pdf));
    }
}
