/*
 * Builds an NHibernate session factory for PostgreSQL from a connection string in an environment
 * variable, mapping Shift to a shift table whose starts column goes through a custom time type. It
 * drops and recreates that schema before the factory is built. It also sends NLog output from the
 * SQL logging interceptor's logger into an in-memory target, so tests can read the logged
 * messages. Disposing the fixture disposes only the factory.
 */
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Tool.hbm2ddl;
using NLog.Config;
using NLog.Targets;
using QuaraDor.Practices.ORMSupportClasses.NHibernate;

namespace QuaraDor.Practices.Tests.NHibernateSupport;

public class Shift
{
    /// <summary>
    /// The members are virtual so that NHibernate can build lazy-loading proxies of the class.
    /// </summary>
    public virtual Guid Id { get; set; }
    public virtual string Name { get; set; }
    public virtual TimeSpan? Starts { get; set; }
}

/// <summary>A session factory on the PostgreSQL database that test.sh starts (QUARADOR_TEST_POSTGRES),
/// with the interceptor's NLog output caught in a memory target.</summary>
public sealed class PostgresFixture : IDisposable
{
    const string Mapping = """
        <hibernate-mapping xmlns="urn:nhibernate-mapping-2.2" assembly="QuaraDor.Practices.Tests" namespace="QuaraDor.Practices.Tests.NHibernateSupport">
          <class name="Shift" table="shift">
            <id name="Id"><generator class="guid.comb" /></id>
            <property name="Name" />
            <property name="Starts" column="starts" type="QuaraDor.Practices.LayerSupportClasses.NHibernate.TimeAsTimeSpanType, QuaraDor.Practices" />
          </class>
        </hibernate-mapping>
        """;

    public ISessionFactory Factory { get; }
    /// <summary>
    /// The "${message}" layout keeps only the message text, so tests compare log lines without
    /// timestamps or levels.
    /// </summary>
    public MemoryTarget Log { get; } = new() { Layout = "${message}" };

    public PostgresFixture()
    {
        var connection = System.Environment.GetEnvironmentVariable("QUARADOR_TEST_POSTGRES")
            ?? throw new InvalidOperationException("QUARADOR_TEST_POSTGRES is not set: run the tests through test.sh");
        var cfg = new Configuration().DataBaseIntegration(db =>
        {
            db.Dialect<PostgreSQL83Dialect>();
            db.Driver<NpgsqlDriver>();
            db.ConnectionString = connection;
        });
        cfg.AddXml(Mapping);
        // In Create(false, true), the first argument turns off printing the script and the second
        // runs it against the database, so each fixture starts with an empty shift table.
        new SchemaExport(cfg).Create(false, true);
        Factory = cfg.BuildSessionFactory();

        // Any configuration already set is reused so its rules stay in place, and the new rule
        // covers Debug to Fatal for the interceptor's logger name. Assigning the configuration
        // back makes NLog apply the rule.
        var logging = NLog.LogManager.Configuration ?? new LoggingConfiguration();
        logging.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, Log, typeof(SqlLoggingInterceptor).FullName);
        NLog.LogManager.Configuration = logging;
    }

    public void Dispose() => Factory.Dispose();
}
