/*
 * Tests IClientTransaction from a request scope of a SampleApp whose ITransactionAudit is Audit,
 * which logs event names so tests can compare whole sequences. Joins nest, and only the outermost
 * leave commits. An outermost leave with an exception rolls back and rethrows it, an abort rolls
 * back, and a save with different parameters during a transaction fails and rolls back. Another
 * scope's provider given the transaction's parameters joins it. LostCommit plays a database whose
 * commit throws after the transaction has ended, and it is used with a DatabaseTransaction built
 * directly.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.ORMSupportClasses;
using Sample.Data.DataObjects;
using Xunit;
using P = System.Collections.Generic.Dictionary<string, object>;

namespace QuaraDor.Practices.Tests.DataLayer;

public class TransactionTests : IDisposable
{
    private sealed class Audit : ITransactionAudit
    {
        public List<string> Log { get; } = new();

        private Task Note(string what)
        {
            Log.Add(what);
            return Task.CompletedTask;
        }

        public Task OnTransactionStartedAsync(P parameters) => Note("Started");
        public Task OnBeforeCommitTransactionAsync(P parameters) => Note("BeforeCommit");
        /// <summary>
        /// Logs the outcome by its enum name, such as Commit, Rollback or Abort.
        /// </summary>
        public Task OnTransactionCompleteAsync(P parameters, EnumTransactionResult outcome) => Note(outcome.ToString());
        public Task OnBeginDataWriteOperationAsync(P parameters) => Note("BeginWrite");
        public Task OnEndDataWriteOperationAsync(P parameters, Exception exception) => Note("EndWrite");
        public Task OnBeforeSaveAsync(IDataObject entity, P parameters) => Note("BeforeSave");
        public Task OnAfterSaveAsync(IDataObject entity, P parameters, Exception exception) => Note("AfterSave");
        public Task OnBeforeDeleteAsync(IDataObject entity, P parameters) => Note("BeforeDelete");
        public Task OnAfterDeleteAsync(IDataObject entity, P parameters, Exception exception) => Note("AfterDelete");
    }

    /// <summary>A database transaction whose commit fails once the transaction has ended, as on a lost connection.</summary>
    private sealed class LostCommit : IDataTransactionAdapter
    {
        public bool IsTransactionInProgress { get; private set; }
        public string TransactionName => "lost";
        public void StartTransaction(System.Data.IsolationLevel isolationLevel, string name) => IsTransactionInProgress = true;
        public void Rollback() => IsTransactionInProgress = false;

        public void Commit()
        {
            // Clears the in-progress flag before throwing, so the transaction already counts as
            // ended when the commit fails.
            IsTransactionInProgress = false;
            throw new InvalidOperationException("connection lost");
        }
    }

    /// <summary>
    /// Registered as a singleton, so this instance logs every transaction event of the app.
    /// </summary>
    private readonly Audit _audit = new();
    private readonly SampleApp _app;
    private readonly IServiceProvider _request;
    private readonly IClientTransaction _transaction;

    public TransactionTests()
    {
        _app = new SampleApp(s => s.AddSingleton<ITransactionAudit>(_audit));
        _request = _app.Request();
        _transaction = _request.GetRequiredService<IClientTransaction>();
    }

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Saves a new customer through the shared request's provider, passing optional parameters
    /// through to SaveAsync.
    /// </summary>
    private Task<CustomerDataObject> SaveCustomerAsync(string name, P parameters = null)
    {
        var customer = _request.GetRequiredService<CustomerDataObject>();
        customer.Name = name;
        return SampleApp.Provider<CustomerDataObject>(_request).SaveAsync(customer, includes: new List<string> { "Orders" }, parameters: parameters);
    }

    [Fact]
    public async Task NestedJoinsCommitOnceAtTheOutermostLeave()
    {
        var commits = 0;
        // One synchronous and one asynchronous before-commit callback, both counted in commits.
        await _transaction.JoinAsync("outer", onBeforeCommit: () => commits++);
        await _transaction.JoinAsync("inner", onBeforeCommitAsync: async () => commits++);
        await SaveCustomerAsync("ada");

        // A failing inner leave is logged without a rollback, and nothing is stored yet because
        // the outer join is still open.
        await _transaction.LeaveAsync(new InvalidOperationException("inner failure: logged, no rollback"));
        Assert.Empty(_app.Stored<CustomerDataObject>());
        await _transaction.LeaveAsync();

        Assert.Equal("ada", Assert.Single(_app.Stored<CustomerDataObject>()).Name);
        // Both callbacks ran once, at the single commit.
        Assert.Equal(2, commits);
        Assert.False(_transaction.IsTransactionInProgress);
        // One save gives one begin and end write pair, with the commit events only after it.
        Assert.Equal(new[] { "Started", "BeginWrite", "BeforeSave", "AfterSave", "EndWrite", "BeforeCommit", "Commit" }, _audit.Log);
    }

    [Theory]
    [InlineData(false, "Rollback")]
    [InlineData(true, "Abort")]
    public async Task RolledBackWritesAreNotStored(bool abort, string outcome)
    {
        var rollbacks = 0;
        await _transaction.JoinAsync("work", onBeforeRollback: () => rollbacks++);
        await SaveCustomerAsync("ada");

        if (abort)
        {
            await _transaction.AbortAsync();
        }
        else
        {
            var failure = new InvalidOperationException("failure");
            // At the outermost level the leave rolls back and rethrows the exact exception it was
            // given.
            Assert.Same(failure, await Assert.ThrowsAsync<InvalidOperationException>(() => _transaction.LeaveAsync(failure)));
        }

        Assert.Empty(_app.Stored<CustomerDataObject>());
        // Only the rollback path is checked for the before-rollback callback.
        if (!abort) Assert.Equal(1, rollbacks);
        Assert.Equal(outcome, _audit.Log.Last());
        Assert.False(_transaction.IsTransactionInProgress);
    }

    [Fact]
    public async Task NewParametersWhileATransactionIsInProgressRaiseBadTransaction()
    {
        var commits = 0;
        await _transaction.JoinAsync("work", onBeforeCommit: () => commits++);
        await SaveCustomerAsync("ada");

        // Saving bob with parameters other than the open transaction's fails with badTransaction,
        // and ada's save is rolled back too.
        var ex = await Assert.ThrowsAsync<GOServerException>(() => SaveCustomerAsync("bob", new Dictionary<string, object> { ["other"] = 1 }));

        Assert.Equal("badTransaction", ex.Reason);
        Assert.Empty(_app.Stored<CustomerDataObject>());
        Assert.Equal("Rollback", _audit.Log.Last());
        // The next transaction runs none of the rolled back one's callbacks.
        await SaveCustomerAsync("carl");
        Assert.Equal(0, commits);
        // Carl's save ran in a new transaction and was committed on its own.
        Assert.Equal("carl", Assert.Single(_app.Stored<CustomerDataObject>()).Name);
    }

    [Fact]
    public async Task AnotherScopesProviderJoinsTheTransactionOfTheParametersItIsGiven()
    {
        // JoinAsync returns the parameters that identify the open transaction.
        var parameters = await _transaction.JoinAsync("outer");
        var other = _app.Scope();
        var customer = other.GetRequiredService<CustomerDataObject>();
        customer.Name = "ada";

        // Passing those parameters makes the other scope's save join the outer transaction, so
        // nothing is stored until the leave.
        await SampleApp.Provider<CustomerDataObject>(other).SaveAsync(customer, parameters: parameters);

        Assert.Empty(_app.Stored<CustomerDataObject>());
        await _transaction.LeaveAsync();
        Assert.Equal("ada", Assert.Single(_app.Stored<CustomerDataObject>()).Name);
    }

    [Fact]
    public async Task ACommitThatFailsOnceTheTransactionEndedRaisesAndTheNextJoinStartsAnother()
    {
        // Built directly over LostCommit so that its commit fails. It still logs to the app's
        // audit.
        var transaction = new DatabaseTransaction(_request, _request.GetRequiredService<ILogEngine>(), new LostCommit());
        await transaction.JoinAsync("first");

        // The failed commit reaches the caller unchanged.
        Assert.Equal("connection lost", (await Assert.ThrowsAsync<InvalidOperationException>(() => transaction.LeaveAsync())).Message);

        await transaction.JoinAsync("second");
        Assert.True(transaction.IsTransactionInProgress);
        // Nothing was saved, so no write events appear. The failed commit is logged as Rollback,
        // and the second join starts a new transaction.
        Assert.Equal(new[] { "Started", "BeforeCommit", "Rollback", "Started" }, _audit.Log);
    }
}
