/*
 * Opens an .xls, .xlsx or .xlsm workbook from a stream or a path with ClosedXML, converting .xls
 * first through ExcelHelper. It reads rows of the selected worksheet into a DataRow supplied by
 * the caller. That row's ColumnNumbers choose which cells are read. GetRows and GetRow clean and
 * refill that same object, take formula results from the cached value and turn each cell into a
 * plain .NET value. A cell read error is flagged on the row and does not stop the read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ClosedXML.Excel;

using NLog;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.MicrosoftExcelImportExport
{
    public class ExcelReader: IImportReader
    {
        #region Construction
        /// <summary>
        /// Opens no worksheet, so OpenWorksheet must be called before reading rows or counts.
        /// </summary>
        public ExcelReader(Stream stream, string filename)
        {
            OpenWorkbook(stream, filename);
        }

        public ExcelReader(Stream stream, string fileName, string sheetName)
        {
            OpenWorkbook(stream, fileName);
            OpenWorksheet(sheetName);
        }

        public ExcelReader(string filePath, string sheetName)
        {
            OpenWorkbook(filePath);
            OpenWorksheet(sheetName);
        }

        public ExcelReader(Stream stream, string fileName, int sheetNumber)
        {
            OpenWorkbook(stream, fileName);
            OpenWorksheet(sheetNumber);
        }

        public ExcelReader(string filePath, int sheetNumber)
        {
            OpenWorkbook(filePath);
            OpenWorksheet(sheetNumber);
        }

        public XLWorkbook Workbook { get; private set; } = null;
        public IXLWorksheet CurrentWorksheet { get; private set; } = null;

        private string OpenWorkbook(Stream stream, string fileName)
        {
            // A stream that cannot seek is first copied into a MemoryStream and rewound, and
            // reading goes on from that copy.
            if (!stream.CanSeek)
            {
                MemoryStream seekableStream = new MemoryStream();
                stream.CopyTo(seekableStream);
                seekableStream.Position = 0;
                stream = seekableStream;
            }

            string usablefileName = fileName;
            string ext = Path.GetExtension(fileName);

            convertedFileName = null;
            // .xls data goes through disk: the stream is saved to a temp file and converted, then
            // the temp file is deleted. The converted file is opened by path and then deleted too.
            // The nested call resets convertedFileName to null, so Dispose has no file to remove
            // on this path.
            if (ext == ".xls")
            {
                string temp = SaveStreamToFile(stream, fileName);
                usablefileName = ExcelHelper.ConvertExcelToOpenXML(temp);
                System.IO.File.Delete(temp);
                convertedFileName = usablefileName;
                string res = OpenWorkbook(usablefileName);
                System.IO.File.Delete(usablefileName);
                return res;
            }
            else
            {
                // Only .xlsx and .xlsm reach this check, so any other extension throws.
                if (ext != ".xls" && ext != ".xlsx" && ext != ".xlsm")
                    throw new ApplicationException("Unsupported extension. Supported extensions are .xls, .xlsx and .xlsm");
                if (Workbook != null)
                {
                    Workbook.Dispose();
                    CurrentWorksheet = null;
                    Workbook = null;
                }
                Workbook = new XLWorkbook(stream);
                return usablefileName;
            }
        }
        /// <summary>
        /// Unlike the stream overload, this keeps the converted .xlsx on disk while the workbook is
        /// open and records it in convertedFileName, for Dispose to delete.
        /// </summary>
        private string OpenWorkbook(string filePath)
        {
            string usablefileName = filePath;
            string ext = System.IO.Path.GetExtension(filePath);

            convertedFileName = null;
            if (ext == ".xls")
            {
                usablefileName = ExcelHelper.ConvertExcelToOpenXML(filePath);
                convertedFileName = usablefileName;
            }
            if (ext != ".xls" && ext != ".xlsx" && ext != ".xlsm")
                throw new ApplicationException("Unsupported extension. Supported extensions are .xls, .xlsx and .xlsm");
            if (Workbook != null)
            {
                Workbook.Dispose();
                CurrentWorksheet = null;
                Workbook = null;
            }
            Workbook = new XLWorkbook(usablefileName);

            return usablefileName;
        }

        private string SaveStreamToFile(Stream stream, string fileName)
        {
            // The temp name keeps the original extension, which ConvertExcelToOpenXML requires to
            // be .xls.
            string temp = Path.GetTempPath() + Guid.NewGuid().ToString() + Path.GetExtension(fileName);
            using (FileStream outstream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(outstream);
            }
            return temp;
        }
        #endregion Construction
        #region Public

        /// <summary>
        /// Last used row of the most recently opened sheet, or 0 for an empty sheet.
        /// </summary>
        private int _rowCount = 0;
        private string convertedFileName = null;

        /// <summary>
        /// The current sheet is closed first, whatever the outcome. An empty, null or unknown name
        /// then returns null and leaves no sheet open.
        /// </summary>
        public IXLWorksheet OpenWorksheet(string sheetName)
        {
            if (CurrentWorksheet != null)
            {
                CloseWorksheet();
            }

            if (!string.IsNullOrEmpty(sheetName))
            {
                IXLWorksheet worksheet = Workbook.Worksheets.Where(w => w.Name == sheetName).FirstOrDefault();
                return OpenWorksheet(worksheet);
            }
            else
                return null;
        }

        /// <summary>
        /// Matches the sheet's Position, which ClosedXML counts from 1.
        /// </summary>
        public IXLWorksheet OpenWorksheet(int sheetNumber)
        {
            if (CurrentWorksheet != null)
            {
                CloseWorksheet();
            }
            IXLWorksheet worksheet = Workbook.Worksheets.Where(w => w.Position == sheetNumber).FirstOrDefault();
            return OpenWorksheet(worksheet);
        }

        private IXLWorksheet OpenWorksheet(IXLWorksheet worksheet)
        {
            if (worksheet != null)
            {
                CurrentWorksheet = worksheet;
                _rowCount = (CurrentWorksheet.LastRowUsed() != null) ? CurrentWorksheet.LastRowUsed().RowNumber() : 0;
                return worksheet;
            }
            else
                return null;
        }

        /// <summary>
        /// Only forgets the current sheet; the workbook stays open.
        /// </summary>
        public void CloseWorksheet()
        {
            if (CurrentWorksheet != null)
            {
                CurrentWorksheet = null;
            }
        }

        /// <summary>
        /// Gives the number of the last used row, not a count of filled rows. A sheet with data
        /// only in row 5 gives 5.
        /// </summary>
        public int LinesCount
        {
            get
            {
                return (CurrentWorksheet.LastRowUsed() != null) ? CurrentWorksheet.LastRowUsed().RowNumber() : 0;
            }
        }

        /// <summary>
        /// Likewise gives the number of the last used column, so data only in column D gives 4.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                 return (CurrentWorksheet.LastColumnUsed() != null) ? CurrentWorksheet.LastColumnUsed().ColumnNumber() : 0;

            }
        }

        /// <summary>
        /// Builds a DataRow from the non-empty cells of the given row, each added with its column
        /// number and text. For example, values in A and C give columns 1 and 3.
        /// </summary>
        public DataRow AutoCreateRowTemplate(int row)
        {
            DataRow rowTemplate = new DataRow();
            for (int i = 1; i <= ColumnCount; i++)
            {
                string value = GetCellStringValue(row, i, false);
                if (!string.IsNullOrEmpty(value))
                {
                    rowTemplate.AddColumn(i, value);
                }
            }
            return rowTemplate;
        }

        /// <summary>
        /// With ignoreFormulae, formula cells read as empty. Otherwise a formula's cached result is
        /// used unless it is blank, in which case Value is read instead.
        /// </summary>
        public string GetCellStringValue(int row, int col, bool ignoreFormulae = false)
        {
            var excelRow = CurrentWorksheet.Row(row);
            var cell = excelRow.Cell(col);
            if (cell.HasFormula && ignoreFormulae)
                return string.Empty;
            else if (cell.HasFormula && !cell.CachedValue.IsBlank)
            {
                return cell.CachedValue.ToString();
            }
            else
            {
                return cell.Value.ToString();
            }
        }

        /// <summary>
        /// Yields rows 1 through the last used row, blank rows included, and reuses the same
        /// DataRow each time, so its values must be read before moving on. An empty sheet yields
        /// nothing.
        /// </summary>
        public IEnumerable<DataRow> GetRows(DataRow row)
        {
            int lastRow = (CurrentWorksheet.LastRowUsed() != null) ? CurrentWorksheet.LastRowUsed().RowNumber() : 0;
            if (lastRow == 0)
                yield break;
            else
            {
                foreach (IXLRow excelRow in CurrentWorksheet.Rows(1, lastRow))
                {
                    row.Clean();
                    row.RowNumber = excelRow.RowNumber();
                    // Only the columns the row already declares are read; all other cells are
                    // ignored.
                    foreach (int columnNumber in row.ColumnNumbers)
                    {
                        try
                        {
                            var cell = excelRow.Cell(columnNumber);
                            if (cell.HasFormula && !cell.CachedValue.IsBlank)
                            {
                                row[columnNumber] = PlainValue(cell.CachedValue);
                            }
                            else
                            {
                                row[columnNumber] = PlainValue(cell.Value); // If the cached value is a date it doesn't behave as expected. We get the float version if the date.
                            }
                        }
                        catch (Exception e)
                        {
                            // The error is recorded for this column, and reading goes on with the
                            // next column.
                            row.FlagCellReadError(columnNumber, e);
                        }
                    }
                    yield return row;
                }
            }
        }

        // ClosedXML gives the struct XLCellValue: the row holds its plain value (null for a blank cell, an error as its text).
        private static object PlainValue(XLCellValue v) => v.Type switch
        {
            XLDataType.Blank => null, XLDataType.Boolean => v.GetBoolean(), XLDataType.Number => v.GetNumber(),
            XLDataType.DateTime => v.GetDateTime(), XLDataType.TimeSpan => v.GetTimeSpan(), _ => v.ToString()
        };

        /// <summary>
        /// Reads one row the same way as a single step of GetRows, fills the same DataRow the
        /// caller passed in and returns it.
        /// </summary>
        public DataRow GetRow(int rowNumber, DataRow row)
        {
            var excelRow = CurrentWorksheet.Row(rowNumber);
            row.Clean();
            row.RowNumber = excelRow.RowNumber();
            foreach (int columnNumber in row.ColumnNumbers)
            {
                try
                {
                    var cell = excelRow.Cell(columnNumber);
                    if (cell.HasFormula && !cell.CachedValue.IsBlank)
                    {
                        row[columnNumber] = PlainValue(cell.CachedValue);
                    }
                    else
                    {
                        row[columnNumber] = PlainValue(cell.Value); // If the cached value is a date it doesn't behave as expected. We get the float version if the date.
                    }
                }
                catch (Exception e)
                {
                    row.FlagCellReadError(columnNumber, e);
                }
            }
            return row;
        }

        /// <summary>
        /// The converted .xlsx left by a path-based .xls open is deleted only after the workbook
        /// has been released.
        /// </summary>
        public void Dispose()
        {
            if (Workbook != null)
                Workbook.Dispose();
            CurrentWorksheet = null;
            Workbook = null;
            if (convertedFileName != null && File.Exists(convertedFileName))
                File.Delete(convertedFileName);
        }
        #endregion Public
    }
}
