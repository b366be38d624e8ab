/*
 * Renders an HTML string to PDF in a headless browser launched through PuppeteerSharp, returning
 * the bytes or writing a file. Each public call launches its own browser and page, loads the HTML
 * and optional waits through the shared helper, then prints.
 */
using PuppeteerSharp.Media;
using PuppeteerSharp;


namespace QuaraDor.Practices.LayerSupportClasses.Features.Converters;

public class PdfConverterService : IPdfConverterService
{
    public async Task<byte[]> ConvertHtmlToStreamAsync(string htmlContent, PdfConverterConfig config)
    {
        // Browser and page are disposed by await using when the method returns.
        await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions { Headless = true });
        await using var page = await browser.NewPageAsync();
        await AssignConfigToPageRefAsync(pageRef: page, htmlContent, config);

        // A null config or null Options falls back to A4 with backgrounds; a supplied Options is
        // used as is, not merged with these defaults.
        PdfOptions? pdfOptions = config?.Options ?? new PdfOptions()
        {
            Format = PaperFormat.A4,
            PrintBackground = true,
        };

        await using Stream pdfStream = await page.PdfStreamAsync(pdfOptions);
        using var memoryStream = new MemoryStream();
        // The bytes are copied out before the PDF stream is disposed.
        await pdfStream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }

    public async Task ConvertHtmlToPdfAsync(string htmlContent, string filePath, PdfConverterConfig config)
    {
        await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions { Headless = true });
        await using var page = await browser.NewPageAsync();
        await AssignConfigToPageRefAsync(pageRef: page, htmlContent, config);

        var pdfOptions = config?.Options ?? new PdfOptions()
        {
            Format = PaperFormat.A4,
            PrintBackground = true,
        };

        await page.PdfAsync(filePath, pdfOptions);
    }

    private static async Task AssignConfigToPageRefAsync(IPage? pageRef, string htmlContent, PdfConverterConfig config)
    {
        if (pageRef is null)
        {
            return;
        }

        await pageRef.SetContentAsync(htmlContent);

        // Blank or whitespace values skip a wait; the selector wait runs before the function wait.
        if (!string.IsNullOrWhiteSpace(config?.WaitForSelector))
        {
            await pageRef.WaitForSelectorAsync(config?.WaitForSelector);
        }

        if (!string.IsNullOrWhiteSpace(config?.WaitForFunction))
        {
            await pageRef.WaitForFunctionAsync(config?.WaitForFunction);
        }
    }
}
