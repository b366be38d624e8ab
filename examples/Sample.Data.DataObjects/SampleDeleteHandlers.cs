using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;

namespace Sample.Data.DataObjects;

/// <summary>
/// The application's part of a delete through the library's DeleteResolver. In the resolving phase, the handler of an
/// entity records on the DeleteStack what it has seen, what blocks the delete and what is resolved, and marks the call
/// handled; in the deleting phase it leaves the call to the data provider, which deletes the row.
/// </summary>
public abstract class SampleDeleteHandler<TENTITY> : IDataProviderExtension<TENTITY> where TENTITY : SampleDataObject
{
	protected readonly IServiceProvider _serviceProvider;

	protected SampleDeleteHandler(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	public void Init(IDataProvider dataProvider) =>
		((IDataProviderExtensionProvider)dataProvider).OnBeforeDelete += OnBeforeDeleteAsync;

	private async Task OnBeforeDeleteAsync(OnBeforeDeleteEventArgs e)
	{
		if (e.IsCommitPhase || e.Parameters?.GetValueOrDefault(ParameterKeys.DeleteStack) is not DeleteStack deleteStack) return;
		e.IsHandled = true;

		var entity = (TENTITY)e.Entity;
		if (deleteStack.HasBeenRippledDuringCurrentTraversal(entity) || deleteStack.IsResolved(entity)) return;
		deleteStack.AddSeenObject(entity);
		await ResolveAsync(entity, deleteStack, e);
	}

	/// <summary>Marks the entity resolved, or records what it waits for or what blocks it.</summary>
	protected abstract Task ResolveAsync(TENTITY entity, DeleteStack deleteStack, OnBeforeDeleteEventArgs e);
}

/// <summary>A customer is deleted with its orders: it is resolved once they all are (in cascade, by the delete stack).</summary>
public class CustomerDeleteHandler : SampleDeleteHandler<CustomerDataObject>
{
	public CustomerDeleteHandler(IServiceProvider serviceProvider) : base(serviceProvider)
	{
	}

	protected override async Task ResolveAsync(CustomerDataObject customer, DeleteStack deleteStack, OnBeforeDeleteEventArgs e)
	{
		var orderProvider = _serviceProvider.GetRequiredService<IDataProvider<OrderDataObject>>();
		var orders = await orderProvider.GetCollectionAsync(null, "CustomerId == @0", new object[] { customer.Id },
			context: e.Context, parameters: e.Parameters);

		deleteStack.AddUnresolvedDependencies(customer, orders);
		foreach (var order in orders) await orderProvider.DeleteAsync(order, context: e.Context, parameters: e.Parameters);
		if (!deleteStack.HasUnresolvedDependencies(customer)) deleteStack.MarkResolved(customer);
	}
}

/// <summary>A shipped order is kept: it blocks the delete (reason "orderShipped"). Any other order is resolved.</summary>
public class OrderDeleteHandler : SampleDeleteHandler<OrderDataObject>
{
	public OrderDeleteHandler(IServiceProvider serviceProvider) : base(serviceProvider)
	{
	}

	protected override Task ResolveAsync(OrderDataObject order, DeleteStack deleteStack, OnBeforeDeleteEventArgs e)
	{
		if (order.Shipped)
			deleteStack.BlockersDuringCurrentTraversal.Add(new DeleteBlockage { Reason = "orderShipped", Blocked = e.DeleteRoot, Blocker = order, DeleteRoot = e.DeleteRoot });
		else
			deleteStack.MarkResolved(order);
		return Task.CompletedTask;
	}
}
