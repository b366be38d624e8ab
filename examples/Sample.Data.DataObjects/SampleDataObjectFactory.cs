/*
 * Lets data-set mode carry entities as JSON. Each container holds internal ids plus the whole data
 * set, so the objects are written once inside the set and the ids point into its tables. The
 * factory resolves entities from DI. CreateDataSetContainer first gives a detached entity a data
 * set so it has an internal id. DeserializeFromContainer reads a container, links its objects to
 * the set, and returns the object whose id was recorded.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using QuaraDor.Practices.ORMSupportClasses;

namespace Sample.Data.DataObjects;

/// <summary>An entity with the data set it comes in (the JSON of data-set mode).</summary>
[JsonObject(MemberSerialization.OptIn)]
public abstract class DataSetContainer<TENTITY> where TENTITY : SampleDataObject
{
	/// <summary>
	/// The entity's table key within the data set, not its Guid key.
	/// </summary>
	[JsonProperty]
	public int? InternalObjectId { get; set; }

	[JsonProperty]
	public IObjectsDataSet ObjectsDataSet { get; set; }
}

/// <summary>A collection of entities with the data set they come in (the JSON of data-set mode).</summary>
[JsonObject(MemberSerialization.OptIn)]
public abstract class DataSetCollectionContainer<TENTITY> where TENTITY : SampleDataObject
{
	[JsonProperty]
	public List<int> InternalObjectIds { get; set; } = new();

	[JsonProperty]
	public IObjectsDataSet ObjectsDataSet { get; set; }
}

/// <summary>Creates the sample's entities through DI, and their data-set containers.</summary>
public class SampleDataObjectFactory<TENTITY, TCONTAINER, TCOLLECTION_CONTAINER> : IDataObjectFactory<TENTITY>
	where TENTITY : SampleDataObject
	where TCONTAINER : DataSetContainer<TENTITY>, new()
	where TCOLLECTION_CONTAINER : DataSetCollectionContainer<TENTITY>, new()
{
	private readonly IServiceProvider _serviceProvider;

	public SampleDataObjectFactory(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	public TENTITY CreateDataObject() => _serviceProvider.GetRequiredService<TENTITY>();

	/// <summary>An object that stands for the stored one with this key.</summary>
	public TENTITY CreateDataObject(List<string> pks)
	{
		var dataObject = CreateDataObject();
		// Single throws unless exactly one key is given; AssignPrimaryKey takes a Guid or parses
		// the key's string.
		dataObject.AssignPrimaryKey(pks.Single());
		// Clearing both flags makes the object read as a stored, unchanged row rather than a new
		// one to insert.
		dataObject.SetIsNewValue(false, false, false);
		dataObject.SetIsDirtyValue(false, false, false);
		return dataObject;
	}

	public object CreateDataSetContainer(TENTITY entity)
	{
		// An entity outside any set has no internal id; adding it to a fresh set assigns the next
		// one.
		if (entity.ObjectsDataSet == null) _serviceProvider.GetRequiredService<IObjectsDataSet>().AddObject(entity);
		return new TCONTAINER { InternalObjectId = entity.InternalObjectId, ObjectsDataSet = entity.ObjectsDataSet };
	}

	public object CreateDataSetContainer(DataObjectCollection<TENTITY> entities)
	{
		var dataSet = entities.ObjectsDataSet ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();
		// Adding each entity that has no set yet ensures the Value read below has an id.
		foreach (var entity in entities.Where(e => e.ObjectsDataSet == null)) dataSet.AddObject(entity);
		return new TCOLLECTION_CONTAINER
		{
			InternalObjectIds = entities.Select(e => e.InternalObjectId.Value).ToList(),
			ObjectsDataSet = dataSet,
		};
	}

	public TENTITY DeserializeObject(string json, JsonSerializerSettings settings) =>
		JsonConvert.DeserializeObject<TENTITY>(json, settings);

	public TENTITY DeserializeFromContainer(string json, JsonSerializerSettings settings)
	{
		var container = JsonConvert.DeserializeObject<TCONTAINER>(json, settings);
		// Linking must come first: it sets each object's internal id and set from its table key,
		// which the match below reads; Single then throws on zero or several matches.
		container.ObjectsDataSet.EnsureInitialized();
		return container.ObjectsDataSet.GetAllObjects().OfType<TENTITY>().Single(o => o.InternalObjectId == container.InternalObjectId);
	}
}
