/*
 * Builds an Excel workbook with ClosedXML, either blank or started from a template, and writes
 * DataRow values into one selected worksheet, row by row. The constructors open the workbook and,
 * when given a sheet name or number, select or create the target sheet. _currentRowIndex counts
 * the rows written, so each WriteRow lands one row below the last. WriteCell maps each supported
 * .NET value type onto a typed cell value. Save clears enabled AutoFilters and then writes the
 * workbook out, and Dispose releases it.
 */
using System;
using System.IO;
using System.Linq;

using ClosedXML.Excel;

using NLog;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.MicrosoftExcelImportExport
{
    public class ExcelFileWriter: IExportWriter
    {
        private XLWorkbook _workbook = null;
        private IXLWorksheet _worksheet = null;
        /// <summary>
        /// Number of the last row written. WriteRow increments it before writing, so 0 means the
        /// next row goes to row 1.
        /// </summary>
        private int _currentRowIndex = 0;
       
        #region Construction

        /// <summary>
        /// Selects no worksheet, so _worksheet stays null until SelectWorksheet is called. That
        /// call must come before WriteRow, WriteCell or LinesCount.
        /// </summary>
        public ExcelFileWriter(Stream templateStream = null, string templateFileName = null)
        {
            OpenWorkbook(templateStream, templateFileName);
            _currentRowIndex = 0;
        }
        public ExcelFileWriter(string sheetName, Stream templateStream = null, string templateFileName = null)
        {
            OpenWorkbook(templateStream, templateFileName);
            SelectWorksheet(sheetName);
            _currentRowIndex = 0;
        }

        public ExcelFileWriter(int sheetNumber, Stream templateStream = null, string templateFileName = null)
        {
            OpenWorkbook(templateStream, templateFileName);
            SelectWorksheet(sheetNumber);
            _currentRowIndex = 0;
        }

        /// <summary>
        /// Any file already at filePath is deleted. With a template, the template is copied to
        /// filePath and the copy is opened. Nothing is written to filePath after that until Save.
        /// </summary>
        public ExcelFileWriter(string filePath, string sheetName, string templatePath = null)
        {
            OpenWorkbook(filePath, templatePath);
            SelectWorksheet(sheetName);
            _currentRowIndex = 0;
        }

        public ExcelFileWriter(string filePath, int sheetNumber, string templatePath = null)
        {
            OpenWorkbook(filePath, templatePath);
            SelectWorksheet(sheetNumber);
            _currentRowIndex = 0;
        }

        /// <summary>
        /// With a stream, the file name is used only to check the extension, and only .xlsx and
        /// .xlsm are accepted. Without a stream a blank workbook is created and the name is
        /// ignored.
        /// </summary>
        private void OpenWorkbook(Stream templateStream = null, string templateFileName = null)
        {
            if (templateStream != null)
            {
                if (string.IsNullOrEmpty(templateFileName))
                    throw new ExceptionHandling.GOServerException("Template file name should be provided");
                string ext = Path.GetExtension(templateFileName);
                if (ext != ".xlsx" && ext != ".xlsm")
                    throw new ExceptionHandling.GOServerException("Unsupported extension. Supported extensions are .xlsx, .xlsm");
                _workbook = new XLWorkbook(templateStream);
            }
            else
                _workbook = new XLWorkbook();
        }

        /// <summary>
        /// Order matters here: the old output is deleted first, so when no template is given,
        /// File.Exists below is false and a blank workbook is used.
        /// </summary>
        private void OpenWorkbook(string filePath, string templatePath)
        {
            string templateFilePath = templatePath;
            if (File.Exists(filePath))
                File.Delete(filePath);
            if (!string.IsNullOrEmpty(templatePath))
            {
                if (!File.Exists(templatePath))
                    throw new ExceptionHandling.GOServerException("Template file not found : " + templatePath);
                string ext = Path.GetExtension(templatePath);
                // An .xls template is first converted by ExcelHelper into an .xlsx in the
                // template's folder, and that converted file is what gets copied.
                if (ext == ".xls")
                    templateFilePath = ExcelHelper.ConvertExcelToOpenXML(templatePath);
                // An extension outside the three listed throws here, before anything is copied to
                // filePath.
                if (ext != ".xls" && ext != ".xlsx" && ext != ".xlsm")
                    throw new ExceptionHandling.GOServerException("Unsupported extension. Supported extensions are .xls, .xlsx, .xlsm");
                // The copy is named filePath whatever the template's extension, and ClosedXML then
                // opens that copy below.
                File.Copy(templateFilePath, filePath, true);
            }
            if (File.Exists(filePath))
            {
                // Releases any workbook already held before replacing it, and resets the sheet and
                // the row counter with it.
                if (_workbook != null)
                {
                    _workbook.Dispose();
                    _worksheet = null;
                    _workbook = null;
                    _currentRowIndex = 0;
                }
                _workbook = new XLWorkbook(filePath);
            }
            else
            {
                _workbook = new XLWorkbook();
            }
        }

        #endregion Construction
        #region Public

        #region Propeties
        /// <summary>
        /// Setting StartLine to n makes the next WriteRow write to row n + 1. For example, 3 leaves
        /// rows 1 to 3 of a template untouched.
        /// </summary>
        public int StartLine
        {
            get
            {
                return _currentRowIndex;
            }
            set
            {
                _currentRowIndex = value;
            }
        }

        /// <summary>
        /// Reads from the selected worksheet, so a sheet must be selected first.
        /// </summary>
        public int LinesCount
        {
            get
            {
                return _worksheet.RowCount();
            }
        }
        #endregion Propeties

        /// <summary>
        /// Each column number in the row's Values is written to the cell with that same number in
        /// the next row. A column is bold only when ColumnNumberToColumnName gives it a name and
        /// ColumnNameToIsBold maps that name to true. A missing entry in either map means not bold.
        /// </summary>
        public void WriteRow(DataRow row)
        {
            _currentRowIndex++;
            foreach (var index in row.Values.Keys)
            {
                string colName = row.ColumnNumberToColumnName.ContainsKey(index) ? row.ColumnNumberToColumnName[index] : null;
                bool isbold = colName != null && (row.ColumnNameToIsBold.ContainsKey(colName) ? row.ColumnNameToIsBold[colName] : false);
                WriteCell(_currentRowIndex, index, row[index], isbold);
            }
        }

        /// <summary>
        /// A null value leaves the cell untouched, keeping any template content, and returns false.
        /// Any other value returns true, or throws when its type is not listed. Guids are written
        /// as text.
        /// </summary>
        public bool WriteCell(int row, int column, object data, bool isbold = false)
        {
            if (data != null)
            {
                if (data is string)
                {
                    _worksheet.Cell(row, column).SetValue(data as string);
                }
                else if (data is bool)
                {
                    _worksheet.Cell(row, column).SetValue((bool)data);
                }
                else if (data is System.Guid)
                {
                    _worksheet.Cell(row, column).SetValue(data.ToString());
                }
                else if (data is System.DateTime)
                {
                    _worksheet.Cell(row, column).SetValue((System.DateTime)data);
                }
                else if (data is System.TimeSpan)
                {
                    _worksheet.Cell(row, column).SetValue((System.TimeSpan)data);
                }
                else if (data is sbyte)
                {
                    _worksheet.Cell(row, column).SetValue((sbyte)data);
                }
                else if (data is byte)
                {
                    _worksheet.Cell(row, column).SetValue((byte)data);
                }
                else if (data is short)
                {
                    _worksheet.Cell(row, column).SetValue((short)data);
                }
                else if (data is ushort)
                {
                    _worksheet.Cell(row, column).SetValue((ushort)data);
                }
                else if (data is int)
                {
                    _worksheet.Cell(row, column).SetValue((int)data);
                }
                else if (data is uint)
                {
                    _worksheet.Cell(row, column).SetValue((uint)data);
                }
                else if (data is long)
                {
                    _worksheet.Cell(row, column).SetValue((long)data);
                }
                else if (data is ulong)
                {
                    _worksheet.Cell(row, column).SetValue((ulong)data);
                }
                else if (data is float)
                {
                    _worksheet.Cell(row, column).SetValue((float)data);
                }
                else if (data is double)
                {
                    _worksheet.Cell(row, column).SetValue((double)data);
                }
                else if (data is decimal)
                {
                    _worksheet.Cell(row, column).SetValue((decimal)data);
                }
                else if (data is sbyte?)
                {
                    _worksheet.Cell(row, column).SetValue((sbyte?)data);
                }
                else if (data is byte?)
                {
                    _worksheet.Cell(row, column).SetValue((byte?)data);
                }
                else if (data is short?)
                {
                    _worksheet.Cell(row, column).SetValue((short?)data);
                }
                else if (data is ushort?)
                {
                    _worksheet.Cell(row, column).SetValue((ushort?)data);
                }
                else if (data is int?)
                {
                    _worksheet.Cell(row, column).SetValue((int?)data);
                }
                else if (data is uint?)
                {
                    _worksheet.Cell(row, column).SetValue((uint?)data);
                }
                else if (data is long?)
                {
                    _worksheet.Cell(row, column).SetValue((long?)data);
                }
                else if (data is ulong?)
                {
                    _worksheet.Cell(row, column).SetValue((ulong?)data);
                }
                else if (data is float?)
                {
                    _worksheet.Cell(row, column).SetValue((float?)data);
                }
                else if (data is double?)
                {
                    _worksheet.Cell(row, column).SetValue((double?)data);
                }
                else if (data is decimal?)
                {
                    _worksheet.Cell(row, column).SetValue((decimal?)data);
                }
                else if (data is System.DateTime?)
                {
                    _worksheet.Cell(row, column).SetValue((System.DateTime?)data);
                }

                else if (data is System.Guid?)
                {
                    _worksheet.Cell(row, column).SetValue(data == null ? "" : data.ToString());
                }
                else if (data is System.TimeSpan?)
                {
                    _worksheet.Cell(row, column).SetValue((System.TimeSpan?)data);
                }
                else
                {
                    throw new Practices.ExceptionHandling.GOServerException($"Unsupported cell type {data.GetType()}");
                }
                // Bold is set on every cell written, so when isbold is false a written cell loses
                // any bold it had from the template.
                _worksheet.Cell(row, column).Style.Font.Bold = isbold;
            }
            return data != null;
        }

        #endregion Public
        #region Protected

        /// <summary>
        /// These two properties expose the live ClosedXML objects, so callers can format or add
        /// sheets directly between writes.
        /// </summary>
        public IXLWorksheet Worksheet
        {
            get
            {
                return _worksheet;
            }
        }

        public XLWorkbook Workbook
        {
            get
            {
                return _workbook;
            }
        }

        /// <summary>
        /// Looks the sheet up by exact name and adds one with that name when it is absent. The
        /// result tells whether the sheet already existed.
        /// </summary>
        public bool SelectWorksheet(string sheetName)
        {
            if (_workbook.Worksheets.Where(e => e.Name == sheetName).Any())
            {
                _worksheet = _workbook.Worksheets.Where(e => e.Name == sheetName).First();
                return true;
            }
            else
            {
                _worksheet = _workbook.AddWorksheet(sheetName);
                return false;
            }
        }

        /// <summary>
        /// sheetNumber is passed to ClosedXML's position-based Worksheet call, which counts from 1.
        /// A number past the last sheet adds a new sheet instead: 3 in a two-sheet workbook adds
        /// "Export3" and returns false.
        /// </summary>
        public bool SelectWorksheet(int sheetNumber)
        {
            if (_workbook.Worksheets.Count < sheetNumber)
            {
                _worksheet = _workbook.AddWorksheet("Export" + sheetNumber);
                return false;
            }
            else
            {
                _worksheet = _workbook.Worksheet(sheetNumber);
                return true;
            }
        }

        /// <summary>
        /// Clearing the filters changes the workbook held here, not only the saved copy. The method
        /// returns true unless SaveAs throws.
        /// </summary>
        public bool Save(Stream stream)
        {
            foreach (var w in _workbook.Worksheets)
            {
                if (w.AutoFilter.IsEnabled)
                    w.AutoFilter.Clear(); // Sometimes AutoFilters got corrupted when sorting is applied, should be cleared when saving.
            }

            _workbook.SaveAs(stream);
            return true;
        }

        /// <summary>
        /// Applies the same filter clearing as the stream overload, then writes the workbook to
        /// filePath.
        /// </summary>
        public bool Save(string filePath)
        {
            foreach (var w in _workbook.Worksheets)
            {
                if (w.AutoFilter.IsEnabled)
                    w.AutoFilter.Clear(); // Sometimes AutoFilters got corrupted when sorting is applied, should be cleared when saving.
            }
            _workbook.SaveAs(filePath);
            return true;
        }

        /// <summary>
        /// Leaves both fields null, so a second call finds no workbook to dispose.
        /// </summary>
        public void Dispose()
        {
            if (_workbook != null)
            {
                _workbook.Dispose();
            }
            _worksheet = null;
            _workbook = null;
        }
        #endregion Protected
    }
}
