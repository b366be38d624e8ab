using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using QuaraDor.Practices.LayerSupportClasses.Attributes;
using QuaraDor.Practices.ORMSupportClasses;

namespace Sample.Data.DataObjects;

/// <summary>
/// The base of the sample's entities: a Guid key, and value copies over the properties marked [DataProperty].
/// Relations are not held by the objects: a navigation property reads the object's data set, and a foreign key
/// ([ForeignKey]) names the related entity. An entity is a class deriving from this one, with its data properties
/// set through <see cref="Set{TValue}"/>.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public abstract class SampleDataObject : DataObject
{
	private Guid _id = Guid.NewGuid();
	private bool _deserializing;

	protected SampleDataObject(IServiceProvider serviceProvider) : base(serviceProvider)
	{
	}

	[DataProperty, PrimaryKey, JsonProperty]
	public virtual Guid Id { get => _id; set => Set(ref _id, value); }

	public override string PrimaryKeyString => Id.ToString();

	public override void AssignPrimaryKey(object pk) => Id = pk is Guid id ? id : Guid.Parse(pk.ToString());

	/// <summary>Sets a data property; a change makes the object dirty, except while it is read from JSON.</summary>
	protected void Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
	{
		if (EqualityComparer<TValue>.Default.Equals(field, value)) return;
		field = value;
		OnPropertyChanged(propertyName, true, !_deserializing);
	}

	[OnDeserializing]
	private void OnSampleDeserializing(StreamingContext context) => _deserializing = true;

	[OnDeserialized]
	private void OnSampleDeserialized(StreamingContext context) => _deserializing = false;

	private IEnumerable<PropertyInfo> DataProperties =>
		GetType().GetProperties().Where(p => p.IsDefined(typeof(DataPropertyAttribute)));

	private IEnumerable<(PropertyInfo Property, string RelatedEntity)> ForeignKeys =>
		GetType().GetProperties()
			.Select(p => (p, p.GetCustomAttribute<ForeignKeyAttribute>()?.RelatedEntity))
			.Where(fk => fk.Item2 != null);

	/// <summary>The entity name and key of each object this one references through a foreign key.</summary>
	public IEnumerable<(string Entity, Guid Id)> References =>
		ForeignKeys.Select(fk => (fk.RelatedEntity, (Guid)fk.Property.GetValue(this)));

	/// <summary>Copies the data values and the state flags (relations live in the data set: deepCopy adds nothing).</summary>
	public override void CopyValuesFrom(IDataObject sourceObject, bool deepCopy)
	{
		foreach (var property in DataProperties) property.SetValue(this, property.GetValue(sourceObject));
		SetIsNewValue(sourceObject.IsNew, false, false);
		SetIsDirtyValue(sourceObject.IsDirty, false, false);
		SetIsMarkedForDeletionValue(sourceObject.IsMarkedForDeletion, false, false);
	}

	public override IDataObject Clone() => Clone(false);

	/// <summary>A copy of this object alone, or, recursive, its copy within a copy of its whole data set.</summary>
	public override IDataObject Clone(bool recursive)
	{
		if (recursive && ObjectsDataSet != null) return ObjectsDataSet.Clone().GetObject<IDataObject>(this);

		var copy = (IDataObject)_serviceProvider.GetRequiredService(GetType());
		copy.CopyValuesFrom(this, false);
		return copy;
	}

	public override bool Compare(IDataObject obj) =>
		obj != null && obj.GetType() == GetType() && DataProperties.All(p => Equals(p.GetValue(this), p.GetValue(obj)));

	/// <summary>Whether one of this object's foreign keys references the other object.</summary>
	public override bool HasUpstreamReferenceTo(IDataObject other) =>
		other is SampleDataObject target && References.Contains((target.GetType().Name, target.Id));

	// Relations are read from the data set by key: there are no handlers to attach nor internal ids to follow.
	public override void AttachEventHandlers()
	{
	}

	public override void UpdateRelatedInternalIds(ConcurrentDictionary<int, int> datasetMergingInternalIdMapping)
	{
	}

	public override void OnDeserialized(bool dataset)
	{
	}

	/// <summary>The object of the data set with this type and key (a navigation property's value).</summary>
	protected T Related<T>(Guid id) where T : SampleDataObject =>
		ObjectsDataSet?.GetAllObjects().OfType<T>().FirstOrDefault(o => o.Id == id);

	/// <summary>The objects of the data set that match (a collection navigation property's value).</summary>
	protected IEnumerable<T> Referencing<T>(Func<T, bool> match) where T : SampleDataObject =>
		ObjectsDataSet?.GetAllObjects().OfType<T>().Where(match).ToList() ?? new List<T>();

	/// <summary>Puts both objects in one data set: this object's, or else the other's, or else a new one.</summary>
	protected void Relate(IDataObject other)
	{
		if (other == null) return;
		if (ObjectsDataSet == null) (other.ObjectsDataSet ?? _serviceProvider.GetRequiredService<IObjectsDataSet>()).AddObject(this);
		if (other.ObjectsDataSet != ObjectsDataSet) ObjectsDataSet.AddObject(other);
	}

	/// <summary>Whether the relation is among those to include in this object's JSON (object-graph mode).</summary>
	protected bool IsIncluded(string relation) =>
		ObjectsDataSet is SampleObjectsDataSet dataSet && dataSet.IsIncluded(GetType(), relation);
}
