/*
 * Tests the hooks an IDataProviderExtension can attach to a data provider. Each test registers one
 * extension in a SampleApp, takes a request scope and that scope's provider, and makes provider
 * calls while handlers record, replace or break what the provider does. Extension<T> casts the
 * provider to IDataProviderExtensionProvider, subscribes the handlers it is given and counts its
 * Init calls. BrokenExtension subscribes handlers that throw. The tests check the order of Before
 * and After events, that a Before handler's Result skips the store, that changed filters and
 * includes are applied, how exceptions reach After handlers and callers, and which objects a deep
 * save reports.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class ExtensionTests
{
    /// <summary>
    /// Registers the given instance as a singleton, so the test keeps a reference to the same
    /// object the app hands out and can read its Inits count afterwards.
    /// </summary>
    private static SampleApp AppWith<T>(Extension<T> extension) =>
        new(s => s.AddSingleton<IDataProviderExtension<T>>(extension));

    /// <summary>
    /// One completed task that every handler returns after doing its synchronous work.
    /// </summary>
    private static readonly Task Done = Task.CompletedTask;

    /// <summary>
    /// Appends a handler name to the log and returns a completed task, so each handler below fits
    /// in a one-line lambda.
    /// </summary>
    private static Task Note(List<string> log, string what)
    {
        log.Add(what);
        return Done;
    }

    /// <summary>
    /// One pass through save, get, collection, count and delete must initialise the extension once
    /// and fire each Before handler ahead of its After partner, in call order.
    /// </summary>
    [Fact]
    public async Task ExtensionsAreInitialisedOnceAndTheirHandlersRun()
    {
        var log = new List<string>();
        var extension = new Extension<CustomerDataObject>(p =>
        {
            p.OnBeforeSave += e => Note(log, "BeforeSave");
            p.OnAfterSave += e => Note(log, "AfterSave");
            p.OnBeforeGet += e => Note(log, "BeforeGet");
            p.OnAfterGet += e => Note(log, "AfterGet");
            p.OnBeforeGetCollection += e => Note(log, "BeforeGetCollection");
            p.OnAfterGetCollection += e => Note(log, "AfterGetCollection");
            p.OnBeforeCount += e => Note(log, "BeforeCount");
            p.OnAfterCount += e => Note(log, "AfterCount");
            // Delete raises its events in two passes. The pass with IsCommitPhase false is logged
            // as Resolve and the commit pass as Delete, and the expected log puts both Resolve
            // entries before both Delete entries.
            p.OnBeforeDelete += e => Note(log, e.IsCommitPhase ? "BeforeDelete" : "BeforeResolve");
            p.OnAfterDelete += e => Note(log, e.IsCommitPhase ? "AfterDelete" : "AfterResolve");
        });
        using var app = AppWith(extension);
        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);

        // SaveAsync returns the saved customer, which the get and delete calls below then use.
        var ada = await customers.SaveAsync(request.GetRequiredService<CustomerDataObject>());
        await customers.GetAsync(ada);
        await customers.GetCollectionAsync();
        await customers.CountAsync();
        await customers.DeleteAsync(ada);

        // Init ran once for all five calls made through this request's provider.
        Assert.Equal(1, extension.Inits);
        Assert.Equal(new[] { "BeforeSave", "AfterSave", "BeforeGet", "AfterGet", "BeforeGetCollection", "AfterGetCollection",
            "BeforeCount", "AfterCount", "BeforeResolve", "AfterResolve", "BeforeDelete", "AfterDelete" }, log);
        // The delete was committed, so no customer row remains.
        Assert.Empty(app.Stored<CustomerDataObject>());
    }

    /// <summary>
    /// A Before handler that sets Result makes the provider return that value instead of going to
    /// the store, for get, save and count alike.
    /// </summary>
    [Fact]
    public async Task ResultOfABeforeHandlerShortCircuitsTheStore()
    {
        // Declared before the app so the lambdas can close over it. It gets its value once the
        // request scope exists, before any handler runs.
        CustomerDataObject standIn = null;
        using var app = AppWith(new Extension<CustomerDataObject>(p =>
        {
            p.OnBeforeGet += e => { e.Result = standIn; return Done; };
            p.OnBeforeSave += e => { e.Result = standIn; return Done; };
            p.OnBeforeCount += e => { e.Result = 42; return Done; };
        }));
        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        standIn = request.GetRequiredService<CustomerDataObject>();

        // Get with an unrelated fresh customer still returns exactly the object the handler set as
        // Result.
        Assert.Same(standIn, await customers.GetAsync(request.GetRequiredService<CustomerDataObject>()));
        Assert.Same(standIn, await customers.SaveAsync(request.GetRequiredService<CustomerDataObject>()));
        Assert.Equal(42, await customers.CountAsync());
        // Save was skipped as well, so nothing reached the store.
        Assert.Empty(app.Stored<CustomerDataObject>());
    }

    /// <summary>
    /// Handlers can rewrite a call's Includes, FilterExpression, or string predicate with
    /// arguments, and the provider queries with the rewritten values.
    /// </summary>
    [Fact]
    public async Task FiltersAndIncludesThatHandlersChangeAreUsed()
    {
        Expression<Func<CustomerDataObject, bool>> notBob = c => c.Name != "bob";
        using var app = AppWith(new Extension<CustomerDataObject>(p =>
        {
            // GetAsync below passes no includes. Only this handler's Orders include lets the
            // result carry ada's two orders.
            p.OnBeforeGet += e => { e.Includes = new List<string> { "Orders" }; return Done; };
            p.OnBeforeGetCollection += e => { e.FilterExpression = notBob; return Done; };
            p.OnBeforeCount += e =>
            {
                // The @0 placeholder takes its value from FilterArguments. Counting only customers
                // named bob gives 1 of the 2 seeded.
                e.FilterPredicate = "Name == @0";
                e.FilterArguments = new object[] { "bob" };
                return Done;
            };
        }));
        // Seeds ada with orders of quantity 1 and 2, then bob with no orders.
        var ada = await app.SeedAsync("ada", 1, 2);
        await app.SeedAsync("bob");
        var customers = SampleApp.Provider<CustomerDataObject>(app.Request());

        Assert.Equal(2, (await customers.GetAsync(ada)).Orders.Count());
        // The handler's expression leaves bob out, so the collection holds exactly one customer.
        Assert.Equal("ada", Assert.Single(await customers.GetCollectionAsync()).Name);
        Assert.Equal(1, await customers.CountAsync());
    }

    /// <summary>
    /// After handlers still run when the call fails, and they receive the exception the caller
    /// gets.
    /// </summary>
    [Fact]
    public async Task AfterHandlersSeeTheExceptionOfAFailedCall()
    {
        Exception seen = null;
        using var app = AppWith(new Extension<OrderDataObject>(p => p.OnAfterSave += e => { seen = e.Exception; return Done; }));
        var request = app.Request();

        // An order with no customer. The test expects saving it to fail with reason
        // foreignKeyViolation.
        var orphan = request.GetRequiredService<OrderDataObject>();
        var ex = await Assert.ThrowsAsync<GOServerException>(() => SampleApp.Provider<OrderDataObject>(request).SaveAsync(orphan));

        Assert.Equal("foreignKeyViolation", ex.Reason);
        // The After handler saw the very instance the caller caught, not a wrapper or a copy.
        Assert.Same(ex, seen);
        Assert.Empty(app.Stored<OrderDataObject>());
    }

    /// <summary>
    /// Whether a Before or an After handler throws, the caller gets a GOServerException. Its Reason
    /// names the event, its message starts with the extension's type name, and it keeps the
    /// handler's exception as InnerException.
    /// </summary>
    [Theory]
    [InlineData("Get", "onBeforeGetFault")]
    [InlineData("Save", "onAfterSaveFault")]
    [InlineData("Count", "onBeforeCountFault")]
    public async Task FailureOfAHandlerBecomesAGOServerExceptionNamingIt(string call, string reason)
    {
        using var app = new SampleApp(s => s.AddSingleton<IDataProviderExtension<CustomerDataObject>, BrokenExtension>());
        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        var customer = request.GetRequiredService<CustomerDataObject>();

        // Any call name other than Get or Save runs CountAsync, so the Count row yields
        // onBeforeCountFault.
        var ex = await Assert.ThrowsAsync<GOServerException>(() => call switch
        {
            "Get" => customers.GetAsync(customer),
            "Save" => customers.SaveAsync(customer),
            _ => customers.CountAsync(),
        });

        Assert.Equal(reason, ex.Reason);
        Assert.StartsWith("The extension 'BrokenExtension.", ex.Message);
        Assert.IsType<InvalidOperationException>(ex.InnerException);
    }

    private sealed class BrokenExtension : IDataProviderExtension<CustomerDataObject>
    {
        public void Init(IDataProvider dataProvider)
        {
            var provider = (IDataProviderExtensionProvider)dataProvider;
            provider.OnBeforeGet += Fail;
            provider.OnAfterSave += Fail;
            provider.OnBeforeCount += Fail;
        }

        /// <summary>
        /// Generic, so one method matches the event-args type of all three events. It throws when
        /// called rather than returning a faulted task.
        /// </summary>
        private Task Fail<T>(T args) => throw new InvalidOperationException("handler broke");
    }

    /// <summary>
    /// A deep save of a customer raises SaveDataSet events on both the customer and the order
    /// providers, once for each changed or new object. Only the object the save started from is
    /// flagged as main.
    /// </summary>
    [Fact]
    public async Task SaveDataSetEventsReachTheProvidersOfEveryChangedObject()
    {
        var before = new List<(object, bool)>();
        var after = new List<(object, bool)>();
        // Both extensions share this one subscriber, so customer and order events collect in the
        // same two lists in the order they fire.
        void Subscribe(IDataProviderExtensionProvider p)
        {
            p.OnBeforeSaveDataSet += e => { before.Add((e.Entity, e.IsMainEntity)); return Done; };
            // Records the entity as it was before the save, and whether a refetched entity came
            // back.
            p.OnAfterSaveDataSet += e => { after.Add((e.EntityBeforeSave, e.EntityRefetched != null)); return Done; };
        }
        using var app = new SampleApp(s => s
            .AddSingleton<IDataProviderExtension<CustomerDataObject>>(new Extension<CustomerDataObject>(Subscribe))
            .AddSingleton<IDataProviderExtension<OrderDataObject>>(new Extension<OrderDataObject>(Subscribe)));
        var ada = await app.SeedAsync("ada", 1, 2);
        var request = app.Request();
        var customers = SampleApp.Provider<CustomerDataObject>(request);
        // Loading with Orders puts both orders in the customer's data set, so the save below can
        // reach them.
        var customer = await customers.GetAsync(ada, includes: new List<string> { "Orders" });
        // Seeding saved through these same providers, so clearing leaves only the events of the
        // save under test.
        before.Clear();
        after.Clear();

        customer.Name = "ada lovelace";
        // The quantity 1 order stays unchanged and is expected in neither list.
        var changed = customer.Orders.Single(o => o.Quantity == 2);
        changed.Quantity = 20;
        var added = request.GetRequiredService<OrderDataObject>();
        added.Customer = customer;
        await customers.SaveAsync(customer);

        // Expected order is the main customer first, then the changed order, then the added one.
        Assert.Equal(new (object, bool)[] { (customer, true), (changed, false), (added, false) }, before);
        Assert.Equal(new (object, bool)[] { (customer, true), (changed, true), (added, true) }, after);
        // The added order never had its quantity set, so it is stored as 0, next to 1 and the
        // changed 20.
        Assert.Equal(new[] { 0, 1, 20 }, app.Stored<OrderDataObject>().Select(o => o.Quantity).OrderBy(q => q));
    }
}
