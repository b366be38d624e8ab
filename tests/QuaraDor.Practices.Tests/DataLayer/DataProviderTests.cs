/*
 * Exercises the data providers against the sample app's store: get, count, save and delete;
 * collection filtering, ordering and paging with an after-collection extension; the settings
 * overloads of IDataProvider2; saving a data set that holds an entity type without a provider; and
 * saving outside a joined transaction. Each test builds its own SampleApp, seeds customers with
 * order quantities, works in a request scope and checks what was persisted through app.Stored.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using QuaraDor.Practices.ORMSupportClasses;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class DataProviderTests
{
    [Fact]
    public async Task CrudThroughTheDataProvider()
    {
        using var app = new SampleApp();
        // Ada gets orders of quantity 3, 1 and 2 and bob one of 5, four orders in all.
        var ada = await app.SeedAsync("ada", 3, 1, 2);
        await app.SeedAsync("bob", 5);

        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        var orders = SampleApp.Provider<OrderDataObject>(request);

        // The factory builds an object from ada's key value, which GetAsync uses to find the
        // stored customer.
        var found = await customers.GetAsync(request.GetRequiredService<IDataObjectFactory<CustomerDataObject>>().CreateDataObject(new List<string> { ada.Id.ToString() }));
        Assert.Equal("ada", found.Name);
        Assert.Equal(4, await orders.CountAsync());

        found.Name = "ada lovelace";
        Assert.Equal("ada lovelace", (await customers.SaveAsync(found)).Name);
        Assert.Equal(new[] { "ada lovelace", "bob" }, app.Stored<CustomerDataObject>().Select(c => c.Name).OrderBy(n => n));

        // Only ada's quantity-3 order matches, leaving quantities 1, 2 and 5.
        await orders.DeleteAsync((await orders.GetCollectionAsync(null, "Quantity == 3")).Single());
        Assert.Equal(new[] { 1, 2, 5 }, app.Stored<OrderDataObject>().Select(o => o.Quantity).OrderBy(q => q));
    }

    // An extension drops the orders of quantity 2 from every collection; late paging pages after it.
    [Theory]
    [InlineData(null, 0, "Quantity", 0, 0, false, new[] { 1, 3, 5 })]
    [InlineData("Quantity > @0", 1, "Quantity desc", 1, 2, false, new[] { 5, 3 })]
    [InlineData(null, 0, "Quantity", 1, 2, false, new[] { 1 })]
    [InlineData(null, 0, "Quantity", 1, 2, true, new[] { 1, 3 })]
    public async Task GetCollectionFiltersOrdersAndPages(string filter, int argument, string orderBy, int page, int size, bool latePaging, int[] expected)
    {
        // The rows run over quantities 3, 1, 2 and 5 with the 2 dropped. Page 0 size 0 is unpaged,
        // giving 1, 3, 5. "Quantity > 1" descending on page 1 of size 2 gives 5, 3 with no 2
        // inside. Ascending page 1 of size 2 holds 1, 2 before the drop, leaving 1. With late
        // paging the drop runs first, so page 1 is 1, 3.
        var dropTwos = new Extension<OrderDataObject>(p => p.OnAfterGetCollection += e =>
        {
            e.Result = ((IEnumerable<OrderDataObject>)e.Result).Where(o => o.Quantity != 2).ToList();
            return Task.CompletedTask;
        });
        using var app = new SampleApp(s => s.AddSingleton<IDataProviderExtension<OrderDataObject>>(dropTwos));
        await app.SeedAsync("ada", 3, 1, 2, 5);
        var parameters = new Dictionary<string, object>();
        if (latePaging) ParameterKeys.EnsureParameter(parameters, ParameterKeys.DataProviderGetCollectionLatePaging);

        var result = await SampleApp.Provider<OrderDataObject>(app.Request())
            .GetCollectionAsync(null, filter, new object[] { argument }, orderBy, page, size, parameters: parameters);

        Assert.Equal(expected, result.Select(o => o.Quantity));
    }

    [Fact]
    public async Task SettingsOverloadsCarryTheirSettings()
    {
        using var app = new SampleApp();
        // Ada has orders of quantity 1 and 2, and bob has none.
        var ada = await app.SeedAsync("ada", 1, 2);
        await app.SeedAsync("bob");
        var request = app.Request();
        var customers = (IDataProvider2<CustomerDataObject>)SampleApp.Provider<CustomerDataObject>(request);
        var orders = (IDataProvider2<OrderDataObject>)SampleApp.Provider<OrderDataObject>(request);

        var found = await customers.GetAsync(ada, new DataProviderGetSettings { Includes = new List<string> { "Orders" } });
        Assert.Equal(2, found.Orders.Count());
        // Both names pass "Name != zed". Descending order puts bob first, and a page of one keeps
        // only him.
        var named = await customers.GetCollectionAsync(new DataProviderGetCollectionSettings
        {
            FilterPredicate = "Name != @0", FilterArguments = new object[] { "zed" }, OrderByPredicate = "Name desc", PageNumber = 1, PageSize = 1,
        });
        Assert.Equal("bob", Assert.Single(named).Name);
        Assert.Equal(1, await orders.CountAsync(new DataProviderCountSettings { FilterPredicate = "Quantity == @0", FilterArguments = new object[] { 2 } }));

        var order = found.Orders.First();
        order.Quantity = 7;
        Assert.Equal(7, (await orders.SaveAsync(order, new DataProviderSaveSettings { DeepDataMapping = false })).Quantity);
        await orders.DeleteAsync(order, new DataProviderDeleteSettings());
        // Of ada's two orders the changed one is deleted, leaving one.
        Assert.Single(app.Stored<OrderDataObject>());
    }

    // The data-set notify loop skips an object whose entity type has no data provider.
    [Fact]
    public async Task SavesADataSetHoldingAnEntityWithoutDataProvider()
    {
        using var app = new SampleApp(s => s.RemoveAll<IDataProvider<OrderDataObject>>());
        var request = app.Request();
        var customer = request.GetRequiredService<CustomerDataObject>();
        customer.Name = "ada";
        // Setting Customer puts the order in the customer's data set, so the save carries an order
        // with no provider registered for its type.
        request.GetRequiredService<OrderDataObject>().Customer = customer;

        await SampleApp.Provider<CustomerDataObject>(request).SaveAsync(customer);

        Assert.Equal("ada", Assert.Single(app.Stored<CustomerDataObject>()).Name);
    }

    [Fact]
    public async Task SaveOutOfTransactionKeepsItsWriteWhenTheTransactionRollsBack()
    {
        using var app = new SampleApp();
        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        var transaction = request.GetRequiredService<IClientTransaction>();
        // Joining makes the next plain save part of "work", so AbortAsync discards it.
        await transaction.JoinAsync("work");

        var inside = request.GetRequiredService<CustomerDataObject>();
        inside.Name = "inside";
        await customers.SaveAsync(inside);
        var outside = request.GetRequiredService<CustomerDataObject>();
        outside.Name = "outside";
        // This save is committed apart from the joined transaction and survives the abort. Its
        // result is no longer new and keeps a data set.
        var saved = await customers.SaveOutOfTransactionAsync(outside);
        await transaction.AbortAsync();

        Assert.Equal("outside", Assert.Single(app.Stored<CustomerDataObject>()).Name);
        Assert.False(saved.IsNew);
        Assert.NotNull(saved.ObjectsDataSet);
    }
}
