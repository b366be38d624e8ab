/*
 * Drives the SDK client classes against live HTTP servers. CustomerService, a BaseService
 * subclass, takes its service URL, timeout and dirty-only option from configuration or from its
 * scope's thread context, and saves a customer through the in-process example. APIWebRequest and
 * APIWebResponse make get, list, count, post and delete calls and turn JSON error bodies into
 * GOServerException. DataProviderHelper.DownloadFile fetches a URL into a file whose path it
 * returns. Servers are the example or a bare app from LoopbackAsync, both bound to port 0, so the
 * real address is read back from Urls.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.DataProviders;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Tests.DataLayer;
using QuaraDor.Practices.Web.Remote;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.Api;

// The SDK client side: BaseService as a generated service derives it, APIWebRequest / APIWebResponse, DataProviderHelper.DownloadFile.
public class SdkClientTests
{
    /// <summary>The customers' service of an SDK: saves in data-set JSON through the example, signed with the server's CSRF token.</summary>
    private sealed class CustomerService : BaseService
    {
        /// <summary>
        /// The endpoint name "customer" is what ends both service URLs asserted in the first test
        /// with dataset/api/customer/. The thread context comes from the same provider, so the
        /// scope passed in decides which BaseUrl the service sees.
        /// </summary>
        public CustomerService(IServiceProvider provider, IConfiguration configuration)
            : base(provider, configuration, provider.GetRequiredService<IThreadContext>()) => _endpointName = "customer";

        public string ServiceUrl => _serviceUrl;
        public int Timeout(Dictionary<string, object> parameters) => GetRequestTimeout(parameters);
        public bool DirtyOnly(Dictionary<string, object> parameters) => GetIncludeDirtyObjectsOnlyOption(parameters);

        public async Task<CustomerDataObject> SaveAsync(CustomerDataObject customer)
        {
            // A fresh cookie container keeps the antiforgery cookie that the token request sets
            // and sends it back with the post. The timeout is the service's own value, which is
            // 60000 ms when nothing is configured.
            using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromMilliseconds(Timeout(null)) };
            client.DefaultRequestHeaders.Add("X-CSRF-TOKEN", await GetCsrfTokenAsync(client));
            var factory = _serviceProvider.GetRequiredService<IDataObjectFactory<CustomerDataObject>>();
            // The customer goes out wrapped in its data-set container, serialized with the base
            // class's settings, in the form field "entity".
            var json = JsonConvert.SerializeObject(factory.CreateDataSetContainer(customer), _jsonSerializerSettings);
            var response = await client.PostAsync(_serviceUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["entity"] = json }));
            // EnsureSuccessStatusCode throws on any non-success answer, so a refused save fails
            // the test instead of being deserialized.
            return factory.DeserializeFromContainer(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(), _jsonSerializerSettings);
        }
    }

    /// <summary>
    /// RootNamespace=Sample is always appended, so Settings() with no pairs holds only that key.
    /// </summary>
    private static IConfiguration Settings(params (string Key, string Value)[] settings) => new ConfigurationBuilder()
        .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, s.Value)).Append(KeyValuePair.Create("RootNamespace", "Sample")))
        .Build();

    [Fact]
    public async Task BaseServiceTakesItsSettingsAndSavesThroughTheExample()
    {
        await using var example = await Example.StartAsync();
        using var sdk = new SampleApp();
        var settings = Settings(("BaseURL", "https://shop.test/"), ("ApplicationName", "sales"), (BaseService.WebRequestTimeout, "5000"));
        var configured = new CustomerService(sdk.Scope(), settings);
        // This scope's thread context gets the example's URL. The service built on it has no URL
        // settings, so it targets that BaseUrl, while the first service's scope is left untouched.
        var request = sdk.Scope();
        request.GetRequiredService<IThreadContext>().BaseUrl = example.Url + "/";
        var inRequest = new CustomerService(request, Settings());
        var customer = request.GetRequiredService<CustomerDataObject>();
        customer.Name = "ada";

        var saved = await inRequest.SaveAsync(customer);

        Assert.Equal("https://shop.test/sales/dataset/api/customer/", configured.ServiceUrl);
        Assert.Equal(example.Url + "/dataset/api/customer/", inRequest.ServiceUrl);
        // 5000 comes from the setting and 60000 is the fallback without one. A per-call
        // SDK.WebRequestTimeout of 250 wins over the setting.
        Assert.Equal((5000, 60000, 250), (configured.Timeout(null), inRequest.Timeout(null), configured.Timeout(new() { ["SDK.WebRequestTimeout"] = 250 })));
        Assert.Equal((true, false), (configured.DirtyOnly(null), configured.DirtyOnly(new() { ["SDK.Save.IncludeDirtyObjectsOnly"] = false })));
        // The reply keeps the sent Id and is no longer new, and the example's count endpoint
        // confirms one stored customer.
        Assert.Equal((customer.Id, "ada", false), (saved.Id, saved.Name, saved.IsNew));
        Assert.Equal("1", await example.Client.GetStringAsync("api/customer/count"));
    }

    [Fact]
    public async Task ApiWebRequestReadsTheExample()
    {
        await using var example = await Example.StartAsync();
        var (ada, _) = await example.SeedAsync("ada");
        await example.SeedAsync("bob");
        var url = example.Url + "/dataset/api/customer/";
        var api = new APIWebRequest();
        // The predicate "Name == @0" and its typed argument list, in TypeName/Value form, are
        // escaped for the query string. Together they match bob only.
        var filter = $"filter={Uri.EscapeDataString("Name == @0")}&filterParameters={Uri.EscapeDataString("[{\"TypeName\":\"System.String\",\"Value\":\"bob\"}]")}";

        using var byId = api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.Get, ada.Id.ToString(), null);
        using var list = api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.GetCollection, filter, null);
        using var count = api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.Count, filter, "user-token");
        // An unknown id gives a 404 that comes back as a response, not an exception. With no error
        // body, no GOServerException is attached.
        using var absent = api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.Get, Guid.NewGuid().ToString(), null);
        using var get = APIWebRequest.Get(example.Url + "/api/customer/list", null, new() { ["sortOrder"] = "Name desc" });

        Assert.Equal(HttpStatusCode.OK, byId.StatusCode);
        Assert.Contains("\"ada\"", byId.Body);
        Assert.Contains("\"bob\"", list.Body);
        Assert.DoesNotContain("\"ada\"", list.Body);
        Assert.Equal("1", count.Body);
        Assert.Equal(HttpStatusCode.NotFound, absent.StatusCode);
        Assert.Null(absent.Exception);
        Assert.Matches("bob.*ada", get.Body);
        Assert.Equal(2, APIWebRequest.Get<int>(example.Url + "/api/customer/count", null));
    }

    /// <summary>A server of the test's own on 127.0.0.1, for the calls the old client cannot sign and for error bodies.</summary>
    private static async Task<WebApplication> LoopbackAsync(Action<WebApplication> map)
    {
        // Port 0 lets the OS pick a free port. map runs before StartAsync so the routes are in
        // place when the app starts, and the caller disposes the app.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Writes the envelope {error:{reason, message, code}}, with message set to reason plus "!" and
    /// the same status code. The assertions show GOServerException's Reason, Message and
    /// HttpResponseCode filled from it.
    /// </summary>
    private static IResult Error(string reason, int code) => Results.Json(new { error = new { reason, message = reason + "!", code } }, statusCode: code);

    [Fact]
    public async Task ApiWebRequestWritesAndTurnsErrorBodiesIntoServerExceptions()
    {
        await using var server = await LoopbackAsync(app =>
        {
            // The password holds & and +, so the final successful getToken only passes if the
            // credentials arrive unaltered. Any other password gets a 401 error body.
            app.MapPost("/login", (string username, string password) => password == "se&c+et" ? Results.Json("token-" + username) : Error("denied", 401));
            app.MapPost("/customer", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return Results.Text($"{form["entity"]} {form["_user_token"]}");
            });
            // Echoes the id and the _user_token and reason query values. A missing value prints as
            // empty, hence the trailing space in "8 t3 ".
            app.MapDelete("/customer/{id}", (string id, HttpRequest request) => Results.Text($"{id} {request.Query["_user_token"]} {request.Query["reason"]}"));
            // Always answers with a 409 error body. The Get through ProcessAPIWebRequest reaches
            // this route, as the conflict in its exception shows.
            app.MapGet("/customer/byid/{id}", () => Error("conflict", 409));
        });
        var url = server.Urls.First() + "/customer/";
        var api = new APIWebRequest();

        using var posted = APIWebRequest.Post(url, "{\"Name\":\"ada & bob\"}", "t1");
        var query = new Dictionary<string, string> { ["reason"] = "late" };
        // The same dictionary is passed twice, and both calls answer alike. It still holds one
        // entry afterwards, so Delete leaves the caller's dictionary as it was.
        using var deleted = APIWebRequest.Delete(url + "7", "t2", query);
        using var deletedAgain = APIWebRequest.Delete(url + "7", "t2", query);
        using var deletedById = api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.Delete, "8", "t3");
        // ProcessAPIWebRequest turns the error body into a GOServerException. The static Get
        // instead lets the WebException through, and wrapping its response in APIWebResponse
        // parses the same error into Exception.
        var failed = Assert.Throws<GOServerException>(() => api.ProcessAPIWebRequest(url, APIWebRequest.TypeCall.Get, "9", null));
        var denied = Assert.Throws<GOServerException>(() => api.getToken(server.Urls.First() + "/login", "ada", "guess"));
        var refused = Assert.Throws<WebException>(() => APIWebRequest.Get(url + "byid/9", null));
        using var refusedResponse = new APIWebResponse((HttpWebResponse)refused.Response);
        // A failure that is no HTTP answer reaches the caller.
        Assert.Throws<WebException>(() => api.ProcessAPIWebRequest("http://127.0.0.1:1/customer/", APIWebRequest.TypeCall.Get, "9", null));
        Assert.Throws<UriFormatException>(() => api.ProcessAPIWebRequest("no url/", APIWebRequest.TypeCall.Get, "9", null));
        using var noResponse = new APIWebResponse(null, "connection refused");

        Assert.Equal("token-ada", api.getToken(server.Urls.First() + "/login", "ada", "se&c+et"));
        Assert.Equal("{\"Name\":\"ada & bob\"} t1", posted.Body);
        Assert.Equal(("7 t2 late", "7 t2 late", "8 t3 "), (deleted.Body, deletedAgain.Body, deletedById.Body));
        Assert.Single(query);
        Assert.Equal((null, 0, "connection refused"), (noResponse.Exception, noResponse.getStatusCode(), noResponse.getContent()));
        Assert.Equal(("conflict", "conflict!", 409), (failed.Reason, failed.Message, failed.HttpResponseCode));
        Assert.Equal(("denied", 401), (denied.Reason, denied.HttpResponseCode));
        Assert.Equal(("conflict", "conflict!", 409), (refusedResponse.Exception.Reason, refusedResponse.Exception.Message, refusedResponse.Exception.HttpResponseCode));
    }

    /// <summary>
    /// An explicit extension is kept, and an empty one gives .tmp. An absolute referer is sent as
    /// Origin cut to scheme, host and port, while a relative or missing referer sends no Origin.
    /// </summary>
    [Theory]
    [InlineData(".ttl", ".ttl", "https://shop.test/orders/7", "https://shop.test")]
    [InlineData("", ".tmp", "http://127.0.0.1:5100/orders/7", "http://127.0.0.1:5100")]
    [InlineData(".ttl", ".ttl", "/orders/7", null)]
    [InlineData(".ttl", ".ttl", null, null)]
    public async Task DownloadFileSavesTheUrlWithTheExtensionAndSendsTheRefererAsOrigin(string extension, string saved, string referer, string sentOrigin)
    {
        string origin = null;
        await using var server = await LoopbackAsync(app => app.MapGet("/data", (HttpRequest request) =>
        {
            // An absent header converts to null, which the last two rows expect.
            origin = request.Headers.Origin;
            return Results.Text("<a> <b> <c> .");
        }));
        var context = new DefaultHttpContext();
        context.Request.Headers.Referer = referer;

        var path = DataProviderHelper.DownloadFile(server.Urls.First() + "/data", context, extension);

        Assert.Equal(saved, Path.GetExtension(path));
        Assert.Equal("<a> <b> <c> .", File.ReadAllText(path));
        Assert.Equal(sentOrigin, origin);
        File.Delete(path);
    }
}
