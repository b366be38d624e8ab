using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class DataProviderTests
{
    [Fact]
    public async Task CrudThroughTheDataProvider()
    {
        using var app = new SampleApp();
        var ada = await app.SeedAsync("ada", 3, 1, 2);
        await app.SeedAsync("bob", 5);

        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        var orders = SampleApp.Provider<OrderDataObject>(request);

        var probe = request.GetRequiredService<CustomerDataObject>();
        probe.Id = ada.Id;
        var found = await customers.GetAsync(probe, includes: new List<string> { "Orders" });
        Assert.Equal("ada", found.Name);
        Assert.Equal(new[] { 1, 2, 3 }, found.Orders.Select(o => o.Quantity).OrderBy(q => q));

        var page = await orders.GetCollectionAsync(null, "Quantity > @0", new object[] { 1 }, "Quantity desc", 1, 2);
        Assert.Equal(new[] { 5, 3 }, page.Select(o => o.Quantity));
        Assert.Equal(3, await orders.CountAsync(null, "Quantity > @0", new object[] { 1 }));

        found.Name = "ada lovelace";
        var saved = await customers.SaveAsync(found);
        Assert.Equal("ada lovelace", (await app.FindAsync<CustomerDataObject>(ada.Id)).Name);

        await orders.DeleteAsync(page[0]);
        Assert.Equal(3, await SampleApp.Provider<OrderDataObject>(app.Scope()).CountAsync());
    }
}
