/*
 * Tests cascading deletes through the data provider and the DeleteStack that tracks them. Deleting
 * a customer resolves and deletes its orders, then the customer, in one commit, or changes nothing
 * under DryDelete. Shipped orders block the delete with a GOServerException whose message comes
 * from a registered IDeleteBlockagesExplainer or from a default line per blocker. After-delete
 * extensions log each commit-phase delete with the count of stored orders at that moment. The last
 * test drives a DeleteStack by hand over two traversals.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using QuaraDor.Practices.ORMSupportClasses;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class DeleteTests
{
    private sealed class Explainer : IDeleteBlockagesExplainer
    {
        /// <summary>
        /// Builds the message from the root object's name and the number of blockages. Only the
        /// rows that register it use it.
        /// </summary>
        public Task<string> ExplainAsync(DeleteStack deleteStack, IEnumerable<DeleteBlockage> allBlockages) =>
            Task.FromResult($"{((CustomerDataObject)deleteStack.RootObject).Name} keeps {allBlockages.Count()} shipped order(s)");
    }

    // The commit-phase deletes, each with the number of orders committed at that moment.
    private static void WatchDeletes<T>(IServiceCollection services, List<string> log, Func<int> committedOrders) =>
        services.AddSingleton<IDataProviderExtension<T>>(new Extension<T>(p => p.OnAfterDelete += e =>
        {
            // committedOrders is read when each commit-phase after-delete runs, and events outside
            // the commit phase are not logged.
            if (e.IsCommitPhase) log.Add($"{typeof(T).Name} ({committedOrders()} orders committed)");
            return Task.CompletedTask;
        }));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DeletingACustomerDeletesItsOrdersThenItselfInOneTransactionUnlessDry(bool dry)
    {
        var log = new List<string>();
        SampleApp app = null;
        // The callbacks read app only when a delete happens, after it has been assigned, so
        // capturing the variable before construction finishes is enough.
        using var _ = app = new SampleApp(s =>
        {
            WatchDeletes<CustomerDataObject>(s, log, () => app.Stored<OrderDataObject>().Count);
            WatchDeletes<OrderDataObject>(s, log, () => app.Stored<OrderDataObject>().Count);
        });
        var ada = await app.SeedAsync("ada", 1, 2);
        await app.SeedAsync("bob", 3);
        var parameters = new Dictionary<string, object>();
        if (dry) ParameterKeys.EnsureParameter(parameters, ParameterKeys.DryDelete);

        await SampleApp.Provider<CustomerDataObject>(app.Request()).DeleteAsync(ada, parameters: parameters);

        // DeleteAsync leaves its DeleteStack in the parameters. Dry or not, it reaches Complete
        // with ada's two orders resolved before ada.
        var stack = (DeleteStack)parameters[ParameterKeys.DeleteStack];
        Assert.Equal(DeletePhase.Complete, stack.Phase);
        Assert.Equal(new[] { 1, 2 }, stack.Resolved.OfType<OrderDataObject>().Select(o => o.Quantity).OrderBy(q => q));
        Assert.Same(ada, stack.Resolved.Last());
        // Every commit-phase delete still sees all three orders stored, so none becomes visible
        // before the whole set commits. A dry run raises no commit-phase event and stores nothing.
        Assert.Equal(dry ? new string[0] : new[] { "OrderDataObject (3 orders committed)", "OrderDataObject (3 orders committed)",
            "CustomerDataObject (3 orders committed)" }, log);
        Assert.Equal(dry ? new[] { "ada", "bob" } : new[] { "bob" }, app.Stored<CustomerDataObject>().Select(c => c.Name).OrderBy(n => n));
        Assert.Equal(dry ? new[] { 1, 2, 3 } : new[] { 3 }, app.Stored<OrderDataObject>().Select(o => o.Quantity).OrderBy(q => q));
    }

    /// <summary>
    /// The rows pair one shipped order and a registered explainer with reason orderShipped, and two
    /// shipped orders without an explainer with deleteBlocked.
    /// </summary>
    [Theory]
    [InlineData(1, true, "orderShipped")]
    [InlineData(2, false, "deleteBlocked")]
    public async Task ShippedOrdersBlockTheDeleteWithAnExplanation(int shipped, bool withExplainer, string reason)
    {
        using var app = new SampleApp(s => { if (withExplainer) s.AddSingleton<IDeleteBlockagesExplainer, Explainer>(); });
        var ada = await app.SeedAsync("ada", 1, 2, 3);
        var request = app.Request();
        var orders = SampleApp.Provider<OrderDataObject>(request);
        // Orders with quantity up to shipped are marked: the first row ships quantity 1, the
        // second quantities 1 and 2. ToList fixes the set before the saves.
        foreach (var order in (await orders.GetCollectionAsync(null, "Quantity <= @0", new object[] { shipped })).ToList())
        {
            order.Shipped = true;
            await orders.SaveAsync(order);
        }

        var ex = await Assert.ThrowsAsync<GOServerException>(() => SampleApp.Provider<CustomerDataObject>(request).DeleteAsync(ada));

        var blockers = app.Stored<OrderDataObject>().Where(o => o.Shipped);
        Assert.Equal(reason, ex.Reason);
        // Without an explainer the message holds one line per shipped order, each ending in a
        // newline and built from the objects' text forms.
        Assert.Equal(withExplainer ? $"ada keeps {shipped} shipped order(s)"
            : string.Concat(blockers.Select(o => $"orderShipped: {ada} cannot be deleted because of {o}" + Environment.NewLine)), ex.Message);
        // The blocked delete removed nothing.
        Assert.Equal(3, app.Stored<OrderDataObject>().Count);
        Assert.Single(app.Stored<CustomerDataObject>());

        // The blocked delete left no transaction behind: an unshipped order is deleted on its own in the same request.
        await orders.DeleteAsync((await orders.GetCollectionAsync(null, "Quantity == 3")).Single());
        Assert.Equal(2, app.Stored<OrderDataObject>().Count);
    }

    [Fact]
    public void DeleteStackResolvesInCascadeAndTracksWhatItSawAcrossTraversals()
    {
        using var app = new SampleApp();
        var request = app.Request();
        var stack = request.GetRequiredService<DeleteStack>();
        var customer = request.GetRequiredService<CustomerDataObject>();
        var (first, second, third) = (request.GetRequiredService<OrderDataObject>(), request.GetRequiredService<OrderDataObject>(),
            request.GetRequiredService<OrderDataObject>());
        stack.RootObject = customer;

        // Traversal 1: the customer waits for two orders, the first of which waits for a third; only the second resolves.
        stack.BeginTraversal(customer);
        stack.AddSeenObject(customer);
        stack.AddUnresolvedDependencies(customer, new[] { first, second });
        stack.AddUnresolvedDependency(first, third);
        stack.MarkResolved(second);
        stack.BlockersDuringCurrentTraversal.Add(new DeleteBlockage { Reason = "r", Blocked = customer, Blocker = first });
        // The cascade cannot resolve the first order, which still waits on the third. The customer
        // therefore stays unresolved, and the blockage against the first order is kept.
        stack.CascadeResolveAll();
        stack.UnblockResolvedBlockages();

        Assert.False(stack.IsResolved(customer));
        Assert.Single(stack.BlockersDuringCurrentTraversal);
        Assert.True(stack.HasBeenRippledDuringCurrentTraversal(customer));

        // Traversal 2: what was seen stays seen (also as another instance of the same key), what rippled does not.
        stack.BeginTraversal(customer);
        Assert.True(stack.HasSeen(customer.Clone(false)));
        // The first order was only a dependency and never added as seen, so not all the objects
        // count as seen.
        Assert.False(stack.HasSeenAll(new IDataObject[] { customer, first }));
        Assert.False(stack.HasBeenRippledDuringCurrentTraversal(customer));
        Assert.Empty(stack.BlockersDuringCurrentTraversal);

        stack.AddSeenObject(customer);
        stack.AddUnresolvedDependencies(customer, new[] { first, second });
        stack.AddUnresolvedDependency(first, third);
        stack.BlockersDuringCurrentTraversal.Add(new DeleteBlockage { Reason = "r", Blocked = customer, Blocker = first });
        Assert.True(stack.HasUnresolvedDependencies(first));
        // Resolving the third order lets the cascade resolve the first, then the customer. The
        // second stays resolved from traversal 1, giving second, third, first, customer.
        stack.MarkResolved(third);
        stack.CascadeResolveAll();
        stack.UnblockResolvedBlockages();

        Assert.Equal(new IDataObject[] { second, third, first, customer }, stack.Resolved);
        Assert.True(stack.HasResolvedAll(new IDataObject[] { customer.Clone(false), first }));
        // With its blocker resolved the blockage is cleared, and the two BeginTraversal calls
        // count as two traversals.
        Assert.Empty(stack.BlockersDuringCurrentTraversal);
        Assert.Equal(2, stack.NumTraversals);
    }
}
