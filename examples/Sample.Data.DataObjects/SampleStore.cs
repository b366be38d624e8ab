using System.Data;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.ORMSupportClasses;

namespace Sample.Data.DataObjects;

/// <summary>
/// The sample's persistence: an in-memory store of committed rows (detached copies of the entities), shared by the application.
/// </summary>
public class SampleStore
{
	private readonly Dictionary<string, SampleDataObject> _rows = new();
	private readonly object _lock = new();

	/// <summary>
	/// For example, KeyOf("Order", id) gives "Order:" followed by the id. References must use the
	/// same type names as GetType().Name, or their keys never match.
	/// </summary>
	internal static string KeyOf(string entity, Guid id) => entity + ":" + id;

	internal static string KeyOf(SampleDataObject row) => KeyOf(row.GetType().Name, row.Id);

	internal List<SampleDataObject> Rows()
	{
		// The values are copied under the lock, so callers enumerate a snapshot while other
		// threads apply writes.
		lock (_lock) return _rows.Values.ToList();
	}

	/// <summary>
	/// Applies the writes of a transaction at once: a row, or null for a delete. They are all refused where a row would then
	/// reference no row (as another transaction, committed in between, can make it).
	/// </summary>
	internal void Apply(IReadOnlyDictionary<string, SampleDataObject> writes)
	{
		lock (_lock)
		{
			// The check runs on a merged copy, so a refused set leaves _rows untouched. A null
			// value stands for a delete and counts as a missing row below.
			var rows = new Dictionary<string, SampleDataObject>(_rows);
			foreach (var write in writes) rows[write.Key] = write.Value;
			// Every row is checked, not only the written ones, because a delete can leave an
			// unwritten row referencing nothing.
			var dangling = rows.Values.FirstOrDefault(r => r != null && r.References.Any(x => rows.GetValueOrDefault(KeyOf(x.Entity, x.Id)) == null));
			if (dangling != null)
				throw new GOServerException("foreignKeyViolation", $"{dangling.GetType().Name} {dangling.Id} would reference a row that is not there");

			// The writes are applied only after the check, still under the lock, so no reader sees
			// a half-applied set.
			foreach (var write in writes)
			{
				if (write.Value == null) _rows.Remove(write.Key);
				else _rows[write.Key] = write.Value;
			}
		}
	}
}

/// <summary>
/// The store's transaction (one per DI scope): writes made while it is in progress are seen inside it only,
/// kept by Commit and dropped by Rollback; without a transaction a write is committed at once.
/// Like a database, it refuses a row whose foreign key references no row, and the delete of a referenced row.
/// </summary>
public class SampleStoreTransaction : IDataTransactionAdapter
{
	private readonly SampleStore _store;
	private Dictionary<string, SampleDataObject> _writes;

	public SampleStoreTransaction(SampleStore store)
	{
		_store = store;
	}

	public bool IsTransactionInProgress => _writes != null;

	public string TransactionName { get; private set; }

	public void StartTransaction(IsolationLevel isolationLevel, string name)
	{
		// Transactions don't nest; a second start fails.
		if (IsTransactionInProgress) throw new InvalidOperationException($"Transaction {TransactionName} is already in progress");
		_writes = new Dictionary<string, SampleDataObject>();
		TransactionName = name;
	}

	public void Commit()
	{
		if (!IsTransactionInProgress) throw new InvalidOperationException("No transaction in progress to commit");
		// If Apply refuses the writes, _writes is kept and the transaction stays in progress until
		// Rollback.
		_store.Apply(_writes);
		_writes = null;
	}

	public void Rollback()
	{
		if (!IsTransactionInProgress) throw new InvalidOperationException("No transaction in progress to roll back");
		_writes = null;
	}

	/// <summary>The rows as this transaction sees them.</summary>
	public IEnumerable<T> Rows<T>() where T : SampleDataObject
	{
		// Committed rows are overlaid with this transaction's writes; a null write hides the row.
		var rows = _store.Rows().ToDictionary(SampleStore.KeyOf);
		foreach (var write in _writes ?? new Dictionary<string, SampleDataObject>())
		{
			if (write.Value == null) rows.Remove(write.Key);
			else rows[write.Key] = write.Value;
		}
		return rows.Values.OfType<T>().ToList();
	}

	public void Write(SampleDataObject dataObject)
	{
		foreach (var reference in dataObject.References)
		{
			// The check uses the rows as this transaction sees them, so a row written earlier in
			// it satisfies the reference.
			if (!Rows<SampleDataObject>().Any(r => SampleStore.KeyOf(r) == SampleStore.KeyOf(reference.Entity, reference.Id)))
				throw new GOServerException("foreignKeyViolation", $"{dataObject.GetType().Name} {dataObject.Id} references {reference.Entity} {reference.Id}, which does not exist");
		}

		// A clone is stored, so later changes to the caller's object reach the store only when
		// written again.
		var row = (SampleDataObject)dataObject.Clone(false);
		row.SetIsNewValue(false, false, false);
		row.SetIsDirtyValue(false, false, false);
		Save(SampleStore.KeyOf(row), row);
	}

	public void Delete(SampleDataObject row)
	{
		// This matches References entries holding the row's type name and id.
		var referencing = Rows<SampleDataObject>().FirstOrDefault(r => r.References.Contains((row.GetType().Name, row.Id)));
		if (referencing != null)
			throw new GOServerException("foreignKeyViolation", $"{row.GetType().Name} {row.Id} is referenced by {referencing.GetType().Name} {referencing.Id}");

		Save(SampleStore.KeyOf(row), null);
	}

	private void Save(string key, SampleDataObject row)
	{
		// Inside a transaction, the last write for a key wins.
		if (IsTransactionInProgress) _writes[key] = row;
		else _store.Apply(new Dictionary<string, SampleDataObject> { [key] = row });
	}
}
