/*
 * Reads delimited text line by line into a DataRow supplied by the caller, filling columns
 * numbered from 1. GetRows calls ReadRow until the stream ends. It cleans and reuses the same
 * DataRow for every record, so every yielded item is one object, and its values must be taken
 * before the next iteration. Quoted values may hold the separator, doubled quotes and line breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.CsvImportExport
{
    public class CsvFileReader : StreamReader, IImportReader
    {
        /// <summary>
        /// The character that splits a line into values; it is ';' unless set.
        /// </summary>
        public char RowSeparator { get; set; } = ';';

        public CsvFileReader(Stream stream)
            : base(stream, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Uses Encoding.Default, but a byte order mark at the start of the file overrides it.
        /// </summary>
        public CsvFileReader(string filename)
            : base(filename, Encoding.Default, true)
        {
        }


        /// <summary>
        /// The row is cleaned before the first read and after each yield, never between a read and
        /// its yield.
        /// </summary>
        public IEnumerable<DataRow> GetRows(DataRow row)
        {
            row.Clean();
            
            while (ReadRow(row))
            {
                yield return row;
                row.Clean();
            }
        }

        /// <summary>
        /// Returns false only at end of stream. Tracing a;"b""c";d gives column 1 a, column 2 b"c,
        /// column 3 d. A trailing separator adds no empty column, two separators in a row give an
        /// empty value, and an empty line returns true with no column set.
        /// </summary>
        public bool ReadRow(DataRow row)
        {
            string line = ReadLine();
            if (line == null)
            {
                return false;
            }

            int pos = 0;
            int column = 1;

            while (pos < line.Length)
            {
                string value;
                if (line[pos] == '"')
                {
                    pos++;

                    int start = pos;
                    while (pos < line.Length)
                    {
                        // Test for quote character
                        if (line[pos] == '"')
                        {
                            // Found one
                            pos++;

                            // If two quotes together, keep one
                            // Otherwise, indicates end of value
                            if (pos >= line.Length || line[pos] != '"')
                            {
                                // Steps back so pos rests on the closing quote, which the
                                // substring below leaves out.
                                pos--;
                                break;
                            }
                        }
                        pos++;
                        // A quoted value goes on over a line break
                        if (pos >= line.Length && !EndOfStream)
                            line += "\n" + ReadLine();
                    }
                    // If the stream ends inside a quoted value, the value runs to the end of the
                    // text read so far.
                    value = line.Substring(start, pos - start);
                    value = value.Replace("\"\"", "\"");
                }
                else
                {
                    int start = pos;
                    while (pos < line.Length && line[pos] != RowSeparator)
                    {
                        pos++;
                    }
                    
                    value = line.Substring(start, pos - start);
                }
                row[column] = value;
                column++;
                // Skips any text between a closing quote and the next separator, then steps over
                // that separator.
                while (pos < line.Length && line[pos] != RowSeparator)
                {
                    pos++;
                }
                if (pos < line.Length)
                {
                    pos++;
                }
            }
            return true;
        }
    }
}
