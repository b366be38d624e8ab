/*
 * Round-trips CSV through the library's writer and reader using DataRow, which maps 1-based column
 * numbers to values. Row builds a row from positional values, and Values reads them back in column
 * order. Tests cover quoting of delimiters, doubled quotes and embedded line breaks, and the
 * RowSeparator property, which acts as the column delimiter and is ';' when left unset in these
 * tests. They also cover reuse of one DataRow across GetRows and CountLines leaving its stream
 * rewound.
 */
using System.Text;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;
using QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.CsvImportExport;
using Xunit;

namespace QuaraDor.Practices.Tests.ImportExport;

public class CsvTests
{
    private static DataRow Row(params object[] values)
    {
        var row = new DataRow();
        for (int i = 0; i < values.Length; i++)
            row[i + 1] = values[i];
        return row;
    }

    /// <summary>
    /// Sorting by key gives column order whatever order the dictionary enumerates in.
    /// </summary>
    private static object[] Values(DataRow row) => row.Values.OrderBy(v => v.Key).Select(v => v.Value).ToArray();

    [Fact]
    public void CsvFileWrittenByTheWriterReadsBackToTheSameValues()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        try
        {
            using (var writer = new CsvFileWriter(path) { RowSeparator = ',' })
            {
                writer.WriteRow(Row("Name", "Remark", "Amount"));
                // The first value contains the ',' delimiter and the second contains quotes, so
                // both must be quoted on write and unquoted on read. The number 12.5 comes back as
                // the string "12.5".
                writer.WriteRow(Row("Smith, Ann", "said \"yes\"", 12.5));
                writer.WriteRow(Row("Bo", "", 3));
            }

            // Three lines for three rows shows that the quoting added no line breaks.
            Assert.Equal(3, FileHelpers.CountLines(path));
            using var reader = new CsvFileReader(path) { RowSeparator = ',' };
            var rows = reader.GetRows(new DataRow()).Select(Values).ToList();
            Assert.Equal(new[]
            {
                new object[] { "Name", "Remark", "Amount" },
                new object[] { "Smith, Ann", "said \"yes\"", "12.5" },
                new object[] { "Bo", "", "3" },
            }, rows);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("a;b;c", new[] { "a", "b", "c" })]
    [InlineData("a;;c", new[] { "a", "", "c" })]
    [InlineData("\"x;y\";z", new[] { "x;y", "z" })]
    [InlineData("\"say \"\"hi\"\"\";\"\"\"\"", new[] { "say \"hi\"", "\"" })]
    [InlineData("\"line 1\nline 2\";b", new[] { "line 1\nline 2", "b" })]
    public void ReaderSplitsALineIntoColumnsFromOne(string line, string[] expected)
    {
        using var reader = new CsvFileReader(new MemoryStream(Encoding.UTF8.GetBytes(line + "\n")));
        var row = new DataRow();

        Assert.True(reader.ReadRow(row));
        // Columns are numbered exactly 1 to n with no gaps, even for the empty middle field of
        // "a;;c".
        Assert.Equal(Enumerable.Range(1, expected.Length), row.Values.Keys.OrderBy(k => k));
        Assert.Equal(expected, Values(row));
        // The second read hits the end of the stream and returns false.
        Assert.False(reader.ReadRow(row));
    }

    [Fact]
    public void GetRowsYieldsTheSameRowCleanedEachTime()
    {
        using var reader = new CsvFileReader(new MemoryStream(Encoding.UTF8.GetBytes("a|b|c\nd\n"))) { RowSeparator = '|' };
        var row = new DataRow();
        row.AddColumn(1, "First");
        // Column 4 is set to a stale value. GetRows must clear values before each row ("d" alone
        // yields only column 1) but keep the column names (checked below).
        row[4] = "stale";

        var seen = new List<object[]>();
        foreach (var r in reader.GetRows(row))
        {
            Assert.Same(row, r);
            seen.Add(Values(r));
        }

        Assert.Equal(new[] { new object[] { "a", "b", "c" }, new object[] { "d" } }, seen);
        Assert.Equal("First", row.ColumnNumberToColumnName[1]);
    }

    [Theory]
    [InlineData(new[] { 1, 3 }, new[] { "a", "c" }, "a;;c")]
    [InlineData(new[] { 2 }, new[] { "b" }, ";b")]
    [InlineData(new[] { 1, 2, 3 }, new[] { "x;y", "q\"t", null }, "\"x;y\";\"q\"\"t\";")]
    [InlineData(new[] { 1, 2 }, new[] { "line 1\r\nline 2", "b" }, "\"line 1\r\nline 2\";b")]
    public void WriterPutsValuesInTheirColumnsAndQuotesWhenNeeded(int[] columns, string[] values, string expected)
    {
        var stream = new MemoryStream();
        using (var writer = new CsvFileWriter(stream))
        {
            var row = new DataRow();
            // Filling columns in reverse order shows the writer orders fields by column number.
            // Gaps become empty fields, so {1,3} gives "a;;c" and {2} gives ";b", and a null value
            // is written as an empty field.
            for (int i = columns.Length - 1; i >= 0; i--)
                row[columns[i]] = values[i];
            writer.WriteRow(row);
        }

        // Any byte-order mark is trimmed before comparing, and each row ends with
        // Environment.NewLine.
        Assert.Equal(expected + Environment.NewLine, new UTF8Encoding(false).GetString(stream.ToArray()).TrimStart('\uFEFF'));
    }

    [Fact]
    public void CountLinesLeavesTheStreamOpenAtTheStart()
    {
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("h1;h2\n1;2\n3;4\n"));

        Assert.Equal(3, FileHelpers.CountLines(stream));
        // CountLines rewinds to 0 and keeps the stream open, so the reader can parse the same
        // stream right after.
        Assert.Equal(0, stream.Position);
        using var reader = new CsvFileReader(stream);
        Assert.Equal(new object[] { "h1", "h2" }, reader.GetRows(new DataRow()).Select(Values).First());
    }
}
