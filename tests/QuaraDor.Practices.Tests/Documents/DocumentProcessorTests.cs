/*
 * Fills Word templates through the document processor and checks the result on real .docx packages
 * built in memory with the Open XML SDK. Docx builds a document whose paragraphs are split into
 * runs at each '|'. Paragraphs reads back each paragraph's joined text, so run boundaries never
 * affect a comparison. The tests fill file to file, a stored file in place, a stream in place and
 * stream to stream, and then convert a filled file to PDF, which the poppler helper reads back.
 * Each test instance owns a fresh temp directory, and Dispose deletes it.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.DocumentBuilder;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Xunit;

namespace QuaraDor.Practices.Tests.Documents;

public class DocumentProcessorTests : IDisposable
{
    // Each string is a paragraph; '|' separates its runs, as Word splits text into runs.
    private static readonly string[] Template = { "Dear {Name},", "Meet in [[city]] on {Da|y}." };
    /// <summary>
    /// Template filled with Parameters(): the braced name, the raw "[[city]]" key and the
    /// indexer-set "Day" are all replaced, even though "{Da|y}" is split over two runs.
    /// </summary>
    private static readonly string[] Filled = { "Dear Ada,", "Meet in Paris on Monday." };

    /// <summary>
    /// xUnit builds a new instance for every test, so each test writes into its own directory,
    /// which Dispose removes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("docproc").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    internal static MemoryStream Docx(params string[] paragraphs)
    {
        var stream = new MemoryStream();
        // The package only writes its parts into the stream when it is disposed, so the using
        // block must end before the stream is rewound and handed out.
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            // Space = Preserve keeps the leading and trailing spaces of runs such as "x " that the
            // theory cases rely on.
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p =>
                new Paragraph(p.Split('|').Select(t => new Run(new Text(t) { Space = SpaceProcessingModeValues.Preserve }))))));
        }
        // Without this rewind, a reader opening the returned stream would start at its end.
        stream.Position = 0;
        return stream;
    }

    private static string[] Paragraphs(Stream stream)
    {
        // Rewinds because the stream may just have been written, as in the in-place and
        // stream-to-stream tests.
        stream.Position = 0;
        using var doc = WordprocessingDocument.Open(stream, false);
        // InnerText concatenates every run's text, so "{Da|y}" reads as "{Day}" and the expected
        // strings need no run markers.
        return doc.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText).ToArray();
    }

    private static string[] Paragraphs(string path)
    {
        using var file = File.OpenRead(path);
        return Paragraphs(file);
    }

    private string WriteTemplate(string name)
    {
        string path = Path.Combine(_dir, name);
        // ToArray copies the whole buffer whatever the stream's position is.
        File.WriteAllBytes(path, Docx(Template).ToArray());
        return path;
    }

    private static DocumentParameters Parameters()
    {
        // Covers all three ways of setting a value: WithParam takes a bare name that matches the
        // braced text, WithParamRaw takes the literal text to search for, and the indexer also
        // takes a bare name.
        var parameters = new DocumentParameters().WithParam("Name", "Ada").WithParamRaw("[[city]]", "Paris");
        parameters["Day"] = "Monday";
        return parameters;
    }

    /// <summary>
    /// Resolves the processor through a container with an empty configuration, a ServicePath and a
    /// file-system storage provider, as the path-based calls are used here.
    /// </summary>
    private static IDocumentProcessor ProcessorOnDisk() => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
        .AddSingleton<IServicePath, ServicePath>()
        .AddSingleton<IStorageProvider, FileSystemStorageProvider>()
        .AddSingleton<IDocumentProcessor, DocumentProcessor>()
        .BuildServiceProvider()
        .GetRequiredService<IDocumentProcessor>();

    [Fact]
    public void FillsFileIntoNewFile()
    {
        string input = WriteTemplate("in.docx"), output = Path.Combine(_dir, "out.docx");

        ProcessorOnDisk().SearchAndReplaceAndSaveAs(input, Parameters(), output);

        Assert.Equal(Filled, Paragraphs(output));
        // The source file must stay unchanged, and its text is compared with the run markers
        // removed.
        Assert.Equal(Template.Select(p => p.Replace("|", "")), Paragraphs(input));
    }

    [Fact]
    public void FillsStorageFileInPlace()
    {
        string path = WriteTemplate("stored.docx");

        ProcessorOnDisk().SearchAndReplaceAndSave(path, Parameters());

        Assert.Equal(Filled, Paragraphs(path));
    }

    [Fact]
    public void FillsStreamInPlace()
    {
        using var stream = Docx(Template);

        // The stream overloads are called with a null constructor argument, and the test expects
        // them to work without it.
        new DocumentProcessor(null).SearchAndReplaceAndSave(stream, Parameters());

        Assert.Equal(Filled, Paragraphs(stream));
    }

    /// <summary>
    /// Cases put braces and names on run boundaries. "{A}|{A}" gives "11", and "{||A}" has an empty
    /// middle run. In "a {A} b {A}|{B}", "{B}" is no parameter and stays as it is. In "Set {|x
    /// {A}", the lone '{' survives beside the filled "{A}".
    /// </summary>
    [Theory]
    [InlineData("{A}|{A}", "11")]
    [InlineData("x {A|} y|{A} z", "x 1 y1 z")]
    [InlineData("x {A|} {A} y", "x 1 1 y")]
    [InlineData("{|A|} and {A}", "1 and 1")]
    [InlineData("a {A} b {A}|{B}", "a 1 b 1{B}")]
    [InlineData("Set {|x {A}", "Set {x 1")]
    [InlineData("{A} and {A|}", "1 and 1")]
    [InlineData("x [[|B]] y", "x 2 y")]
    [InlineData("{||A}", "1")]
    public void FillsStreamIntoNewStreamWhereverWordSplitsRuns(string runs, string expected)
    {
        using var input = Docx(runs);
        using var output = new MemoryStream();

        new DocumentProcessor(null).SearchAndReplaceAndSaveAs(input, new DocumentParameters().WithParam("A", "1").WithParamRaw("[[B]]", "2"), output);

        Assert.Equal(new[] { expected }, Paragraphs(output));
        // Filling into a new stream must leave the input stream's text as it was.
        Assert.Equal(new[] { runs.Replace("|", "") }, Paragraphs(input));
    }

    // The placeholder that spans runs is filled first, while the run still holds an earlier placeholder's '{'.
    [Fact]
    public void FillsPlaceholderThatStartsAtTheEndOfARunAfterAnotherOne()
    {
        using var input = Docx("{Name} owes {|Amount}.");
        using var output = new MemoryStream();

        // The parameters are added with Amount first and Name second.
        new DocumentProcessor(null).SearchAndReplaceAndSaveAs(input,
            new DocumentParameters().WithParam("Amount", "12.50").WithParam("Name", "Ada"), output);

        Assert.Equal(new[] { "Ada owes 12.50." }, Paragraphs(output));
    }

    [Fact]
    public void KeepsTheSpacesBesideReplacedText()
    {
        using var input = Docx("Order {Id} |ships Monday.");
        using var output = new MemoryStream();

        new DocumentProcessor(null).SearchAndReplaceAndSaveAs(input, new DocumentParameters().WithParam("Id", "A-17"), output);

        output.Position = 0;
        using var doc = WordprocessingDocument.Open(output, false);
        var filled = doc.MainDocumentPart.Document.Body.Descendants<Text>().First();
        // The replaced run keeps the trailing space after the value, and its Text element must
        // still carry Space = Preserve, or Word would drop that space.
        Assert.Equal("Order A-17 ", filled.Text);
        Assert.Equal(SpaceProcessingModeValues.Preserve, filled.Space?.Value);
    }

    [Fact]
    public void ConvertsFilledDocumentToPdf()
    {
        string docx = Path.Combine(_dir, "letter.docx"), pdf = Path.Combine(_dir, "letter.pdf");
        // Converts a freshly filled copy of the template. ConvertToPdf returns the output path,
        // and each expected phrase must appear unbroken in pdftotext's output.
        new DocumentProcessor(null).SearchAndReplaceAndSaveAs(WriteTemplate("template.docx"), Parameters(), docx);

        Assert.Equal(pdf, DocumentProcessor.ConvertToPdf(docx, pdf));

        string text = Pdf.Text(pdf);
        Assert.Contains("Dear Ada,", text);
        Assert.Contains("Meet in Paris on Monday.", text);
    }

    [Fact]
    public void FailedConversionThrows()
    {
        string pdf = Path.Combine(_dir, "none.pdf");

        // A source that does not exist must raise ApplicationException and leave no PDF file
        // behind.
        Assert.Throws<ApplicationException>(() => DocumentProcessor.ConvertToPdf(Path.Combine(_dir, "missing.docx"), pdf));
        Assert.False(File.Exists(pdf));
    }
}
