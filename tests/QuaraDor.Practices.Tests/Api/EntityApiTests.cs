/*
 * Each test starts a fresh example application and seeds customers and orders. It then calls the
 * endpoints and checks status codes, JSON bodies, and the action and step events that the entity
 * and component extensions record. Paths under "dataset/api/" answer data-set JSON; the others
 * answer object-graph JSON.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace QuaraDor.Practices.Tests.Api;

// The example's entity API as a client calls it over HTTP on 127.0.0.1.
public class EntityApiTests
{
    private static string Arguments(params object[] values) =>
        Uri.EscapeDataString(JsonConvert.SerializeObject(new ApiFilterArgumentBuilder().ConvertObjectArrayToApiFilterArguments(values)));

    [Fact]
    public async Task ReadsFiltersSortsPagesAndCounts()
    {
        await using var example = await Example.StartAsync();
        var (ada, _) = await example.SeedAsync("ada");
        await example.SeedAsync("bob");
        await example.SeedAsync("cy");
        // Excludes bob, so of ada, bob and cy only ada and cy remain, hence the count of 2 below.
        var filter = $"filter={Uri.EscapeDataString("Name != @0")}&filterParameters={Arguments("bob")}";

        var byId = JObject.Parse(await example.Client.GetStringAsync($"dataset/api/customer/byid/{ada.Id}"));
        // An unknown id answers 404; the extension logs BEFORE_BYID for it but no JSON event.
        var absent = await example.Client.GetAsync($"api/customer/byid/{Guid.NewGuid()}");
        // Filtered to ada and cy and sorted by Name descending, the list is cy, ada; with one item
        // per page, page 2 holds just ada.
        var page = JArray.Parse(await example.Client.GetStringAsync($"api/customer/list?{filter}&sortColumn=Name&sortOrder=desc&pageNumber=2&pageSize=1"));
        // The expected ada, bob, cy is both the seed order and ascending name order.
        var all = JArray.Parse(await example.Client.GetStringAsync("api/customer/list?sortOrder=Name"));
        var count = await example.Client.GetStringAsync($"dataset/api/customer/count?{filter}");

        // Data-set JSON keys each object by the InternalObjectId given at the top level.
        Assert.Equal("ada", (string)byId.SelectToken($"ObjectsDataSet.CustomerObjects.{byId["InternalObjectId"]}.Name"));
        Assert.Equal(HttpStatusCode.NotFound, absent.StatusCode);
        Assert.Equal(new[] { "ada" }, page.Select(c => (string)c["Name"]));
        Assert.Equal(new[] { "ada", "bob", "cy" }, all.Select(c => (string)c["Name"]));
        Assert.Equal("2", count);
        Assert.Equal(1, example.Entity.Inits);
        // Nine events: each answered call logs its BEFORE step and then JSON, while the missing id
        // stops after BEFORE_BYID.
        Assert.Equal(new[] { "BYID BEFORE_BYID", "BYID JSON", "BYID BEFORE_BYID", "LIST BEFORE_LIST", "LIST JSON", "LIST BEFORE_LIST", "LIST JSON", "COUNT BEFORE_COUNT", "COUNT JSON" },
            example.Entity.Events);
    }

    [Fact]
    public async Task WritesNeedTheCsrfTokenThenCreateUpdateAndDelete()
    {
        await using var example = await Example.StartAsync();

        // Sent before SignAsync, so it is refused with 403 and a CSRF problem title.
        var refused = await example.PostAsync("api/customer", "{\"Name\":\"ada\",\"IsNew\":true}");
        await example.SignAsync();
        var created = JObject.Parse(await (await example.PostAsync("api/customer", "{\"Name\":\"ada\",\"IsNew\":true}")).Content.ReadAsStringAsync());
        var id = (string)created["Id"];
        // Carries the new Id and no IsNew flag, so it updates the saved customer and logs UPDATE
        // rather than CREATE.
        var updated = JObject.Parse(await (await example.PostAsync("api/customer", $"{{\"Id\":\"{id}\",\"Name\":\"ada lovelace\"}}")).Content.ReadAsStringAsync());
        var deleted = await example.Client.DeleteAsync($"dataset/api/customer/{id}");
        // The first delete answers 204 and the second answers 404, yet both log
        // BEFORE_DATA_DELETE.
        var deletedAgain = await example.Client.DeleteAsync($"api/customer/{id}");

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("Invalid or missing CSRF token.", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["title"]);
        Assert.Equal(("ada", "ada lovelace"), ((string)created["Name"], (string)updated["Name"]));
        Assert.Equal((HttpStatusCode.NoContent, HttpStatusCode.NotFound), (deleted.StatusCode, deletedAgain.StatusCode));
        Assert.Equal("0", await example.Client.GetStringAsync("api/customer/count"));
        // JSON and COUNT events are filtered out so that only the write steps are compared.
        Assert.Equal(new[] { "CREATE BEFORE SAVE", "UPDATE BEFORE SAVE", "DELETE BEFORE_DATA_DELETE", "DELETE BEFORE_DATA_DELETE" },
            example.Entity.Events.Where(e => !e.Contains("JSON") && !e.StartsWith("COUNT")));
    }

    [Fact]
    public async Task DryDeleteAnswersTheResolvedObjectsAndDeletesNothing()
    {
        await using var example = await Example.StartAsync();
        var (ada, orders) = await example.SeedAsync("ada", 2);
        await example.SignAsync();

        // With dry=true, the call resolves what a delete would remove without removing it.
        var dry = await example.Client.DeleteAsync($"api/customer/{ada.Id}?dry=true");

        // The body is a JSON string whose text is itself a JSON array, hence the two parses.
        var resolved = JArray.Parse(JsonConvert.DeserializeObject<string>(await dry.Content.ReadAsStringAsync()));
        // Customer plus its 2 orders, compared as sorted ids.
        Assert.Equal(orders.Select(o => o.Id).Append(ada.Id).OrderBy(i => i), resolved.Select(o => (Guid)o["Id"]).OrderBy(i => i));
        // Counts of 1 customer and 2 orders show that nothing was deleted.
        Assert.Equal("1", await example.Client.GetStringAsync("api/customer/count"));
        Assert.Equal("2", await example.Client.GetStringAsync("api/order/count"));
    }

    [Theory]
    [InlineData("FileSystemStorageProvider")]
    [InlineData("AzureStorageProvider")]
    public async Task FileDownloadServesTheDocumentFromTheConfiguredStorage(string storageProvider)
    {
        await using var example = await Example.StartAsync(storageProvider);
        var order = (await example.SeedAsync("ada", 1)).Orders[0];
        using (var scope = example.App.Services.CreateScope())
        {
            // Sets this scope's BaseUrl to the example's URL, which also prefixes the file path
            // written below.
            scope.ServiceProvider.GetRequiredService<IThreadContext>().BaseUrl = example.Url;
            // Picks the registered provider whose class name matches; Single throws unless exactly
            // one does.
            var storage = scope.ServiceProvider.GetServices<IStorageProvider>().Single(s => s.GetType().Name == storageProvider);
            // Writes the file under the order's InvoiceInternalName, which the download of
            // property Invoice looks up.
            await using var stream = await storage.GetFileStream($"{example.Url}/files/{order.InvoiceInternalName}", FileMode.Create);
            await stream.WriteAsync("%PDF-1.4 invoice"u8.ToArray());
        }

        var file = await example.Client.GetAsync($"api/order/file/{order.Id}/Invoice");
        // Receipt becomes ReceiptInternalName, which the order lacks, so this answers 500.
        var unknown = await example.Client.GetAsync($"api/order/file/{order.Id}/Receipt");

        Assert.Equal("application/pdf", file.Content.Headers.ContentType.MediaType);
        Assert.Equal("invoice-1.pdf", file.Content.Headers.ContentDisposition.FileName);
        Assert.Equal("%PDF-1.4 invoice", await file.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Equal("Unknown property ReceiptInternalName", (string)JObject.Parse(await unknown.Content.ReadAsStringAsync())["title"]);
    }

    [Fact]
    public async Task ForbiddenAccessAndServerExceptionsBecomeProblems()
    {
        await using var example = await Example.StartAsync();
        var (ada, _) = await example.SeedAsync("ada");

        // With Fail set, the next byid call fails with this exception.
        example.Entity.Fail = new ForbiddenAccessException("not yours");
        var forbidden = await example.Client.GetAsync($"api/customer/byid/{ada.Id}");
        // Maps to status 423, with the second argument as title and the first as instance.
        example.Entity.Fail = new GOServerException("locked", "ada is locked", null, 423);
        var locked = await example.Client.GetAsync($"api/customer/byid/{ada.Id}");

        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        Assert.Equal("not yours", (string)JObject.Parse(await forbidden.Content.ReadAsStringAsync())["title"]);
        Assert.Equal((HttpStatusCode)423, locked.StatusCode);
        var problem = JObject.Parse(await locked.Content.ReadAsStringAsync());
        Assert.Equal(("ada is locked", "locked", 423), ((string)problem["title"], (string)problem["instance"], (int)problem["status"]));
    }

    [Fact]
    public async Task ComponentControllerInitialisesItsExtensionsOnce()
    {
        await using var example = await Example.StartAsync();

        // Two CSRF token calls: the component extension initialises once yet logs BEFORE_CSRFTOKEN
        // for each, and with no entity call the entity extension never initialises.
        await example.SignAsync();
        await example.SignAsync();

        Assert.Equal(1, example.Component.Inits);
        Assert.Equal(new[] { "CSRFTOKEN BEFORE_CSRFTOKEN", "CSRFTOKEN BEFORE_CSRFTOKEN" }, example.Component.Events);
        Assert.Equal(0, example.Entity.Inits);
    }

    [Fact]
    public async Task SerializationFilterWritesObjectGraphOrDataSetJson()
    {
        await using var example = await Example.StartAsync();
        var (ada, _) = await example.SeedAsync("ada", 2);

        // ByRef=true keeps $type, $values, $id and $ref. Sorting by Quantity fixes the order, so
        // the second order's shared customer is a $ref to the first one's $id.
        var byRef = await example.Client.GetStringAsync("api/order/list?include=Customer&ByRef=true&sortOrder=Quantity");
        // Without ByRef, the shared customer is written in full inside each order, with no $ref.
        var plain = JArray.Parse(await example.Client.GetStringAsync("api/order/list?include=Customer&sortOrder=Quantity"));
        var dataSet = JObject.Parse(await example.Client.GetStringAsync("dataset/api/order/list?include=Customer"));
        // This customer is posted back renamed with its 2 orders included; the order count staying
        // 2 shows those orders were not added again.
        var customer = await example.Client.GetStringAsync($"api/customer/byid/{ada.Id}?include=Orders");
        await example.SignAsync();
        var posted = await example.PostAsync("api/customer", customer.Replace("\"ada\"", "\"ada lovelace\""));

        var values = (JArray)JObject.Parse(byRef)["$values"];
        Assert.Equal("OrderDataObject", (string)values[0]["$type"]);
        Assert.Equal((string)values[0]["Customer"]["$id"], (string)values[1]["Customer"]["$ref"]);
        Assert.All(plain, o => Assert.Equal("ada", (string)o["Customer"]["Name"]));
        Assert.DoesNotContain("$ref", plain.ToString());
        Assert.Equal(2, JObject.Parse(customer)["Orders"].Count());
        Assert.Equal("ada lovelace", (string)JObject.Parse(await posted.Content.ReadAsStringAsync())["Name"]);
        Assert.Equal("2", await example.Client.GetStringAsync("api/order/count"));
        // Data-set JSON for the orders: two ids at the top level, and one customer and two orders
        // in the set.
        Assert.Equal("SampleObjectsDataSet", (string)dataSet["ObjectsDataSet"]["$type"]);
        Assert.Equal(2, dataSet["InternalObjectIds"].Count());
        Assert.Equal((1, 2), (dataSet["ObjectsDataSet"]["CustomerObjects"].Count(), dataSet["ObjectsDataSet"]["OrderObjects"].Count()));
    }
}
