namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

/// <summary>
/// A row that readers fill and writers write, used again for every row: a template of columns
/// (number, name, bold) and the values of the current row by 1-based column number.
/// </summary>
public class DataRow
{
	public Dictionary<int, string> ColumnNumberToColumnName { get; } = new Dictionary<int, string>();

	public Dictionary<string, bool> ColumnNameToIsBold { get; } = new Dictionary<string, bool>();

	public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();

	public Dictionary<int, Exception> CellReadErrors { get; } = new Dictionary<int, Exception>();

	public int RowNumber { get; set; }

	/// <summary>
	/// Only columns added through AddColumn, in ascending order; readers read exactly these.
	/// </summary>
	public IEnumerable<int> ColumnNumbers => ColumnNumberToColumnName.Keys.OrderBy(c => c);

	public object this[int column]
	{
		// A column with no value gives null instead of throwing.
		get => Values.TryGetValue(column, out var value) ? value : null;
		set => Values[column] = value;
	}

	public void AddColumn(int column, string name)
	{
		ColumnNumberToColumnName[column] = name;
	}

	/// <summary>
	/// Keeps the column template and RowNumber, so the same row can be refilled.
	/// </summary>
	public void Clean()
	{
		Values.Clear();
		CellReadErrors.Clear();
	}

	public void FlagCellReadError(int column, Exception exception)
	{
		CellReadErrors[column] = exception;
	}
}
