using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using Sample.Data.DataObjects;

namespace QuaraDor.Practices.Tests.DataLayer;

/// <summary>The sample application as its registration joins it; each request is a DI scope.</summary>
internal sealed class SampleApp : IDisposable
{
    public ServiceProvider Root { get; }

    public SampleApp(Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["RootNamespace"] = SampleDataObjectsRegistration.RootNamespace })
            .Build());
        services.AddSampleDataObjects();
        // Runs after the sample registration, so a test's single registration is the one
        // GetService returns.
        configure?.Invoke(services);
        Root = services.BuildServiceProvider();
    }

    /// <summary>A request scope, made the current request as ASP.NET Core does (DeleteResolver reads it).</summary>
    public IServiceProvider Request()
    {
        var scope = Scope();
        // The accessor is shared, so each Request replaces the current request. The latest one is
        // what DeleteResolver reads.
        Root.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = scope };
        return scope;
    }

    /// <summary>A scope of its own, outside the current request.</summary>
    public IServiceProvider Scope() => Root.CreateScope().ServiceProvider;

    public static IDataProvider<T> Provider<T>(IServiceProvider request) where T : SampleDataObject => request.GetRequiredService<IDataProvider<T>>();

    /// <summary>Saves a customer with orders of the given quantities, in one deep save through an order's provider.</summary>
    public async Task<CustomerDataObject> SeedAsync(string name, params int[] quantities)
    {
        // A plain scope, so seeding leaves the current request as it was.
        var request = Scope();
        var customer = request.GetRequiredService<CustomerDataObject>();
        customer.Name = name;
        OrderDataObject last = null;
        foreach (var quantity in quantities)
        {
            last = request.GetRequiredService<OrderDataObject>();
            last.Quantity = quantity;
            last.Customer = customer;
        }
        // With no orders, the customer is saved directly. Otherwise, saving the last order saves
        // the customer and every order, since Customer links them in one data set.
        if (last == null) await Provider<CustomerDataObject>(request).SaveAsync(customer);
        else await Provider<OrderDataObject>(request).SaveAsync(last);
        return customer;
    }

    /// <summary>The committed rows, as a new scope's store transaction sees them.</summary>
    public List<T> Stored<T>() where T : SampleDataObject =>
        ((SampleStoreTransaction)Scope().GetRequiredService<IDataTransactionAdapter>()).Rows<T>().ToList();

    public void Dispose() => Root.Dispose();
}

/// <summary>An extension that counts its initialisations and subscribes the handlers it is given.</summary>
internal sealed class Extension<T> : IDataProviderExtension<T>
{
    private readonly Action<IDataProviderExtensionProvider> _subscribe;

    public Extension(Action<IDataProviderExtensionProvider> subscribe) => _subscribe = subscribe;

    public int Inits { get; private set; }

    public void Init(IDataProvider dataProvider)
    {
        // Counted before subscribing, so an Init whose subscription throws is still counted.
        Inits++;
        _subscribe((IDataProviderExtensionProvider)dataProvider);
    }
}
