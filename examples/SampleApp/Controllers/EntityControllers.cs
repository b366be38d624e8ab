using Sample.Data.DataObjects;

namespace Sample.Controllers;

/// <summary>The entity API of the customers: "api/customer/..." and "dataset/api/customer/...".</summary>
public class CustomerController(IServiceProvider services)
	: SampleEntityApiController<CustomerDataObject, CustomerContainer, CustomerCollectionContainer>(services);

/// <summary>The entity API of the orders: "api/order/..." and "dataset/api/order/...".</summary>
public class OrderController(IServiceProvider services)
	: SampleEntityApiController<OrderDataObject, OrderContainer, OrderCollectionContainer>(services);
