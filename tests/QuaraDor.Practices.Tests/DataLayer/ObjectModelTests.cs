/*
 * Tests the data object model that providers work on: new and dirty flags, property change
 * notification, saving and rolling back object state, the dependency order of a save set, and how
 * objects move between data sets and collections. Each test resolves its objects from one scope of
 * a SampleApp that belongs to the test class instance and is disposed with it. Node and
 * ObjectsOnly build cases the sample types do not offer. Node is an entity that references its own
 * kind, used for a save cycle. ObjectsOnly is a data set proxy that only exposes a fixed object
 * array.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.Datalayer;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.Attributes;
using QuaraDor.Practices.ORMSupportClasses;
using Sample.Data.DataObjects;
using Xunit;

namespace QuaraDor.Practices.Tests.DataLayer;

public class ObjectModelTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own app and store.
    /// </summary>
    private readonly SampleApp _app = new();
    /// <summary>
    /// A scope outside the current request. New&lt;T&gt; resolves objects from it.
    /// </summary>
    private readonly IServiceProvider _scope;

    public ObjectModelTests() => _scope = _app.Scope();

    public void Dispose() => _app.Dispose();

    private T New<T>() => _scope.GetRequiredService<T>();

    /// <summary>
    /// Builds a customer plus one order linked through Customer. The pair shares a data set holding
    /// two objects, as the copy test counts.
    /// </summary>
    private CustomerDataObject CustomerWithOrder(string name)
    {
        var customer = New<CustomerDataObject>();
        customer.Name = name;
        New<OrderDataObject>().Customer = customer;
        return customer;
    }

    /// <summary>An entity that references another of its kind: two of them can reference each other.</summary>
    private sealed class Node : SampleDataObject
    {
        /// <summary>
        /// Built with new and a null base argument, outside DI, because the cycle test needs no
        /// scope.
        /// </summary>
        public Node() : base(null)
        {
        }

        /// <summary>
        /// A foreign key to Node itself, so two nodes can point at each other and neither can be
        /// saved first.
        /// </summary>
        [DataProperty, ForeignKey(nameof(Node))]
        public Guid NextId { get; set; }
    }

    /// <summary>A data set of which the save order reads only its objects.</summary>
    public class ObjectsOnly : DispatchProxy
    {
        public IDataObject[] Objects;

        /// <summary>
        /// Every member called on the proxy returns the array, whatever its name or arguments, so
        /// it only serves callers that just read the objects.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => Objects;
    }

    /// <summary>
    /// Sort must place ada ahead of the orders that reference her, new objects ahead of the dirty
    /// bob, and drop the clean customer.
    /// </summary>
    [Fact]
    public async Task SaveOrderPutsReferencedObjectsFirstNewBeforeDirtyAndLeavesCleanOnesOut()
    {
        var set = New<IObjectsDataSet>();
        var bob = New<CustomerDataObject>();
        bob.Name = "bob";
        // Made by the factory from a key list, this customer is neither new nor dirty and is
        // expected to be absent from the sorted set.
        var clean = New<IDataObjectFactory<CustomerDataObject>>().CreateDataObject(new List<string> { Guid.NewGuid().ToString() });
        var (first, second, ada) = (New<OrderDataObject>(), New<OrderDataObject>(), New<CustomerDataObject>());
        ada.Name = "ada";
        // Only bob, clean and first are added directly. Ada and second enter the set through the
        // Customer references assigned next, as the expected result shows.
        foreach (var dataObject in new IDataObject[] { bob, clean, first }) set.AddObject(dataObject);
        first.Customer = ada;
        second.Customer = ada;
        // Bob stops being new but stays dirty, so he sorts after all the new objects.
        bob.SetIsNewValue(false, false, false);

        Assert.Equal(new IDataObject[] { ada, first, second, bob }, _app.Root.GetRequiredService<ISaveDependencyResolver>().Sort(set));

        // A deep save writes them in that order: the store refuses an order whose customer it does not hold yet.
        await SampleApp.Provider<OrderDataObject>(_app.Request()).SaveAsync(first);
        // The deep save started from first also wrote bob, who shares first's data set, along with
        // ada and both orders.
        Assert.Equal(new[] { "ada", "bob" }, _app.Stored<CustomerDataObject>().Select(c => c.Name).OrderBy(n => n));
        Assert.Equal(2, _app.Stored<OrderDataObject>().Count);
    }

    [Fact]
    public void AnUnresolvableSaveCycleRaises()
    {
        // Each node's key points at the other, so the resolver finds no object it can save first.
        var (a, b) = (new Node(), new Node());
        (a.NextId, b.NextId) = (b.Id, a.Id);
        // DispatchProxy.Create returns the interface type. The cast through object reaches the
        // proxy class to set its array.
        var set = DispatchProxy.Create<IObjectsDataSet, ObjectsOnly>();
        ((ObjectsOnly)(object)set).Objects = new IDataObject[] { a, b };

        var ex = Assert.Throws<GOServerException>(() => new SaveDependencyResolver().Sort(set));

        Assert.Equal("SaveSetCycleException", ex.Reason);
        // The message lists the type names of the entities in the cycle.
        Assert.Contains("involved entities: Node,Node", ex.Message);
    }

    /// <summary>
    /// Setting a.Name raises Name on a. Its handler re-raises Name on b with the event's Callers,
    /// and b's handler tries to send it back to a. The test expects each object to hear Name once,
    /// with no endless loop, and b to become dirty.
    /// </summary>
    [Fact]
    public void ChangesMakeObjectsDirtyAndReachAnotherObjectWithoutLooping()
    {
        var (a, b) = (New<CustomerDataObject>(), New<CustomerDataObject>());
        // A freshly resolved object starts new and dirty and is not marked for deletion.
        Assert.True(a.IsNew && a.IsDirty && !a.IsMarkedForDeletion);
        var heard = new List<string>();
        a.PropertyChanged += (_, e) => { heard.Add("a " + e.PropertyName); b.NotifyPropertyChanged(e.PropertyName, ((SafePropertyChangedEventArgs)e).Callers); };
        b.PropertyChanged += (_, e) => { heard.Add("b " + e.PropertyName); a.NotifyPropertyChanged(e.PropertyName, ((SafePropertyChangedEventArgs)e).Callers); };
        // B is made clean and marked for deletion, so the later IsDirty check shows the forwarded
        // change alone made it dirty again.
        b.SetIsDirtyValue(false, false, false);
        b.SetIsMarkedForDeletionValue(true);
        Assert.False(b.IsDirty);

        a.Name = "ada";

        // Only Name notifications are compared, because the objects also raise events for other
        // properties.
        Assert.Equal(new[] { "a Name", "b Name" }, heard.Where(h => h.EndsWith("Name")));
        Assert.True(b.IsDirty);
    }

    [Fact]
    public void SavedValuesAreRolledBackByNameOnce()
    {
        var customer = New<CustomerDataObject>();
        customer.Name = "ada";
        // Takes a snapshot named "before" of the current state, with Name set to ada.
        customer.SaveDataObject("before");
        customer.Name = "bob";
        customer.SetIsMarkedForDeletionValue(true);

        // Restores both Name and the deletion flag from the snapshot.
        customer.RollbackDataObject("before");

        Assert.Equal("ada", customer.Name);
        Assert.False(customer.IsMarkedForDeletion);
        // A snapshot can be rolled back only once. Rolling back the same name again throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => customer.RollbackDataObject("before"));
        customer.SaveDataObject("again");
        // Discarding drops every snapshot, so "again" can no longer be rolled back.
        customer.DiscardSavedDataObjects();
        Assert.Throws<ArgumentException>(() => customer.RollbackDataObject("again"));
    }

    [Fact]
    public async Task MergeBringsCopiesOfAnotherDataSetIn()
    {
        var ada = await _app.SeedAsync("ada", 1, 2);
        // Loaded with its Orders, so its data set holds the customer and both orders, three
        // objects.
        var loaded = await SampleApp.Provider<CustomerDataObject>(_app.Request()).GetAsync(ada, includes: new List<string> { "Orders" });
        var order = New<OrderDataObject>();
        // Only the foreign key is set. Customer is resolved once the merge brings the customer in.
        order.CustomerId = ada.Id;

        order.Merge(loaded.ObjectsDataSet);

        Assert.Equal("ada", order.Customer.Name);
        // The merge copied the customer instead of sharing the loaded instance.
        Assert.NotSame(loaded, order.Customer);
        // Three orders: the two merged in plus this order, which now hangs under the copied
        // customer.
        Assert.Equal(3, order.Customer.Orders.Count());
        // The source data set still holds its three objects after the merge.
        Assert.Equal(3, loaded.ObjectsDataSet.GetAllObjects().Count());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AddCopyCopiesAndAdoptReferenceMovesAnObjectOrItsGraph(bool graph)
    {
        var ada = CustomerWithOrder("ada");
        var source = ada.ObjectsDataSet;
        var (copier, adopter) = (New<CustomerDataObject>(), New<CustomerDataObject>());

        // AddCopy puts a copy into copier's data set. With graph true the related order is copied
        // too, so the copy sees one order.
        var copy = copier.AddCopy(ada, graph);

        Assert.NotSame(ada, copy);
        Assert.Equal("ada", copy.Name);
        Assert.Same(copier.ObjectsDataSet, copy.ObjectsDataSet);
        Assert.Equal(graph ? 1 : 0, copy.Orders.Count());
        // Copying leaves the source untouched, with ada and her order still in it.
        Assert.Equal(2, source.GetAllObjects().Count());

        // AdoptReference returns the same instance and moves it into adopter's set. With graph the
        // order moves too and empties the source; without graph the order stays behind and ada
        // sees no orders.
        Assert.Same(ada, adopter.AdoptReference(ada, graph));

        Assert.Same(adopter.ObjectsDataSet, ada.ObjectsDataSet);
        Assert.Equal(graph ? 1 : 0, ada.Orders.Count());
        Assert.Equal(graph ? 0 : 1, source.GetAllObjects().Count());
    }

    [Fact]
    public void DatasetRefusesWhatItAlreadyRepresentsAndRemovesObjectsOrGraphs()
    {
        var ada = CustomerWithOrder("ada");
        var order = ada.Orders.Single();
        var dataset = new Dataset(_scope);

        // Adds a copy of the order. Contains then reports the original order as represented, while
        // ContainsReference holds only for the copy instance itself.
        var copy = dataset.AddSingleCopy(order);

        Assert.True(dataset.Contains(order));
        Assert.False(dataset.ContainsReference(order));
        Assert.True(dataset.ContainsReference(copy));
        // While a copy represents the order, adding the order itself or ada's graph (which
        // includes it) fails with ObjectAlreadyRepresentedInDataset.
        Assert.Equal("ObjectAlreadyRepresentedInDataset", Assert.Throws<GOServerException>(() => dataset.AddSingleReference(order)).Reason);
        Assert.Equal("ObjectAlreadyRepresentedInDataset", Assert.Throws<GOServerException>(() => dataset.AddGraphReference(ada)).Reason);

        // Removing the copy frees the order and detaches the copy from any data set.
        dataset.RemoveSingle(copy);
        Assert.False(dataset.Contains(order));
        Assert.Null(copy.ObjectsDataSet);

        dataset.AddGraphReference(ada);
        var bob = dataset.AddGraphReference(CustomerWithOrder("bob"));
        Assert.True(dataset.ContainsReference(order));
        // Removing ada's graph takes her order with it and leaves bob and his order.
        dataset.RemoveGraph(ada);
        Assert.Equal(new IDataObject[] { bob, bob.Orders.Single() }, dataset.All());
        Assert.Null(order.ObjectsDataSet);
    }

    [Fact]
    public void CollectionKeepsItsDataSetInStepAndTakesAPage()
    {
        var set = New<IObjectsDataSet>();
        // A collection bound to a data set puts that set on every object added to it, as the next
        // assertion checks.
        var orders = new DataObjectCollection<OrderDataObject> { ObjectsDataSet = set };
        orders.AddRange(Enumerable.Range(1, 5).Select(quantity =>
        {
            var order = New<OrderDataObject>();
            order.Quantity = quantity;
            return order;
        }));
        Assert.All(orders, o => Assert.Same(set, o.ObjectsDataSet));

        // Keeps quantities 3 and 4, the second page of two from items 1 to 5. Removing the first
        // item then leaves only 4.
        orders.TakePage(2, 2);
        orders.Remove(orders[0]);

        Assert.Equal(new[] { 4 }, orders.Select(o => o.Quantity));
        // The data set follows the collection, so the paged-out objects and the removed one have
        // left it too.
        Assert.Equal(new[] { 4 }, set.GetAllObjects().Cast<OrderDataObject>().Select(o => o.Quantity));
    }

    [Fact]
    public void ACollectionWithoutDataSetTakesAndGivesBackObjectsWithoutOne()
    {
        var order = New<OrderDataObject>();

        // Built from a plain list, the collection has no data set.
        var fromList = new DataObjectCollection<OrderDataObject>(new List<OrderDataObject> { order });
        var added = new DataObjectCollection<OrderDataObject> { order };
        // Removing the order from a collection without a data set leaves the order without one as
        // well.
        added.Remove(order);

        Assert.Null(fromList.ObjectsDataSet);
        Assert.Same(order, fromList.Single());
        Assert.Empty(added);
        Assert.Null(order.ObjectsDataSet);
    }
}
