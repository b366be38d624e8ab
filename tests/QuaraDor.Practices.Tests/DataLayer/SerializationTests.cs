/*
 * Tests JSON round trips of sample data objects with Newtonsoft.Json, and the action filter that
 * picks the serializer settings. An order graph is written under ObjectGraphSerializationSettings,
 * with and without by-reference output, and a customer's data set container under
 * DataSetSerializationSettings. Each is read back through an IDataObjectFactory, and the tests
 * check values, flags and the data set the read objects share. The last test feeds the
 * serialization filter an ActionExecutedContext whose result is a plain ObjectResult and checks
 * the JsonResult it leaves behind.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class SerializationTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ObjectGraphJsonReadsBackThroughTheFactories(bool byRef)
    {
        using var app = new SampleApp();
        var request = app.Scope();
        var order = request.GetRequiredService<OrderDataObject>();
        order.Description = "tea";
        order.Quantity = 2;
        order.Customer = request.GetRequiredService<CustomerDataObject>();
        order.Customer.Name = "ada";
        // Marks Customer as a relation to include for orders. The test then expects the written
        // graph, and the object read back, to carry the customer.
        order.ObjectsDataSet.InitializeRelationsToInclude(typeof(OrderDataObject), new List<string> { "Customer" });
        var settings = new ObjectGraphSerializationSettings(request, byRef);

        var json = JsonConvert.SerializeObject(order, settings);
        var read = request.GetRequiredService<IDataObjectFactory<OrderDataObject>>().DeserializeObject(json, settings);

        // The type name is written as a short $type value.
        Assert.Contains("\"$type\":\"OrderDataObject\"", json);
        Assert.Equal((order.Id, "tea", 2, order.CustomerId), (read.Id, read.Description, read.Quantity, read.CustomerId));
        Assert.Equal("ada", read.Customer.Name);
        Assert.IsType<SampleObjectsDataSet>(read.ObjectsDataSet);
        // The order read back and its customer share one SampleObjectsDataSet.
        Assert.Same(read.ObjectsDataSet, read.Customer.ObjectsDataSet);
        // The object was never saved, so it reads back as new.
        Assert.True(read.IsNew);
    }

    [Fact]
    public async Task DataSetJsonReadsBackWithItsDataSet()
    {
        using var app = new SampleApp();
        var ada = await app.SeedAsync("ada", 1, 2);
        await app.SeedAsync("bob");
        var request = app.Scope();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        var factory = request.GetRequiredService<IDataObjectFactory<CustomerDataObject>>();
        var settings = new DataSetSerializationSettings(request, request.GetRequiredService<ISettingsProvider>());

        var customer = await customers.GetAsync(ada, includes: new List<string> { "Orders" });
        customer.Name = "ada lovelace";
        // Wraps the customer in a data set container, writes it and reads it back as the customer.
        var read = factory.DeserializeFromContainer(JsonConvert.SerializeObject(factory.CreateDataSetContainer(customer), settings), settings);

        Assert.Equal("ada lovelace", read.Name);
        // The unsaved rename survives the round trip as a dirty, not-new customer. The orders,
        // which were never touched, stay clean.
        Assert.True(read.IsDirty);
        Assert.False(read.IsNew);
        Assert.Equal(new[] { 1, 2 }, read.Orders.Select(o => o.Quantity).OrderBy(q => q));
        Assert.All(read.Orders, o => Assert.False(o.IsDirty));

    }

    [Fact]
    public void SerializationFilterWritesThePlainValueAnActionReturns()
    {
        using var app = new SampleApp();
        var http = new DefaultHttpContext();
        // A path under /dataset/. The test expects data-set settings for this request.
        http.Request.Path = "/dataset/api/customer/list";
        // MVC wraps a plain return value in an ObjectResult with no status code.
        var executed = new ActionExecutedContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), null) { Result = new ObjectResult("ada") };

        // The filter is given a scope outside any request and runs only its after-action step.
        new ObjectGraphOrDataSetSerializationFilterAttribute(app.Scope()).OnActionExecuted(executed);

        // The ObjectResult was replaced by a JsonResult carrying data-set settings.
        Assert.IsType<DataSetSerializationSettings>(Assert.IsType<JsonResult>(executed.Result).SerializerSettings);
    }
}
