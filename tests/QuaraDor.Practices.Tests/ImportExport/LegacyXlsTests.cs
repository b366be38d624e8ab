/*
 * Builds a legacy .xls once per test class by saving a ClosedXML workbook and converting it with
 * headless LibreOffice. The tests then check that ExcelReader reads it by path, from a seekable
 * stream and from one that cannot seek, and that ExcelFileWriter accepts it as a template. They
 * also check that ExcelHelper.ConvertExcelToOpenXML refuses another extension or a broken file
 * with set messages. xUnit shares the fixture, and its directory, across the class's tests and
 * disposes it afterwards, which deletes the directory.
 */
using System.Diagnostics;
using System.IO.Compression;
using ClosedXML.Excel;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.MicrosoftExcelImportExport;
using Xunit;

namespace QuaraDor.Practices.Tests.ImportExport;

// A legacy .xls workbook, made once: written with ClosedXML, saved as Excel 97-2003 by LibreOffice.
// Its formula CELL("row",B2) is one that ClosedXML cannot compute: only its cached value (2) gives it.
public sealed class LegacyWorkbook : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("xls-tests").FullName;
    public string Xls => Path.Combine(Dir, "book.xls");

    public LegacyWorkbook()
    {
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Data");
            sheet.Cell(1, 1).SetValue("Item");
            sheet.Cell(1, 2).SetValue("Price");
            sheet.Cell(1, 3).SetValue("Row");
            sheet.Cell(2, 1).SetValue("Pen");
            sheet.Cell(2, 2).SetValue(21);
            sheet.Cell(2, 3).FormulaA1 = "CELL(\"row\",B2)";
            workbook.SaveAs(Path.Combine(Dir, "book.xlsx"));
        }
        var start = new ProcessStartInfo("soffice") { WorkingDirectory = Dir };
        // -env:UserInstallation gives LibreOffice its own profile under Dir, which is deleted with
        // the fixture.
        foreach (var arg in new[] { $"-env:UserInstallation=file://{Dir}/profile", "--headless", "--convert-to", "xls", "book.xlsx" })
            start.ArgumentList.Add(arg);
        using var soffice = Process.Start(start);
        // The wait is capped at two minutes. A timeout or a failed conversion shows only through
        // the missing-file assertion that follows.
        soffice.WaitForExit(120000);
        Assert.True(File.Exists(Xls), "LibreOffice (soffice) did not make the .xls test workbook");
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

public class LegacyXlsTests : IClassFixture<LegacyWorkbook>
{
    private readonly LegacyWorkbook _book;

    public LegacyXlsTests(LegacyWorkbook book) => _book = book;

    [Fact]
    public void LegacyWorkbookIsReadByPathAndByStream()
    {
        using (var reader = new ExcelReader(_book.Xls, "Data"))
        {
            var row = reader.GetRow(2, reader.AutoCreateRowTemplate(1));
            // Values read as doubles, so the third column gives 2.0.
            Assert.Equal(new object[] { "Pen", 21.0, 2.0 }, row.ColumnNumbers.Select(c => row[c]));
            Assert.Equal("2", reader.GetCellStringValue(2, 3));
        }
        // Reading by path must leave no converted copy under this name beside the source.
        Assert.False(File.Exists(Path.Combine(_book.Dir, "book - CONVERTED.xlsx")));

        using var stream = File.OpenRead(_book.Xls);
        using var fromStream = new ExcelReader(stream, "upload.xls", 1);
        // The name's .xls extension decides how the stream is read, since a stream has no path of
        // its own.
        Assert.Equal((2, 3), (fromStream.LinesCount, fromStream.ColumnCount));
        Assert.Equal("Pen", fromStream.GetCellStringValue(2, 1));
    }

    // An upload that cannot seek (here a decompressing stream) is copied before it is saved for the converter.
    [Fact]
    public void LegacyWorkbookIsReadFromAStreamThatCannotSeek()
    {
        var packed = new MemoryStream();
        // leaveOpen is true so that disposing the compressor flushes its output without closing
        // the buffer, which is then rewound and read.
        using (var zip = new GZipStream(packed, CompressionMode.Compress, true))
            zip.Write(File.ReadAllBytes(_book.Xls));
        packed.Position = 0;

        using var reader = new ExcelReader(new GZipStream(packed, CompressionMode.Decompress), "upload.xls", 1);
        Assert.Equal("Pen", reader.GetCellStringValue(2, 1));
    }

    [Fact]
    public void WriterTakesALegacyTemplate()
    {
        string output = Path.Combine(_book.Dir, "out.xlsx");
        // The .xls template is written into its "Data" sheet from StartLine 2, and the result is
        // saved as .xlsx.
        using (var writer = new ExcelFileWriter(output, "Data", _book.Xls) { StartLine = 2 })
        {
            writer.WriteRow(new DataRow { [1] = "Ink", [2] = 3 });
            writer.Save(output);
        }

        using var written = new XLWorkbook(output);
        var sheet = written.Worksheet("Data");
        // The header and the template's row stay, and the new row follows them.
        Assert.Equal(new[] { "Item", "Pen", "Ink" }, sheet.Column(1).CellsUsed().Select(c => c.GetText()));
        Assert.Equal(3.0, sheet.Cell(3, 2).GetDouble());
    }

    [Theory]
    [InlineData("other.xlsx", "Cannot convert file. not an .xls format")]
    [InlineData("broken.xls", "Error while converting xls file to xlsx")]
    public void ConversionFailsForAnotherExtensionOrABrokenFile(string name, string message)
    {
        string path = Path.Combine(_book.Dir, name);
        File.WriteAllText(path, "this is no workbook");

        // A non-.xls name is refused before conversion, while a .xls file that is no workbook
        // fails during conversion. Both raise ApplicationException.
        var e = Assert.Throws<ApplicationException>(() => ExcelHelper.ConvertExcelToOpenXML(path));
        Assert.Equal(message, e.Message);
    }
}
