using System.Collections;
using Newtonsoft.Json;
using QuaraDor.Practices.ORMSupportClasses;

namespace Sample.Data.DataObjects;

/// <summary>
/// The sample's objects data set: one table per entity, keyed by the objects' internal ids (the JSON of data-set mode).
/// An object belongs to one data set at a time; an object of the same type and key replaces the one present.
/// A new entity adds its table to <see cref="Tables"/>.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class SampleObjectsDataSet : IObjectsDataSet
{
	private readonly IServiceProvider _serviceProvider;
	private readonly HashSet<string> _includes = new();
	private int _lastInternalObjectId;

	public SampleObjectsDataSet(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	[JsonProperty]
	public Dictionary<int, CustomerDataObject> CustomerObjects { get; private set; } = new();

	[JsonProperty]
	public Dictionary<int, OrderDataObject> OrderObjects { get; private set; } = new();

	private IEnumerable<IDictionary> Tables => new IDictionary[] { CustomerObjects, OrderObjects };

	private IDictionary TableOf(IDataObject dataObject) =>
		Tables.FirstOrDefault(t => t.GetType().GetGenericArguments()[1] == dataObject.GetType())
		?? throw new ArgumentException($"{dataObject.GetType().Name} is not an entity of the sample data set");

	private IDataObject Find(IDataObject dataObject)
	{
		var objects = TableOf(dataObject).Values.Cast<IDataObject>().ToList();
		return objects.FirstOrDefault(o => ReferenceEquals(o, dataObject))
			?? objects.FirstOrDefault(o => o.PrimaryKeyString == dataObject.PrimaryKeyString);
	}

	public bool SerializeTechnicalProperties { get; set; }

	public void AddObject(IDataObject objectToAdd) => AddOrReplaceObject(objectToAdd);

	public void AddOrReplaceObject(IDataObject objectToAdd)
	{
		var table = TableOf(objectToAdd);
		if (objectToAdd.ObjectsDataSet != null && objectToAdd.ObjectsDataSet != this) objectToAdd.ObjectsDataSet.RemoveObject(objectToAdd);

		var present = Find(objectToAdd);
		var internalObjectId = present?.InternalObjectId ?? ++_lastInternalObjectId;
		table[internalObjectId] = objectToAdd;
		objectToAdd.InternalObjectId = internalObjectId;
		objectToAdd.ObjectsDataSet = this;
	}

	public void RemoveObject(IDataObject objectToRemove)
	{
		var present = Find(objectToRemove);
		if (present != null) TableOf(objectToRemove).Remove(present.InternalObjectId.Value);
	}

	public T GetObject<T>(T objectToGet) where T : class, IDataObject => (T)Find(objectToGet);

	public IEnumerable<IDataObject> GetAllObjects() => Tables.SelectMany(t => t.Values.Cast<IDataObject>()).ToList();

	public IObjectsDataSet Clone()
	{
		var clone = new SampleObjectsDataSet(_serviceProvider) { SerializeTechnicalProperties = SerializeTechnicalProperties };
		foreach (var dataObject in GetAllObjects())
		{
			var copy = dataObject.Clone(false);
			clone.TableOf(copy)[dataObject.InternalObjectId.Value] = copy;
		}
		clone._includes.UnionWith(_includes);
		clone.EnsureInitialized();
		return clone;
	}

	/// <summary>Adds copies of the other set's objects, each replacing the object of the same key.</summary>
	public void Merge(IObjectsDataSet dataSetToMerge)
	{
		foreach (var dataObject in dataSetToMerge.GetAllObjects()) AddOrReplaceObject(dataObject.Clone(false));
	}

	/// <summary>Links the objects read from JSON to this set under the internal ids they were written with.</summary>
	public void EnsureInitialized()
	{
		foreach (var table in Tables)
		{
			foreach (DictionaryEntry entry in table)
			{
				var dataObject = (IDataObject)entry.Value;
				dataObject.InternalObjectId = (int)entry.Key;
				dataObject.ObjectsDataSet = this;
				_lastInternalObjectId = Math.Max(_lastInternalObjectId, (int)entry.Key);
			}
		}
	}

	public void ReconstructIndexes()
	{
		// Lookups scan the tables: there is no index to rebuild.
	}

	/// <summary>Records the relations of the entity that its object-graph JSON includes (first level).</summary>
	public void InitializeRelationsToInclude(Type entityType, List<string> includes)
	{
		foreach (var include in includes ?? new List<string>()) _includes.Add(entityType.Name + "." + include.Split('.')[0]);
	}

	public bool IsIncluded(Type entityType, string relation) => _includes.Contains(entityType.Name + "." + relation);
}
