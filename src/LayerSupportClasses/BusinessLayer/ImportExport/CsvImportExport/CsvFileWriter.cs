/*
 * Writes a DataRow as one delimited line. Values go out in ascending column-number order, and each
 * gap in the numbering becomes an empty value. A value holding a quote, the separator, CR or LF is
 * wrapped in quotes, with its inner quotes doubled.
 */
using System.IO;
using System.Text;
using System.Linq;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.CsvImportExport
{
    public class CsvFileWriter : StreamWriter, IExportWriter
    {
        public char RowSeparator { get; set; } = ';';

        public CsvFileWriter(Stream stream)
            : base(stream, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Both file constructors overwrite an existing file instead of appending to it.
        /// </summary>
        public CsvFileWriter(string filename, Encoding encoding)
            : base(filename, false, encoding)
        {
        }

        public CsvFileWriter(string filename)
            : base(filename, false, Encoding.UTF8)
        {
        }

        public void WriteRow(DataRow row)
        {
            StringBuilder builder = new StringBuilder();
            bool firstColumn = true;
            int currentIndex = 1;
            // Gaps are filled with separators: keys 1 and 3 give "v1;;v3", and a first key of 2
            // gives ";v2". A null value is written as empty text.
            foreach (var val in row.Values.OrderBy(i => i.Key))
            {
                if (!firstColumn)
                    builder.Append(RowSeparator);

                while (currentIndex < val.Key)
                {
                    builder.Append(RowSeparator);
                    currentIndex++;
                }

                // The RowSeparator character (e.g. ','), a quote
                // or a line break within a column value must be
                // wrapped with quotes.
                object cell = val.Value ?? "";
                if (cell.ToString().IndexOfAny(new[] { '"', RowSeparator, '\r', '\n' }) != -1)
                    builder.AppendFormat("\"{0}\"", cell.ToString().Replace("\"", "\"\""));
                else
                    builder.Append(cell.ToString());
                firstColumn = false;
                currentIndex++;
            }

            this.WriteLine(builder.ToString());
        }
    }
}
