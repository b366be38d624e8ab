/*
 * Defines the customer entity: Name is a change-tracked data property, Orders is looked up in the
 * object's data set by foreign key, and two container types wrap single and collection results.
 */
using Newtonsoft.Json;
using QuaraDor.Practices.LayerSupportClasses.Attributes;

namespace Sample.Data.DataObjects;

/// <summary>The parent entity: a customer and its orders.</summary>
public class CustomerDataObject : SampleDataObject
{
	private string _name;

	public CustomerDataObject(IServiceProvider serviceProvider) : base(serviceProvider)
	{
	}

	[DataProperty, JsonProperty]
	public virtual string Name { get => _name; set => Set(ref _name, value); }

	/// <summary>
	/// Orders is not stored: each read scans the data set for orders whose CustomerId equals Id,
	/// and gives an empty list when there is no data set.
	/// </summary>
	[NavigationProperty(nameof(OrderDataObject), isCollection: true), JsonProperty]
	public virtual IEnumerable<OrderDataObject> Orders => Referencing<OrderDataObject>(o => o.CustomerId == Id);

	/// <summary>
	/// Newtonsoft.Json calls this by naming convention, so Orders is written only when the data set
	/// recorded "CustomerDataObject.Orders" among its includes.
	/// </summary>
	public bool ShouldSerializeOrders() => IsIncluded(nameof(Orders));
}

public class CustomerContainer : DataSetContainer<CustomerDataObject>
{
}

public class CustomerCollectionContainer : DataSetCollectionContainer<CustomerDataObject>
{
}
