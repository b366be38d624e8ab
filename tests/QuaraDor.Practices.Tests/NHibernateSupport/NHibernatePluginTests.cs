/*
 * Uses the Postgres fixture's session factory, shared across the class, to check that the nullable
 * TimeSpan Starts property of Shift round-trips and to check SqlLoggingInterceptor's output.
 * Logged clears the fixture's captured log, runs the work in a session with the interceptor
 * attached and returns the lines joined by newlines. SaveAndLoad commits an insert, clears the
 * session and loads the row again, so both a save and a real SELECT happen. The tests set
 * ParameterVerbosity and CallStackVerbosity through in-memory configuration and check which lines
 * appear.
 */
using Microsoft.Extensions.Configuration;
using NHibernate;
using QuaraDor.Practices.ORMSupportClasses.NHibernate;
using Xunit;

namespace QuaraDor.Practices.Tests.NHibernateSupport;

public class NHibernatePluginTests : IClassFixture<PostgresFixture>
{
    readonly PostgresFixture db;

    public NHibernatePluginTests(PostgresFixture db) => this.db = db;

    /// <summary>
    /// Each entry is "key=value". For example, "SqlLoggingInterceptor:ParameterVerbosity=Always"
    /// sets that key to Always, and no entries gives an empty configuration.
    /// </summary>
    static IConfiguration Config(params string[] entries) => new ConfigurationBuilder()
        .AddInMemoryCollection(entries.Select(e => e.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]))
        .Build();

    // Runs the work in a session with the interceptor and returns what it logged.
    string Logged(SqlLoggingInterceptor interceptor, Action<ISession> work)
    {
        // Clearing first means only this work's lines are returned.
        db.Log.Logs.Clear();
        using (var session = db.Factory.WithOptions().Interceptor(interceptor).OpenSession())
            work(session);
        return string.Join("\n", db.Log.Logs);
    }

    // Saves a shift in a committed transaction, clears the session and loads it again.
    static Shift SaveAndLoad(ISession session, TimeSpan? starts)
    {
        object id;
        using (var tx = session.BeginTransaction())
        {
            id = session.Save(new Shift { Name = "Early", Starts = starts });
            tx.Commit();
        }
        // Clear evicts the saved entity, so Get must query the database instead of returning the
        // cached instance, which yields the SELECT and LOAD lines.
        session.Clear();
        return session.Get<Shift>(id);
    }

    [Theory]
    [InlineData("08:30:15.123456")]
    [InlineData(null)]
    public void TimeAsTimeSpanTypeRoundTrips(string starts)
    {
        // The non-null case carries microseconds, so sub-millisecond precision must survive the
        // round trip.
        var expected = starts == null ? (TimeSpan?)null : TimeSpan.Parse(starts);
        using var session = db.Factory.OpenSession();

        var loaded = SaveAndLoad(session, expected);

        Assert.Equal("Early", loaded.Name);
        Assert.Equal(expected, loaded.Starts);
        // If the loaded value compared unequal to the stored one, the session would see a change
        // and report itself dirty.
        Assert.False(session.IsDirty()); // an unchanged time, null too, is no update
    }

    [Fact]
    public void InterceptorLogsSqlEntitiesAndTransaction()
    {
        var log = Logged(new SqlLoggingInterceptor(Config()), s => SaveAndLoad(s, TimeSpan.FromHours(6)));

        // The INSERT lists three placeholders, matching the "3 parameter placeholders" line
        // checked below.
        Assert.Matches(@"SQL: INSERT INTO shift \(Name, starts, Id\) VALUES \(\?, \?, \?\)", log);
        Assert.Matches(@"SQL: SELECT .* FROM shift .* WHERE .*=\?", log);
        Assert.Contains("ENTITY SAVE: Shift(Id:", log);
        Assert.Contains("ENTITY LOAD: Shift(Id:", log);
        Assert.Contains("TRANSACTION BEGIN", log);
        Assert.Contains("TRANSACTION COMMITTED", log);
        // With no configuration, a successful save and load log no call stacks.
        Assert.DoesNotContain("CALL STACK", log);
    }

    // The PARAMETERS lines, and every other line that shows the entity's values.
    [Theory]
    [InlineData("Never", false, false)]
    [InlineData("OnErrorsOnly", false, false)]
    [InlineData("EntityOperations", true, false)]
    [InlineData("Always", true, true)]
    public void ParameterValuesFollowParameterVerbosity(string verbosity, bool onSave, bool onLoadAndSql)
    {
        var interceptor = new SqlLoggingInterceptor(Config("SqlLoggingInterceptor:ParameterVerbosity=" + verbosity));
        var log = Logged(interceptor, s => SaveAndLoad(s, TimeSpan.FromHours(7)));

        // At EntityOperations only the save shows values, and at Always the load and SQL lines
        // show them too.
        Assert.Equal(onSave, log.Contains("PARAMETERS (SAVE, 2): @Name = 'Early' [Type: String], @Starts = '07:00:00'"));
        Assert.Equal(onLoadAndSql, log.Contains("PARAMETERS (LOAD, 2): @Name = 'Early'"));
        Assert.Equal(onLoadAndSql, log.Contains("SQL PARAMETERS: 3 parameter placeholders"));
        // The name "Early" appears nowhere in the log at Never or OnErrorsOnly, so no other line
        // leaks the entity's values.
        Assert.Equal(onSave, log.Contains("Early"));
        Assert.Equal(onLoadAndSql, log.Contains("LOAD_STATE"));
    }

    [Theory]
    [InlineData("Never", false, false)]
    [InlineData("OnErrorsOnly", false, false)]
    [InlineData("EntityOperations", true, false)]
    [InlineData("Always", true, true)]
    public void CallStacksFollowCallStackVerbosity(string verbosity, bool onSave, bool onLoadAndSql)
    {
        var interceptor = new SqlLoggingInterceptor(Config("NHibernate:SqlLogging:CallStackVerbosity=" + verbosity));
        var log = Logged(interceptor, s => SaveAndLoad(s, TimeSpan.FromHours(8)));

        Assert.Equal(onSave, log.Contains("CALL STACK OnSave: "));
        Assert.Equal(onLoadAndSql, log.Contains("CALL STACK OnLoad: "));
        Assert.Equal(onLoadAndSql, log.Contains("CALL STACK OnPrepareStatement: "));
    }

    [Fact]
    public void RollbackLogsItsCallStackOnErrorsOnly()
    {
        // With no configuration a rollback still logs its call stack while the save does not,
        // which is the OnErrorsOnly behaviour the last configuration case shows as the default.
        var log = Logged(new SqlLoggingInterceptor(Config()), s =>
        {
            using var tx = s.BeginTransaction();
            s.Save(new Shift { Name = "Late" });
            tx.Rollback();
        });

        Assert.Contains("TRANSACTION ROLLED_BACK", log);
        Assert.Contains("TRANSACTION ROLLBACK DETECTED", log);
        Assert.Contains("CALL STACK TransactionRollback: ", log);
        Assert.DoesNotContain("CALL STACK OnSave", log);
    }

    // Each entry sets both ParameterVerbosity and CallStackVerbosity under its prefix.
    [Theory]
    [InlineData("Always", "SqlLoggingInterceptor:=Always", "NHibernate:SqlLogging:=Never", "Logging:SqlInterceptor:=Never")]
    [InlineData("Never", "NHibernate:SqlLogging:=Never", "Logging:SqlInterceptor:=Always")]
    [InlineData("EntityOperations", "Logging:SqlInterceptor:=entityoperations")]
    [InlineData("OnErrorsOnly", "SqlLoggingInterceptor:=Loud", "NHibernate:SqlLogging:=Always")]
    [InlineData("OnErrorsOnly")]
    public void ConfigurationKeysAreReadInTheirPriority(string expected, params string[] entries)
    {
        // Each entry "Prefix:=Value" becomes two keys: "SqlLoggingInterceptor:=Always" gives
        // "SqlLoggingInterceptor:ParameterVerbosity=Always" and
        // "SqlLoggingInterceptor:CallStackVerbosity=Always".
        var config = Config(entries.SelectMany(e => new[]
        {
            e.Replace(":=", ":ParameterVerbosity="), e.Replace(":=", ":CallStackVerbosity=")
        }).ToArray());

        // The cases show the order SqlLoggingInterceptor, then NHibernate:SqlLogging, then
        // Logging:SqlInterceptor. Values are matched without regard to case ("entityoperations").
        // An unreadable top value ("Loud") gives OnErrorsOnly even though a lower key says Always.
        var interceptor = new SqlLoggingInterceptor(config);

        Assert.Equal(expected, interceptor.ParameterVerbosity.ToString());
        Assert.Equal(expected, interceptor.CallStackVerbosity.ToString());
    }
}
