/*
 * Exercises the ClosedXML-based ExcelFileWriter and ExcelReader through DataRow. The tests write
 * typed values and bold flags and read them back under a header, and copy a sheet into a new
 * workbook. They also read formula values, write from a template given as a stream or a path,
 * store single cells by type, and check the errors for unsupported extensions and missing
 * templates. Workbook builds the shared two-sheet fixture in memory, and Values reads a row in its
 * ColumnNumbers order. Each instance gets a temp directory, which Dispose deletes.
 */
using ClosedXML.Excel;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.MicrosoftExcelImportExport;
using Xunit;

namespace QuaraDor.Practices.Tests.ImportExport;

public sealed class ExcelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("excel-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Takes values in ColumnNumbers order instead of sorting keys, so the order the template
    /// defines is part of each comparison.
    /// </summary>
    private static object[] Values(DataRow row) => row.ColumnNumbers.Select(c => row[c]).ToArray();

    // A workbook made with ClosedXML: sheets "First" and "Data"; Data holds a header, values and a formula.
    internal static MemoryStream Workbook()
    {
        using var workbook = new XLWorkbook();
        workbook.AddWorksheet("First").Cell(1, 1).SetValue("first sheet");
        var sheet = workbook.AddWorksheet("Data");
        sheet.Cell(1, 1).SetValue("Item");
        sheet.Cell(1, 2).SetValue("Price");
        sheet.Cell(1, 3).SetValue("Double");
        sheet.Cell(2, 1).SetValue("Pen");
        sheet.Cell(2, 2).SetValue(21);
        // The formula's value (42) is not stored here, yet the reader reports it, as shown in the
        // formula test below.
        sheet.Cell(2, 3).FormulaA1 = "B2*2";
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void WrittenRowsReadBackAsPlainValuesUnderTheirHeader()
    {
        var born = new DateTime(1990, 5, 17);
        var stream = new MemoryStream();
        using (var writer = new ExcelFileWriter("People"))
        {
            var row = new DataRow();
            string[] names = { "Name", "Amount", "Active", "Born", "Start", "Note" };
            for (int c = 1; c <= names.Length; c++)
            {
                row.AddColumn(c, names[c - 1]);
                // The first row written is a header whose values equal the column names.
                row[c] = names[c - 1];
            }
            row.ColumnNameToIsBold["Name"] = true;
            // Name is marked bold and Amount explicitly not bold. The checks on sheet row 2 below
            // show the flags apply to the data row's cells too.
            row.ColumnNameToIsBold["Amount"] = false;
            writer.WriteRow(row);
            // Clean empties the values before the data row, which leaves column 6 (Note) unset, so
            // it reads back as null.
            row.Clean();
            row[1] = "Ann"; row[2] = 12.5m; row[3] = true; row[4] = born; row[5] = TimeSpan.FromMinutes(90);
            writer.WriteRow(row);
            Assert.True(writer.Save(stream));
        }

        stream.Position = 0;
        using var reader = new ExcelReader(stream, "people.xlsx", "People");
        // AutoCreateRowTemplate(1) takes the column names from sheet row 1, as the header check
        // shows.
        var template = reader.AutoCreateRowTemplate(1);
        var rows = reader.GetRows(template).Select(Values).ToList();

        Assert.Equal(new[] { "Name", "Amount", "Active", "Born", "Start", "Note" }, template.ColumnNumbers.Select(c => template.ColumnNumberToColumnName[c]));
        // rows[0] is the header. The decimal 12.5m reads back as double 12.5, while bool, DateTime
        // and TimeSpan keep their types.
        Assert.Equal(new object[] { "Ann", 12.5, true, born, TimeSpan.FromMinutes(90), null }, rows[1]);
        Assert.Equal(rows[1], Values(reader.GetRow(2, template)));
        // GetRow(2, template) leaves the template's RowNumber at 2.
        Assert.Equal(2, template.RowNumber);
        // Six columns are counted even though column 6 holds a value only in the header.
        Assert.Equal((2, 6), (reader.LinesCount, reader.ColumnCount));
        Assert.True(reader.CurrentWorksheet.Cell(2, 1).Style.Font.Bold);
        Assert.False(reader.CurrentWorksheet.Cell(2, 2).Style.Font.Bold);
    }

    [Fact]
    public void SheetReadAndWrittenBackToANewWorkbookKeepsItsValues()
    {
        string source = Path.Combine(_dir, "source.xlsx"), copy = Path.Combine(_dir, "copy.xlsx");
        File.WriteAllBytes(source, Workbook().ToArray());
        List<object[]> read;
        // Index 2 selects the "Data" sheet. The writer's sheet is named "Export1", as the
        // read-back below shows.
        using (var reader = new ExcelReader(source, 2))
        using (var writer = new ExcelFileWriter(copy, 1))
        {
            var row = reader.AutoCreateRowTemplate(1);
            // Each row is written as it is read. ToList forces the lazy Select to run inside the
            // using block, while reader and writer are still open.
            read = reader.GetRows(row).Select(r => { writer.WriteRow(r); return Values(r); }).ToList();
            writer.Save(copy);
        }

        using var again = new ExcelReader(copy, "Export1");
        // Numbers read back as doubles: the price is 21.0 and the formula cell 42.0.
        Assert.Equal(new object[] { "Pen", 21.0, 42.0 }, read[1]);
        Assert.Equal(read, again.GetRows(again.AutoCreateRowTemplate(1)).Select(Values));
    }

    [Fact]
    public void CellStringValueGivesAFormulasValueUnlessFormulaeAreIgnored()
    {
        using var reader = new ExcelReader(Workbook(), "book.xlsm", 2);

        Assert.Equal("21", reader.GetCellStringValue(2, 2));
        Assert.Equal("42", reader.GetCellStringValue(2, 3));
        // With ignoreFormulae the formula cell gives an empty string instead of its value.
        Assert.Equal("", reader.GetCellStringValue(2, 3, ignoreFormulae: true));
    }

    [Fact]
    public void WriterFromATemplateKeepsItsSheetsAndAddsAMissingOne()
    {
        string template = Path.Combine(_dir, "template.xlsx"), output = Path.Combine(_dir, "out.xlsx");
        File.WriteAllBytes(template, Workbook().ToArray());
        var saved = new MemoryStream();
        // The writer is built from a stream whose name gives the extension.
        using (var writer = new ExcelFileWriter("Data", Workbook(), "template.xlsx") { StartLine = 2 })
        {
            // With StartLine = 2 the row lands on sheet row 3, and the template's row 2 keeps its
            // value.
            writer.WriteRow(new DataRow { [1] = "Ink", [2] = 3 });
            // The saved sheet names show that a fourth sheet named "Export4" is present after this
            // call returns false.
            Assert.False(writer.SelectWorksheet(4));
            Assert.True(writer.SelectWorksheet(1));
            writer.Save(saved);
        }
        // "Extra" is no sheet in the template, so the saved workbook gains it after the template's
        // two sheets.
        using (var writer = new ExcelFileWriter(output, "Extra", template))
            writer.Save(output);

        using var fromStream = new XLWorkbook(saved);
        Assert.Equal(new[] { "First", "Data", "Export4" }, fromStream.Worksheets.Select(w => w.Name));
        Assert.Equal("Ink", fromStream.Worksheet("Data").Cell(3, 1).GetText());
        Assert.Equal("Pen", fromStream.Worksheet("Data").Cell(2, 1).GetText());
        using var fromPath = new XLWorkbook(output);
        Assert.Equal(new[] { "First", "Data", "Extra" }, fromPath.Worksheets.Select(w => w.Name));
    }

    [Theory]
    [InlineData("ok", XLDataType.Text, "ok")]
    [InlineData(true, XLDataType.Boolean, "TRUE")]
    [InlineData(7L, XLDataType.Number, "7")]
    [InlineData(2.5f, XLDataType.Number, "2.5")]
    public void WriteCellStoresTheValueWithItsType(object value, XLDataType type, string text)
    {
        // Long and float are both stored as Number, and a bool prints as "TRUE" under the
        // invariant culture.
        using var writer = new ExcelFileWriter(1);
        Assert.True(writer.WriteCell(1, 1, value));
        Assert.Equal(type, writer.Worksheet.Cell(1, 1).DataType);
        Assert.Equal(text, writer.Worksheet.Cell(1, 1).Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void WriteCellTakesGuidsAsTextSkipsNullAndRefusesOtherTypes()
    {
        using var writer = new ExcelFileWriter(1);
        var id = Guid.NewGuid();

        Assert.True(writer.WriteCell(1, 1, id));
        Assert.Equal(id.ToString(), writer.Worksheet.Cell(1, 1).GetText());
        // A null value is skipped and reported as false, while an unsupported type such as Uri
        // throws with its type name in the message.
        Assert.False(writer.WriteCell(1, 2, null));
        var e = Assert.Throws<GOServerException>(() => writer.WriteCell(1, 3, new Uri("http://127.0.0.1/")));
        Assert.Equal("Unsupported cell type System.Uri", e.Message);
    }

    [Theory]
    [InlineData("t.csv", "Unsupported extension. Supported extensions are .xlsx, .xlsm")]
    [InlineData(null, "Template file name should be provided")]
    public void WriterRefusesATemplateStreamWithoutAnOpenXmlName(string name, string message)
    {
        // A stream template takes its extension from the given name. ".csv" is refused, and so is
        // a null name. This list names only .xlsx and .xlsm, while the path form below also
        // accepts .xls.
        var e = Assert.Throws<GOServerException>(() => new ExcelFileWriter("Data", Workbook(), name));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData("t.csv", true, "Unsupported extension. Supported extensions are .xls, .xlsx, .xlsm")]
    [InlineData("none.xlsx", false, "Template file not found : ")]
    public void WriterRefusesATemplatePathOfAnotherExtensionOrMissing(string name, bool exists, string message)
    {
        string template = Path.Combine(_dir, name);
        if (exists)
            File.WriteAllText(template, "a;b");

        // The ".csv" file exists, so its extension alone is refused. For the missing ".xlsx" file
        // only the message's prefix is compared.
        var e = Assert.Throws<GOServerException>(() => new ExcelFileWriter(Path.Combine(_dir, "o.xlsx"), 1, template));
        Assert.StartsWith(message, e.Message);
    }

    [Fact]
    public void EmptySheetHasNoColumnsAndAnEmptyRowTemplate()
    {
        var stream = new MemoryStream();
        using (var workbook = new XLWorkbook())
        {
            workbook.AddWorksheet("Empty");
            workbook.SaveAs(stream);
        }
        stream.Position = 0;

        using var reader = new ExcelReader(stream, "empty.xlsx", 1);
        // A sheet with no cells counts 0 lines and 0 columns, and its row template has no columns.
        Assert.Equal((0, 0), (reader.LinesCount, reader.ColumnCount));
        Assert.Empty(reader.AutoCreateRowTemplate(1).ColumnNumbers);
    }

    [Fact]
    public void ReaderRefusesAnUnsupportedExtension()
    {
        string path = Path.Combine(_dir, "data.csv");
        File.WriteAllText(path, "a;b");

        var byStream = Assert.Throws<ApplicationException>(() => new ExcelReader(Workbook(), "data.csv", 1));
        var byPath = Assert.Throws<ApplicationException>(() => new ExcelReader(path, 1));
        Assert.Equal("Unsupported extension. Supported extensions are .xls, .xlsx and .xlsm", byStream.Message);
        // The same message is expected whether the extension comes from the stream's name or from
        // the path.
        Assert.Equal(byStream.Message, byPath.Message);
    }
}
