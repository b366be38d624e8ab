using Newtonsoft.Json;
using QuaraDor.Practices.LayerSupportClasses.Attributes;

namespace Sample.Data.DataObjects;

/// <summary>The child entity: an order of one customer.</summary>
public class OrderDataObject : SampleDataObject
{
	private string _description;
	private int _quantity;
	private bool _shipped;
	private Guid _customerId;
	private string _invoice;
	private string _invoiceInternalName;

	public OrderDataObject(IServiceProvider serviceProvider) : base(serviceProvider)
	{
	}

	[DataProperty, JsonProperty]
	public virtual string Description { get => _description; set => Set(ref _description, value); }

	[DataProperty, JsonProperty]
	public virtual int Quantity { get => _quantity; set => Set(ref _quantity, value); }

	/// <summary>A shipped order is kept: it blocks the delete of itself and of its customer.</summary>
	[DataProperty, JsonProperty]
	public virtual bool Shipped { get => _shipped; set => Set(ref _shipped, value); }

	[DataProperty, JsonProperty, ForeignKey(nameof(CustomerDataObject))]
	public virtual Guid CustomerId { get => _customerId; set => Set(ref _customerId, value); }

	[NavigationProperty(nameof(CustomerDataObject)), JsonProperty]
	public virtual CustomerDataObject Customer
	{
		get => Related<CustomerDataObject>(CustomerId);
		set
		{
			Relate(value);
			CustomerId = value?.Id ?? Guid.Empty;
		}
	}

	public bool ShouldSerializeCustomer() => IsIncluded(nameof(Customer));

	/// <summary>A document field: the invoice's file name for the client; its file in storage is <see cref="InvoiceInternalName"/>.</summary>
	[DataProperty, JsonProperty]
	public virtual string Invoice { get => _invoice; set => Set(ref _invoice, value); }

	[DataProperty, JsonProperty]
	public virtual string InvoiceInternalName { get => _invoiceInternalName; set => Set(ref _invoiceInternalName, value); }
}

public class OrderContainer : DataSetContainer<OrderDataObject>
{
}

public class OrderCollectionContainer : DataSetCollectionContainer<OrderDataObject>
{
}
