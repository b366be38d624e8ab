using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using Sample;
using Sample.Data.DataObjects;

namespace QuaraDor.Practices.Tests.Api;

/// <summary>
/// The example application (examples/SampleApp) started in-process on 127.0.0.1, its disk storage in a temp folder,
/// with an entity API extension of the customers and a component API extension that record what they receive.
/// </summary>
internal sealed class Example : IAsyncDisposable
{
    /// <summary>
    /// A temp folder of its own per instance keeps parallel tests from sharing stored files;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _files = Directory.CreateTempSubdirectory("example").FullName;

    public WebApplication App { get; private set; }
    public string Url { get; private set; }
    public HttpClient Client { get; private set; }
    public Recorder Entity { get; } = new();
    public Recorder Component { get; } = new();

    public static async Task<Example> StartAsync(string storageProvider = "FileSystemStorageProvider")
    {
        var example = new Example();
        // Port 0 lets the OS pick a free port; the real address is only known after start.
        example.App = SampleApplication.Build(new[] { "--urls=http://127.0.0.1:0" }, builder =>
        {
            // Points the example's storage at this instance's temp folder, with the provider the
            // caller picks.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["StorageProvider"] = storageProvider,
                ["StorageContainerFilePath"] = example._files,
            });
            // The same Recorder instances are registered, so the test reads exactly what the app's
            // extension calls recorded.
            builder.Services.AddSingleton<IEntityApiExtension<CustomerDataObject>>(example.Entity);
            builder.Services.AddSingleton<IComponentApiExtension>(example.Component);
        });
        await example.App.StartAsync();
        example.Url = example.App.Urls.First();
        // The cookie container keeps the antiforgery cookie from SignAsync for later requests. The
        // trailing "/" makes relative paths such as "api/customer/count" append to the base
        // instead of replacing its last segment.
        example.Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(example.Url + "/") };
        return example;
    }

    /// <summary>Asks the CSRF token (the answer sets the antiforgery cookie) and sends it with every later request.</summary>
    public async Task SignAsync()
    {
        // Must go through Client itself so its cookie container receives the antiforgery cookie
        // that goes with the header.
        var token = JObject.Parse(await Client.GetStringAsync("dataset/api/goservices/csrf-token"))["csrfToken"];
        Client.DefaultRequestHeaders.Add(SampleApplication.CsrfHeader, (string)token);
    }

    /// <summary>
    /// The API reads the entity JSON from the form field "entity".
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string path, string entityJson) =>
        Client.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string> { ["entity"] = entityJson }));

    /// <summary>Saves a customer and its orders in the example's store; order i has the invoice "invoice-i.pdf".</summary>
    public async Task<(CustomerDataObject Customer, List<OrderDataObject> Orders)> SeedAsync(string name, int orders = 0)
    {
        // Data objects and providers come from a scope, as in a request, and the scope disposes
        // them on return.
        using var scope = App.Services.CreateScope();
        var services = scope.ServiceProvider;
        var customer = services.GetRequiredService<CustomerDataObject>();
        customer.Name = name;
        await services.GetRequiredService<IDataProvider<CustomerDataObject>>().SaveAsync(customer);
        var saved = new List<OrderDataObject>();
        // With orders = 0 the loop adds none. Order i gets quantity i, so orders = 3 gives
        // quantities 1, 2 and 3.
        for (var i = 1; i <= orders; i++)
        {
            var order = services.GetRequiredService<OrderDataObject>();
            (order.CustomerId, order.Quantity, order.Invoice, order.InvoiceInternalName) = (customer.Id, i, $"invoice-{i}.pdf", $"{Guid.NewGuid()}.pdf");
            // Keeps the object SaveAsync returns, not the one passed in.
            saved.Add(await services.GetRequiredService<IDataProvider<OrderDataObject>>().SaveAsync(order));
        }
        return (customer, saved);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app stops; the folder goes last, once the app no
        // longer holds its files.
        Client?.Dispose();
        await App.DisposeAsync();
        Directory.Delete(_files, true);
    }
}

/// <summary>An API extension that counts its initialisations, records the request actions it receives and throws <see cref="Fail"/> when set.</summary>
internal sealed class Recorder : IEntityApiExtension<CustomerDataObject>, IComponentApiExtension
{
    public int Inits { get; private set; }
    public List<string> Events { get; } = new();
    public Exception Fail { get; set; }

    public void Init(IApiExtensionProvider provider)
    {
        // One instance serves both kinds of provider, so Inits counts every provider that
        // initialises it.
        Inits++;
        // Any provider that is neither of these two types makes the cast throw
        // InvalidCastException.
        if (provider is EntityApiExtensionProvider<CustomerDataObject> entity) entity.OnProcessRequestAction += Receive;
        else ((ComponentApiExtensionProvider)provider).OnProcessRequestAction += Receive;
    }

    private void Receive(ApiExtensionResponseData data)
    {
        // Requests may arrive in parallel, so adding to the list is locked.
        lock (Events) Events.Add($"{data.action} {data.context}");
        // The event is recorded before throwing, so a failed call still shows in Events.
        if (Fail != null) throw Fail;
    }
}
