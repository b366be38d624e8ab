using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using QuaraDor.Practices.LayerSupportClasses.Attributes;
using NHibernate;
using NHibernate.SqlCommand;
using NHibernate.Stat;
using Microsoft.Extensions.Configuration;

namespace QuaraDor.Practices.ORMSupportClasses.NHibernate
{
    using NHibernate = global::NHibernate;
    /// <summary>
    /// NHibernate interceptor for SQL statement logging with configurable verbosity and comprehensive debugging support.
    /// Provides detailed insight into NHibernate operations, SQL generation, and transaction lifecycle with external configuration support.
    /// </summary>
    /// <remarks>
    /// <para><strong>Configuration</strong>: Configure verbosity settings using IConfiguration parameter or method overrides:</para>
    /// <code>
    /// // Configure via IConfiguration parameter (appsettings.json, environment variables, etc.)
    /// var configuration = new ConfigurationBuilder()
    ///     .AddJsonFile("appsettings.json")
    ///     .Build();
    /// 
    /// var interceptor = new SqlLoggingInterceptor(configuration);
    /// 
    /// // Example appsettings.json configuration:
    /// // {
    /// //   "NHibernate": {
    /// //     "SqlLogging": {
    /// //       "ParameterVerbosity": "EntityOperations",
    /// //       "CallStackVerbosity": "OnErrorsOnly"
    /// //     }
    /// //   }
    /// // }
    /// 
    /// // Override configuration at runtime
    /// interceptor.ParameterVerbosity = ParameterLoggingVerbosity.Always;
    /// interceptor.CallStackVerbosity = CallStackVerbosity.Always;
    /// </code>
    /// 
    /// <para><strong>Configuration Priority</strong> (highest to lowest):</para>
    /// <list type="number">
    /// <item>Property assignments (interceptor.ParameterVerbosity = ...)</item>
    /// <item>IConfiguration: SqlLoggingInterceptor:ParameterVerbosity / SqlLoggingInterceptor:CallStackVerbosity</item>
    /// <item>IConfiguration: NHibernate:SqlLogging:ParameterVerbosity / NHibernate:SqlLogging:CallStackVerbosity</item>
    /// <item>IConfiguration: Logging:SqlInterceptor:ParameterVerbosity / Logging:SqlInterceptor:CallStackVerbosity</item>
    /// <item>Default (ParameterLoggingVerbosity.OnErrorsOnly, CallStackVerbosity.OnErrorsOnly)</item>
    /// </list>
    /// 
    /// <para><strong>NLog Configuration</strong>: This interceptor uses direct NLog logging for maximum control:</para>
    /// <code>
    /// // Enable ALL SqlLoggingInterceptor logging (recommended for development/debugging)
    /// &lt;logger name="QuaraDor.Practices.ORMSupportClasses.NHibernate.SqlLoggingInterceptor" minlevel="Info" writeTo="file" final="true" /&gt;
    /// 
    /// // Enable ONLY parameter values (useful for production debugging of specific data issues)
    /// &lt;logger name="NHibernate.Type.*" level="Debug" writeTo="file" final="true" /&gt;
    /// 
    /// // Enable everything for maximum visibility (development only)
    /// &lt;logger name="QuaraDor.Practices.ORMSupportClasses.NHibernate.SqlLoggingInterceptor" minlevel="Info" writeTo="file" final="false" /&gt;
    /// &lt;logger name="NHibernate.Type.*" level="Debug" writeTo="file" final="true" /&gt;
    /// 
    /// // INSERT operation logging: Use work table action log level instead
    /// // Work tables are used in batch operations (SaveDependencyResolver) where parameters are unnamed
    /// // Individual INSERT operations are indicated but values are shown at work table save level
    /// </code>
    /// 
    /// <para><strong>Security Note</strong>: Parameter logging (based on configuration) may expose sensitive data.
    /// Use ParameterLoggingVerbosity.Never in production or ensure logs are properly secured and access-controlled.</para>
    /// </remarks>
    public class SqlLoggingInterceptor : EmptyInterceptor
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The counter is static, so operation ids are unique across every interceptor instance in
        /// the process.
        /// </summary>
        private static int _operationCounter = 0;
        
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Holds the session from the latest SetSession call. Every later session line and the
        /// rollback report read it, and it is null before the first call.
        /// </summary>
        private ISession? _currentSession;
        
        /// <summary>
        /// Gets or sets the verbosity level for parameter value logging. Default is OnErrorsOnly to reduce log verbosity.
        /// Loaded from IConfiguration or can be set directly by the developer.
        /// </summary>
        public ParameterLoggingVerbosity ParameterVerbosity { get; set; }

        /// <summary>
        /// Gets or sets the verbosity level for call stack logging. Default is OnErrorsOnly to reduce log verbosity.
        /// Loaded from IConfiguration or can be set directly by the developer.
        /// </summary>
        public CallStackVerbosity CallStackVerbosity { get; set; }

        /// <summary>
        /// Initializes a new instance of the SqlLoggingInterceptor class with configuration support.
        /// </summary>
        /// <param name="configuration">IConfiguration instance containing SqlLogging configuration settings.</param>
        /// <remarks>
        /// <para><strong>Required Configuration</strong>: Configure via appsettings.json or environment variables:</para>
        /// <code>
        /// {
        ///   "NHibernate": {
        ///     "SqlLogging": {
        ///       "ParameterVerbosity": "OnErrorsOnly",
        ///       "CallStackVerbosity": "OnErrorsOnly"
        ///     }
        ///   }
        /// }
        /// </code>
        /// <para><strong>Configuration Options</strong>:</para>
        /// <list type="bullet">
        /// <item>ParameterVerbosity: Never, OnErrorsOnly, EntityOperations, Always</item>
        /// <item>CallStackVerbosity: Never, OnErrorsOnly, EntityOperations, Always</item>
        /// </list>
        /// </remarks>
        /// <exception cref="ArgumentNullException">Thrown when configuration parameter is null.</exception>
        public SqlLoggingInterceptor(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            
            // Passing null lets configuration decide. Property assignments made after construction
            // replace these values.
            ParameterVerbosity = GetParameterVerbosityFromConfig(null);
            CallStackVerbosity = GetCallStackVerbosityFromConfig(null);
            
            Logger.Info($"🔧 SqlLoggingInterceptor initialized with ParameterVerbosity={ParameterVerbosity}, CallStackVerbosity={CallStackVerbosity} (Source: Configuration)");
        }
        
        /// <summary>
        /// Called when the NHibernate session is first set. This is the earliest point in session lifecycle.
        /// Provides comprehensive session initialization logging for debugging session-related issues.
        /// </summary>
        /// <param name="session">The NHibernate session instance being set.</param>
        public override void SetSession(ISession session)
        {
            int opId = GetNextOperationId();
            // The session is stored before the logging below, so LogSessionDetails and later hooks
            // see it.
            _currentSession = session;
            
            if (Logger.IsInfoEnabled)
            {
                Logger.Info($"🔧 [{opId}] SESSION SET");
                LogThreadDetails(opId);
                LogSessionDetails(session, opId, "SET");
                LogEnvironmentDetails(opId);
                LogCallStack(opId, "SetSession", 3);
            }
            
            base.SetSession(session);
        }

        /// <summary>
        /// Called when SQL statement is being prepared for execution.
        /// This is the most important method for SQL debugging - captures the actual SQL that will be executed.
        /// </summary>
        /// <param name="sql">The SQL statement being prepared.</param>
        /// <returns>The potentially modified SQL statement.</returns>
        public override SqlString OnPrepareStatement(SqlString sql)
        {
            // Every hook takes an id first, so all lines of one call share a number and stay
            // distinguishable when calls interleave.
            int opId = GetNextOperationId();
            
            try
            {
                // All detail logging sits behind Info. With Info off, the hook only forwards to
                // the base and still reports failures in the catch.
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"🔧 [{opId}] SQL PREPARATION STARTING");
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "PREPARE_SQL");
                    LogSqlDetails(sql, opId);
                    LogCallStack(opId, "OnPrepareStatement", 3);
                    
                    // Special logging for INSERT statements to track entity relationships
                    if (Logger.IsDebugEnabled && sql != null)
                    {
                        // Only the leading keyword is checked, so statements that start with a
                        // comment or WITH are not classified.
                        string sqlText = sql.ToString();
                        if (sqlText.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                        {
                            string entityInfo = ExtractEntityInfoFromSql(sqlText, "INSERT");
                            Logger.Debug($"🔍 [{opId}] DETECTED INSERT OPERATION: {entityInfo}");
                        }
                        else if (sqlText.TrimStart().StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase))
                        {
                            string entityInfo = ExtractEntityInfoFromSql(sqlText, "UPDATE");
                            Logger.Debug($"🔍 [{opId}] DETECTED UPDATE OPERATION: {entityInfo}");
                        }
                        else if (sqlText.TrimStart().StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
                        {
                            string entityInfo = ExtractEntityInfoFromSql(sqlText, "DELETE");
                            Logger.Debug($"🔍 [{opId}] DETECTED DELETE OPERATION: {entityInfo}");
                        }
                    }
                }
                
                var result = base.OnPrepareStatement(sql);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] SQL PREPARATION COMPLETED");
                    
                    // The MODIFIED line appears only when the base returns something other than
                    // sql.
                    if (result != sql && Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"📝 [{opId}] SQL WAS MODIFIED BY BASE INTERCEPTOR");
                        LogSqlDetails(result, opId, "MODIFIED");
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(OnPrepareStatement), sql?.ToString());
                // The rethrow keeps the original stack trace, so failures are logged but never
                // swallowed.
                throw;
            }
        }

        /// <summary>
        /// Called before an entity is saved to the database.
        /// Provides entity-level insight into save operations with entity details and current state.
        /// </summary>
        /// <param name="entity">The entity being saved.</param>
        /// <param name="id">The entity's identifier.</param>
        /// <param name="state">The entity's current property values.</param>
        /// <param name="propertyNames">Names of entity properties corresponding to state array.</param>
        /// <param name="types">NHibernate types of entity properties.</param>
        /// <returns>True if the save operation should proceed, false to prevent save.</returns>
        public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    var entityInfo = GetEntityInfo(entity, id);
                    Logger.Info($"💾 [{opId}] ENTITY SAVE: {entityInfo}");
                    
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "SAVE");
                    LogEntityDetails(entity, id, opId, "SAVE");
                    // Entity values follow ParameterVerbosity through ShouldLogValues. The
                    // PARAMETERS line below repeats them in parameter form under the same rule.
                    if (ShouldLogValues("SAVE")) LogEntityState(state, propertyNames, types, opId, "SAVE_STATE");
                    LogParametersIfConfigured(state, propertyNames, types, opId, "SAVE");
                    LogEntityMetadata(entity, opId);
                    LogCallStack(opId, "OnSave", 3);
                    
                    // Log what the expected SQL should be based on entity type
                    if (Logger.IsDebugEnabled)
                    {
                        var stateString = FormatParametersForError(state, propertyNames, types);
                        // This is a guess built from names, not from the mapping. See
                        // GenerateExpectedSql.
                        var expectedSql = GenerateExpectedSql("INSERT", entity.GetType().Name, propertyNames);
                        Logger.Debug($"🔍 [{opId}] SAVE - Expected SQL: '{expectedSql}'");
                        if (ShouldLogValues("SAVE")) Logger.Debug($"🔍 [{opId}] SAVE - Parameters: {stateString}");
                    }
                }
                
                // The base result is returned unchanged, and this interceptor never writes into
                // state.
                var result = base.OnSave(entity, id, state, propertyNames, types);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] ENTITY SAVE COMPLETED - Returned: {result}");
                    LogEntityPostOperation(entity, opId, "SAVE_COMPLETED");
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // GetEntityInfo catches its own failures, so building the context cannot replace
                // the exception being rethrown.
                LogException(ex, opId, nameof(OnSave), GetEntityInfo(entity, id));
                throw;
            }
        }

        /// <summary>
        /// Called after an entity is loaded from the database.
        /// Provides entity-level insight into load operations with entity details and loaded state.
        /// </summary>
        /// <param name="entity">The entity being loaded.</param>
        /// <param name="id">The entity's identifier.</param>
        /// <param name="state">The entity's loaded property values.</param>
        /// <param name="propertyNames">Names of entity properties corresponding to state array.</param>
        /// <param name="types">NHibernate types of entity properties.</param>
        /// <returns>True if the load operation should proceed, false to abort load.</returns>
        public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    var entityInfo = GetEntityInfo(entity, id);
                    Logger.Info($"📥 [{opId}] ENTITY LOAD: {entityInfo}");
                    
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "LOAD");
                    LogEntityDetails(entity, id, opId, "LOAD");
                    // LOAD values are logged only under Always, because EntityOperations covers
                    // SAVE, UPDATE and DELETE only.
                    if (ShouldLogValues("LOAD")) LogEntityState(state, propertyNames, types, opId, "LOAD_STATE");
                    LogParametersIfConfigured(state, propertyNames, types, opId, "LOAD");
                    LogEntityMetadata(entity, opId);
                    LogCallStack(opId, "OnLoad", 3);
                }
                
                var result = base.OnLoad(entity, id, state, propertyNames, types);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] ENTITY LOAD COMPLETED - Returned: {result}");
                    LogEntityPostOperation(entity, opId, "LOAD_COMPLETED");
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(OnLoad), GetEntityInfo(entity, id));
                throw;
            }
        }

        /// <summary>
        /// Called before an entity is deleted from the database.
        /// Provides entity-level insight into delete operations with entity details and current state.
        /// </summary>
        /// <param name="entity">The entity being deleted.</param>
        /// <param name="id">The entity's identifier.</param>
        /// <param name="state">The entity's current property values.</param>
        /// <param name="propertyNames">Names of entity properties corresponding to state array.</param>
        /// <param name="types">NHibernate types of entity properties.</param>
        public override void OnDelete(object entity, object id, object[] state, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    var entityInfo = GetEntityInfo(entity, id);
                    Logger.Info($"🗑️ [{opId}] ENTITY DELETE: {entityInfo}");
                    
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "DELETE");
                    LogEntityDetails(entity, id, opId, "DELETE");
                    if (ShouldLogValues("DELETE")) LogEntityState(state, propertyNames, types, opId, "DELETE_STATE");
                    LogParametersIfConfigured(state, propertyNames, types, opId, "DELETE");
                    LogEntityMetadata(entity, opId);
                    LogCallStack(opId, "OnDelete", 3);
                }
                
                base.OnDelete(entity, id, state, propertyNames, types);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] ENTITY DELETE COMPLETED");
                    LogEntityPostOperation(entity, opId, "DELETE_COMPLETED");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(OnDelete), GetEntityInfo(entity, id));
                throw;
            }
        }

        /// <summary>
        /// Called when entity is being updated (TRULY comprehensive UPDATE logging).
        /// This method captures ALL UPDATE operations including complete entity details.
        /// </summary>
        /// <param name="entity">The entity being updated</param>
        /// <param name="id">The entity ID</param>
        /// <param name="currentState">Current property values</param>
        /// <param name="previousState">Previous property values</param>
        /// <param name="propertyNames">Property names</param>
        /// <param name="types">Property types</param>
        /// <returns>True if update should proceed, false to prevent update</returns>
        public override bool OnFlushDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    var entityInfo = GetEntityInfo(entity, id);
                    Logger.Info($"📝 [{opId}] ENTITY UPDATE: {entityInfo}");
                    
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "UPDATE");
                    LogEntityDetails(entity, id, opId, "UPDATE");
                    if (ShouldLogValues("UPDATE")) LogEntityState(currentState, propertyNames, types, opId, "CURRENT_STATE");
                    if (ShouldLogValues("UPDATE")) LogEntityState(previousState, propertyNames, types, opId, "PREVIOUS_STATE");
                    LogParametersIfConfigured(currentState, propertyNames, types, opId, "UPDATE");
                    // Changed values appear only at Debug, inside LogStateChanges.
                    if (ShouldLogValues("UPDATE")) LogStateChanges(previousState, currentState, propertyNames, opId);
                    LogEntityMetadata(entity, opId);
                    LogCallStack(opId, "OnFlushDirty", 3);
                }
                
                var result = base.OnFlushDirty(entity, id, currentState, previousState, propertyNames, types);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] ENTITY UPDATE COMPLETED - Returned: {result}");
                    LogEntityPostOperation(entity, opId, "UPDATE_COMPLETED");
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(OnFlushDirty), GetEntityInfo(entity, id));
                throw;
            }
        }

        /// <summary>
        /// Called after transaction begins. Critical for understanding transaction context and scope.
        /// Provides insight into transaction lifecycle and session state at transaction start.
        /// </summary>
        /// <param name="tx">The transaction that has just begun.</param>
        public override void AfterTransactionBegin(ITransaction tx)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"🚀 [{opId}] TRANSACTION BEGIN");
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "TX_BEGIN");
                    LogTransactionDetails(tx, opId, "BEGIN");
                    LogCallStack(opId, "AfterTransactionBegin", 3);
                }
                
                base.AfterTransactionBegin(tx);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] TRANSACTION BEGIN COMPLETED");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(AfterTransactionBegin), GetTransactionInfo(tx));
                throw;
            }
        }

        /// <summary>
        /// Called before transaction completion. Provides insight into pending changes and completion context.
        /// Critical for understanding what will be persisted in the transaction.
        /// </summary>
        /// <param name="tx">The transaction about to complete.</param>
        public override void BeforeTransactionCompletion(ITransaction tx)
        {
            int opId = GetNextOperationId();
            
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"⏳ [{opId}] TRANSACTION COMPLETION STARTING");
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, "TX_COMPLETING");
                    LogTransactionDetails(tx, opId, "COMPLETING");
                    LogCallStack(opId, "BeforeTransactionCompletion", 3);
                }
                
                base.BeforeTransactionCompletion(tx);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] TRANSACTION COMPLETION PREPARED");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(BeforeTransactionCompletion), GetTransactionInfo(tx));
                throw;
            }
        }

        /// <summary>
        /// Called after transaction completion. Critical for understanding commit/rollback outcomes and errors.
        /// Provides comprehensive failure analysis for transaction rollbacks.
        /// </summary>
        /// <param name="tx">The completed transaction.</param>
        public override void AfterTransactionCompletion(ITransaction tx)
        {
            int opId = GetNextOperationId();
            
            try
            {
                // A transaction that is neither committed nor rolled back reads as UNKNOWN and
                // also gets the failure icon.
                string result = tx.WasCommitted ? "COMMITTED" : tx.WasRolledBack ? "ROLLED_BACK" : "UNKNOWN";
                string icon = tx.WasCommitted ? "✅" : "❌";
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"{icon} [{opId}] TRANSACTION {result}");
                    LogThreadDetails(opId);
                    LogSessionDetails(_currentSession, opId, $"TX_{result}");
                    LogTransactionDetails(tx, opId, result);
                }
                
                // Enhanced rollback logging with actionable failure analysis
                if (tx.WasRolledBack)
                {
                    // The rollback report sits outside the Info check, so it is written even when
                    // only Error is enabled.
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error($"🔥 [{opId}] TRANSACTION ROLLBACK DETECTED");
                        Logger.Error($"🔍 [{opId}] ROLLBACK CONTEXT:");
                        Logger.Error($"    Thread: {Thread.CurrentThread.ManagedThreadId} ({Thread.CurrentThread.Name ?? "UNNAMED"})");
                        Logger.Error($"    Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                        
                        if (_currentSession != null)
                        {
                            try
                            {
                                // Session members may throw at this point, and the inner catch
                                // keeps the rest of the report.
                                Logger.Error($"    Session: Hash=0x{_currentSession.GetHashCode():X8}, Open={_currentSession.IsOpen}, Connected={_currentSession.IsConnected}, Dirty={_currentSession.IsDirty()}");
                            }
                            catch (Exception sEx)
                            {
                                Logger.Error($"    Session state unavailable: {sEx.Message}");
                            }
                        }
                        
                        Logger.Error($"🔍 [{opId}] FAILURE ANALYSIS:");
                        Logger.Error($"    Root Cause: Database operation failed during execution");
                        Logger.Error($"    Check application logs for: GenericADOException, SqlException, or ADO.NET errors");
                        Logger.Error($"    Common causes: Table/schema missing, constraint violations, connection issues, permissions");
                        Logger.Error($"    Action: Review the actual database exception in your application's catch blocks");
                        
                        // TransactionRollback counts as an error operation in LogCallStack. Up to
                        // 8 frames are therefore logged at Error whatever CallStackVerbosity is,
                        // unless the setting holds an undefined value.
                        LogCallStack(opId, "TransactionRollback", 8);
                    }
                }
                else
                {
                    if (Logger.IsInfoEnabled)
                        LogCallStack(opId, "AfterTransactionCompletion", 3);
                }
                
                // This is reached after a rollback too, because the report above does not end the
                // hook.
                base.AfterTransactionCompletion(tx);
                
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info($"✅ [{opId}] TRANSACTION COMPLETION FINALIZED");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, opId, nameof(AfterTransactionCompletion), GetTransactionInfo(tx));
                throw;
            }
        }

        // ========== PRIVATE COMPREHENSIVE LOGGING METHODS ==========
        
        private void LogThreadDetails(int opId)
        {
            // Each detail logger checks its level first and catches its own failures, so logging
            // never interrupts the NHibernate operation.
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                var currentThread = Thread.CurrentThread;
                Logger.Debug($"🧵 [{opId}] THREAD: ID={currentThread.ManagedThreadId}, Name={currentThread.Name ?? "UNNAMED"}, Background={currentThread.IsBackground}, State={currentThread.ThreadState}, Alive={currentThread.IsAlive}, Priority={currentThread.Priority}, Culture={currentThread.CurrentCulture?.Name ?? "NULL"}, UICulture={currentThread.CurrentUICulture?.Name ?? "NULL"}");
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log thread details: {ex.Message}");
            }
        }

        private void LogSessionDetails(ISession? session, int opId, string context)
        {
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                if (session == null)
                {
                    Logger.Debug($"🔌 [{opId}] SESSION ({context}): NULL");
                    return;
                }
                
                var stats = session.Statistics;
                // Statistics may be null, and the counts then show 0.
                var entityCount = stats?.EntityCount ?? 0;
                var collectionCount = stats?.CollectionCount ?? 0;
                
                Logger.Debug($"🔌 [{opId}] SESSION ({context}): Hash=0x{session.GetHashCode():X8}, Open={session.IsOpen}, Connected={session.IsConnected}, FlushMode={session.FlushMode}, Entities={entityCount}, Collections={collectionCount}");
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log session details: {ex.Message}");
            }
        }

        /// <summary>
        /// There is no level check here, because callers invoke this only inside an Info check.
        /// </summary>
        private void LogSqlDetails(SqlString sql, int opId, string prefix = "")
        {
            try
            {
                string sqlPrefix = string.IsNullOrEmpty(prefix) ? "SQL" : $"SQL ({prefix})";
                string sqlText = sql?.ToString() ?? "NULL";
                
                // Count parameters in SQL (??? placeholders)
                int paramCount = sqlText != "NULL" ? sqlText.Split('?').Length - 1 : 0;
                
                // Params counts every '?' character. "a = ? AND b = ?" splits into 3 parts, which
                // gives 2. A '?' inside a string literal is counted too.
                Logger.Info($"📄 [{opId}] {sqlPrefix}: {sqlText} (Length:{sql?.Length ?? 0}, Params:{paramCount})");
                
                // Log SQL parameters visibility information based on configuration
                if (paramCount > 0)
                {
                    // Determine SQL operation type
                    bool isSelectOperation = sqlText.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase);
                    bool isInsertOperation = sqlText.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase);
                    bool isUpdateOperation = sqlText.TrimStart().StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase);
                    bool isDeleteOperation = sqlText.TrimStart().StartsWith("DELETE", StringComparison.OrdinalIgnoreCase);
                    
                    // Use configured parameter verbosity setting
                    if (ParameterVerbosity == ParameterLoggingVerbosity.Always)
                    {
                        // Always gives an Info line. OnErrorsOnly and EntityOperations get the
                        // Debug hint below, and Never logs nothing here.
                        if (isSelectOperation)
                        {
                            // SELECT parameters available in NHibernate type/parameter logs at debug level
                            Logger.Info($"📄 [{opId}] SQL PARAMETERS: {paramCount} parameter placeholders detected (enable NHibernate.Type logger at DEBUG level to see actual values)");
                        }
                        else if (isInsertOperation || isUpdateOperation || isDeleteOperation)
                        {
                            // Batch INSERT/UPDATE/DELETE parameters not available in interceptor context
                            Logger.Info($"📄 [{opId}] SQL PARAMETERS: {paramCount} parameter placeholders detected (values not available - executed via SaveDependencyResolver batch operation)");
                        }
                        else
                        {
                            // Other operations
                            Logger.Info($"📄 [{opId}] SQL PARAMETERS: {paramCount} parameter placeholders detected (values will be shown in related entity operation)");
                        }
                    }
                    else if (ParameterVerbosity != ParameterLoggingVerbosity.Never)
                    {
                        // Provide appropriate guidance for other verbosity modes
                        if (isInsertOperation || isUpdateOperation || isDeleteOperation)
                        {
                            Logger.Debug($"💡 [{opId}] PARAMETER INFO: {paramCount} parameters detected - values not available for batch operations (executed via SaveDependencyResolver)");
                        }
                        else
                        {
                            Logger.Debug($"💡 [{opId}] PARAMETER INFO: {paramCount} parameters detected - use ParameterVerbosity=Always to see placeholder info");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"❌ [{opId}] Could not log SQL details: {ex.Message}");
            }
        }

        private void LogEntityDetails(object entity, object id, int opId, string operation)
        {
            try
            {
                if (entity == null)
                {
                    Logger.Debug($"📦 [{opId}] ENTITY ({operation}): NULL");
                    return;
                }
                
                var entityType = entity.GetType();
                bool isProxy = IsNHibernateProxy(entity);
                
                Logger.Debug($"📦 [{opId}] ENTITY ({operation}): {entityType.Name}(Id:{id ?? "NULL"}, Hash:0x{entity.GetHashCode():X8}, Proxy:{isProxy})");
                // The entity line is Debug, but the property line is Info, so properties can
                // appear without it.
                if (ShouldLogValues(operation)) LogEntityProperties(entity, opId);
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log entity details: {ex.Message}");
            }
        }

        private void LogEntityProperties(object entity, int opId)
        {
            if (!Logger.IsInfoEnabled)
                return;
                
            try
            {
                var properties = entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var entityProps = new Dictionary<string, object?>();
                var propertyTypes = new Dictionary<string, int> { ["PK"] = 0, ["FK"] = 0, ["Data"] = 0, ["Nav"] = 0, ["Other"] = 0 };
                
                // The total in the log line counts all properties, not just the 20 inspected.
                // Reflection order is not guaranteed to match declaration order.
                foreach (var prop in properties.Take(20)) // Limit to prevent excessive logging
                {
                    try
                    {
                        string propertyType = "Other";
                        string? valueString = null;
                        
                        // Check if it's a navigation property or collection
                        var propType = prop.PropertyType;
                        
                        // Check if it's marked as a navigation property or is a collection type
                        if (prop.GetCustomAttribute<NavigationPropertyAttribute>() != null || 
                            IsNHibernateCollection(propType) ||
                            (propType.IsClass && propType != typeof(string) && !propType.IsPrimitive && 
                             !propType.IsValueType && propType.Namespace != "System"))
                        {
                            // Navigation-like properties are named but never read, so no proxy or
                            // lazy collection is loaded. Only the exact namespace System is
                            // excluded, so a List<int> from System.Collections.Generic also counts
                            // as Nav.
                            propertyType = "Nav";
                            propertyTypes["Nav"]++;
                            entityProps[prop.Name] = "[Navigation Property - Skipped]";
                            continue;
                        }
                        
                        // Determine property classification based on attributes
                        if (prop.GetCustomAttribute<PrimaryKeyAttribute>() != null)
                        {
                            propertyType = "PK";
                            propertyTypes["PK"]++;
                        }
                        else if (prop.GetCustomAttribute<ForeignKeyAttribute>() != null)
                        {
                            propertyType = "FK";
                            propertyTypes["FK"]++;
                        }
                        else if (prop.GetCustomAttribute<DataPropertyAttribute>() != null)
                        {
                            propertyType = "Data";
                            propertyTypes["Data"]++;
                        }
                        else
                        {
                            // Property without specific attributes - categorize as Other
                            propertyTypes["Other"]++;
                        }
                        
                        // Safe property value access - never access navigation properties
                        try
                        {
                            // Value types, strings and classes in the System namespace are read
                            // through their getters here.
                            var value = prop.GetValue(entity);
                            valueString = SafeToString(value);
                        }
                        catch (Exception valEx)
                        {
                            valueString = $"[GetValue failed: {valEx.Message}]";
                        }
                        
                        entityProps[prop.Name] = valueString;
                    }
                    catch (Exception ex)
                    {
                        entityProps[prop.Name] = $"ERROR: {ex.Message}";
                        propertyTypes["Other"]++;
                    }
                }
                
                // Categories with a zero count are left out, as in "PK:1, Data:3".
                var summary = string.Join(", ", propertyTypes.Where(kv => kv.Value > 0).Select(kv => $"{kv.Key}:{kv.Value}"));
                var propertiesJson = JsonSerializer.Serialize(entityProps, new JsonSerializerOptions { WriteIndented = false });
                Logger.Info($"🏷️ [{opId}] PROPERTIES ({properties.Length} total, {summary}): {propertiesJson}");
            }
            catch (Exception ex)
            {
                Logger.Info($"❌ [{opId}] Could not log entity properties: {ex.Message}");
            }
        }

        private void LogEntityMetadata(object entity, int opId)
        {
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                // A session must have been set; before SetSession nothing is logged.
                if (_currentSession?.SessionFactory == null) return;
                
                var entityType = entity.GetType().FullName;
                // The lookup uses the runtime type's full name. When NHibernate has no metadata
                // under that name, nothing is logged.
                var metadata = _currentSession.SessionFactory.GetClassMetadata(entityType);
                
                if (metadata != null)
                {
                    // Extract relevant metadata information  
                    var metadataInfo = new {
                        EntityName = metadata.EntityName,
                        IdType = metadata.IdentifierType?.Name ?? "NULL",
                        IdPropertyName = metadata.IdentifierPropertyName ?? "NULL",
                        PropertyCount = metadata.PropertyNames?.Length ?? 0,
                        IsVersioned = metadata.IsVersioned,
                        IsMutable = metadata.IsMutable
                    };
                    
                    var metadataJson = JsonSerializer.Serialize(metadataInfo, new JsonSerializerOptions { WriteIndented = false });
                    Logger.Debug($"📋 [{opId}] METADATA: {metadataJson}");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log entity metadata: {ex.Message}");
            }
        }

        private void LogEntityState(object[] state, string[] propertyNames, NHibernate.Type.IType[] types, int opId, string stateType)
        {
            if (!Logger.IsInfoEnabled)
                return;
                
            try
            {
                if (state == null)
                {
                    Logger.Info($"📊 [{opId}] {stateType}: NULL");
                    return;
                }
                
                var stateInfo = new Dictionary<string, object?>();
                
                for (int i = 0; i < state.Length; i++)
                {
                    try
                    {
                        // When a name is missing for an index, it falls back to p0, p1 and so on.
                        var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : $"p{i}";
                        
                        if (state[i] != null)
                        {
                            stateInfo[propName] = SafeToString(state[i], 50);
                        }
                        else
                        {
                            stateInfo[propName] = null; // Keep null values as null in JSON
                        }
                    }
                    catch (Exception ex)
                    {
                        var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : $"p{i}";
                        stateInfo[propName] = $"ERROR: {ex.Message}";
                    }
                }
                
                var stateJson = JsonSerializer.Serialize(stateInfo, new JsonSerializerOptions { WriteIndented = false });
                Logger.Info($"📊 [{opId}] {stateType} ({state.Length}): {stateJson}");
            }
            catch (Exception ex)
            {
                Logger.Info($"❌ [{opId}] Could not log entity state: {ex.Message}");
            }
        }

        private void LogStateChanges(object[] previousState, object[] currentState, string[] propertyNames, int opId)
        {
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                if (previousState == null || currentState == null) return;
                
                var changes = new Dictionary<string, object>();
                
                // Only the indices present in both arrays are compared.
                for (int i = 0; i < Math.Min(previousState.Length, currentState.Length); i++)
                {
                    string previousValue = "NULL";
                    string currentValue = "NULL";
                    
                    // Safe conversion without triggering proxies or lazy loading
                    if (previousState[i] != null)
                    {
                        previousValue = SafeToString(previousState[i], 50) ?? "NULL";
                    }
                    if (currentState[i] != null)
                    {
                        currentValue = SafeToString(currentState[i], 50) ?? "NULL";
                    }
                    
                    var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : $"p{i}";
                    
                    // Only track actual changes to reduce noise
                    if (previousValue != currentValue)
                    {
                        // The comparison runs on truncated text. Values that differ only after the
                        // 50th character, or two proxies of the same type, count as unchanged.
                        changes[propName] = new { Previous = previousValue, Current = currentValue };
                    }
                }
                
                if (changes.Any())
                {
                    var changesJson = JsonSerializer.Serialize(changes, new JsonSerializerOptions { WriteIndented = false });
                    Logger.Debug($"🔄 [{opId}] CHANGES ({changes.Count}): {changesJson}");
                }
                else
                {
                    Logger.Debug($"🔄 [{opId}] CHANGES: None");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log state changes: {ex.Message}");
            }
        }

        private void LogEntityPostOperation(object? entity, int opId, string operation)
        {
            if (!Logger.IsDebugEnabled)
                return;
            
            try
            {
                if (entity != null)
                {
                    var currentId = GetEntityIdSafely(entity);
                    Logger.Debug($"🎯 [{opId}] POST-{operation}: Hash=0x{entity.GetHashCode():X8}, Id={currentId ?? "NULL"}");
                }
                else
                {
                    Logger.Debug($"🎯 [{opId}] POST-{operation}: NULL");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log post-operation details: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Tries Id, ID and then id, case-sensitively, and takes the first whose type is primitive,
        /// Guid, Guid? or string. A decimal or long? id is skipped and gives "Unknown".
        /// </summary>
        private object GetEntityIdSafely(object entity)
        {
            try
            {
                // Common ID property names to check
                string[] idPropertyNames = { "Id", "ID", "id" };
                
                foreach (var propName in idPropertyNames)
                {
                    var prop = entity.GetType().GetProperty(propName);
                    if (prop != null && (prop.PropertyType.IsPrimitive || prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?) || prop.PropertyType == typeof(string)))
                    {
                        return prop.GetValue(entity);
                    }
                }
                
                // No common ID property found
                return "Unknown";
            }
            catch
            {
                // An ambiguous property name or a failing getter ends up here, and the text keeps
                // the log line readable.
                return "Error";
            }
        }

        private void LogTransactionDetails(ITransaction? tx, int opId, string phase)
        {
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                if (tx == null)
                {
                    Logger.Debug($"💳 [{opId}] TRANSACTION ({phase}): NULL");
                    return;
                }
                
                Logger.Debug($"💳 [{opId}] TRANSACTION ({phase}): Hash=0x{tx.GetHashCode():X8}, Active={tx.IsActive}, Committed={tx.WasCommitted}, RolledBack={tx.WasRolledBack}");
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log transaction details: {ex.Message}");
            }
        }

        /// <summary>
        /// Simple, reliable stack trace logging using cross-platform .NET StackTrace.
        /// Handles cross-platform symbol resolution issues gracefully with lightweight approach.
        /// </summary>
        /// <param name="opId">Operation ID for correlation</param>
        /// <param name="operation">Operation name for context</param>
        /// <param name="depth">Maximum stack frames to capture (adjusted for core methods)</param>
        private void LogCallStack(int opId, string operation, int depth = 5)
        {
            // Use CallStackVerbosity setting directly
            bool shouldLog = false;
            // Only TransactionRollback, among the names passed in this class, counts as an error
            // operation.
            bool isErrorOperation = operation.Contains("Rollback") || operation.Contains("Exception");
            
            switch (CallStackVerbosity)
            {
                case CallStackVerbosity.Never:
                    // Never still logs error operations, exactly as OnErrorsOnly does.
                    shouldLog = isErrorOperation;
                    break;
                    
                case CallStackVerbosity.OnErrorsOnly:
                    shouldLog = isErrorOperation;
                    break;
                    
                case CallStackVerbosity.EntityOperations:
                    // Matching is exact against the names callers pass, so OnLoad and the
                    // transaction hooks are excluded.
                    shouldLog = isErrorOperation || operation == "OnSave" || operation == "OnFlushDirty" || operation == "OnDelete";
                    break;
                    
                case CallStackVerbosity.Always:
                    shouldLog = true;
                    break;
            }
            
            if (!shouldLog) return;
            
            // Additional check for debug mode - only show verbose operations if debug is enabled OR it's an error
            if (!isErrorOperation && !Logger.IsDebugEnabled) return;
            
            // Non-error stacks also require Debug to be enabled, while error stacks go out at
            // Error regardless.
            try
            {
                // Simple, lightweight stack trace - avoids cross-platform AV issues
                StackTrace stackTrace = null;
                StackFrame[] frames = null;
                
                // skipFrames 2 drops LogCallStack and the hook that called it, so the first frame
                // kept is the hook's caller. A depth of 3 then shows three callers.
                try
                {
                    // First attempt: try with file info (may fail on some platforms)
                    stackTrace = new StackTrace(skipFrames: 2, fNeedFileInfo: true);
                    frames = stackTrace.GetFrames();
                }
                catch (System.BadImageFormatException)
                {
                    // PDB symbol corruption - fallback to no file info
                    try
                    {
                        stackTrace = new StackTrace(skipFrames: 2, fNeedFileInfo: false);
                        frames = stackTrace.GetFrames();
                    }
                    catch (Exception fallbackEx)
                    {
                        Logger.Debug($"❌ [{opId}] Could not get stack trace: {fallbackEx.Message}");
                        return; // Give up cleanly
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"❌ [{opId}] Could not get stack trace with file info: {ex.Message}");
                    
                    // Fallback for any other issue - just basic stack without file info
                    try
                    {
                        stackTrace = new StackTrace(skipFrames: 2, fNeedFileInfo: false);
                        frames = stackTrace.GetFrames();
                    }
                    catch (Exception fallbackEx)
                    {
                        Logger.Debug($"❌ [{opId}] Could not get basic stack trace: {fallbackEx.Message}");
                        return; // Give up cleanly
                    }
                }
                
                // Log errors at Error level, normal operations at Debug level
                string logLevel = isErrorOperation ? "ERROR" : "DEBUG";
                
                // Build simple call flow manually for cleaner output
                var framesCount = Math.Min(frames?.Length ?? 0, depth);
                var callFlow = new List<string>();
                
                // At most depth frames are listed, and a null frame array gives an empty call
                // flow.
                for (int i = 0; i < framesCount; i++)
                {
                    try
                    {
                        var frame = frames[i];
                        var method = frame?.GetMethod();
                        if (method != null)
                        {
                            var className = method.DeclaringType?.Name ?? "Unknown";
                            var methodName = method.Name;
                            
                            // Add file and line info if available (but don't rely on it)
                            var fileName = "";
                            var lineNumber = 0;
                            try
                            {
                                fileName = frame?.GetFileName();
                                lineNumber = frame?.GetFileLineNumber() ?? 0;
                            }
                            catch
                            {
                                // Ignore file info failures - not critical
                            }
                            
                            var locationInfo = !string.IsNullOrEmpty(fileName) ? Path.GetFileName(fileName) : "";
                            // Line info needs both a file name and a positive line number, as in
                            // "Repo.Save(Repo.cs:42)". Otherwise only "Repo.Save" is shown.
                            var lineInfo = !string.IsNullOrEmpty(locationInfo) && lineNumber > 0 ? $"({locationInfo}:{lineNumber})" : "";
                            
                            callFlow.Add($"{className}.{methodName}{lineInfo}");
                        }
                        else
                        {
                            callFlow.Add("Unknown");
                        }
                    }
                    catch (Exception frameEx)
                    {
                        callFlow.Add($"FrameError:{frameEx.Message}");
                    }
                }
                
                var callFlowString = string.Join(" → ", callFlow);
                
                if (logLevel == "ERROR")
                {
                    Logger.Error($"📞 [{opId}] CALL STACK {operation}: {callFlowString}");
                }
                else
                {
                    Logger.Debug($"📞 [{opId}] CALL STACK {operation}: {callFlowString}");
                }
            }
            catch (Exception ex)
            {
                // Triple fallback - if all else fails, just log the operation without stack trace
                Logger.Debug($"❌ [{opId}] Could not log call stack: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs comprehensive environment details including .NET version, OS, culture settings, and memory usage.
        /// Helps diagnose environment-specific issues and performance characteristics.
        /// </summary>
        /// <param name="opId">Unique operation identifier for correlation.</param>
        private void LogEnvironmentDetails(int opId)
        {
            if (!Logger.IsDebugEnabled)
                return;
                
            try
            {
                // Memory is the working set in whole MiB, so 157286400 bytes / 1024 / 1024 gives
                // 150.
                Logger.Debug($"🌍 [{opId}] ENVIRONMENT: Machine={Environment.MachineName}, User={Environment.UserName}, OS={Environment.OSVersion}, CLR={Environment.Version}, Memory={Environment.WorkingSet / 1024 / 1024}MB, CPU={Environment.ProcessorCount}");
            }
            catch (Exception ex)
            {
                Logger.Debug($"❌ [{opId}] Could not log environment details: {ex.Message}");
            }
        }

        /// <summary>
        /// Comprehensive exception logging with full details for debugging and analysis.
        /// </summary>
        /// <param name="ex">The exception to log details for.</param>
        /// <param name="opId">Unique operation identifier for correlation.</param>
        /// <param name="operation">Name of the operation where the exception occurred.</param>
        /// <param name="context">Additional context information about the operation.</param>
        private void LogException(Exception ex, int opId, string operation, string context = "")
        {
            try
            {
                // This line is written before the IsErrorEnabled check, and NLog drops it itself
                // when Error is off.
                Logger.Error($"🔥 [{opId}] INTERCEPTOR EXCEPTION in {operation}");
                
                if (Logger.IsErrorEnabled)
                {
                    if (!string.IsNullOrEmpty(context))
                    {
                        Logger.Error($"    Context: {context}");
                    }
                    
                    // Basic exception information
                    Logger.Error($"    Exception Type: {ex.GetType().FullName}");
                    Logger.Error($"    Message: {ex.Message}");
                    Logger.Error($"    Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                    Logger.Error($"    Thread: {Thread.CurrentThread.ManagedThreadId}");
                    Logger.Error($"    HResult: 0x{ex.HResult:X8}");
                    
                    // Inner exception details
                    if (ex.InnerException != null)
                    {
                        Logger.Error($"    Inner Exception: {ex.InnerException.GetType().FullName}");
                        Logger.Error($"    Inner Message: {ex.InnerException.Message}");
                    }
                    
                    // Additional exception data
                    if (ex.Data.Count > 0)
                    {
                        Logger.Error($"    Exception Data:");
                        foreach (var key in ex.Data.Keys)
                        {
                            Logger.Error($"      {key}: {ex.Data[key]}");
                        }
                    }
                    
                    // Session state at time of error
                    LogSessionDetails(_currentSession, opId, "ERROR_STATE");
                    
                    // Full stack trace
                    Logger.Error($"    Stack Trace:");
                    // At most 20 stack lines are logged, numbered [00] to [19]. A missing trace
                    // logs none.
                    var stackLines = ex.StackTrace?.Split('\n') ?? new string[0];
                    for (int i = 0; i < Math.Min(stackLines.Length, 20); i++)
                    {
                        Logger.Error($"      [{i:D2}] {stackLines[i].Trim()}");
                    }
                }
            }
            catch (Exception logEx)
            {
                // If logging fails, at least try to log the critical info
                Logger.Error($"❌ [{opId}] Could not log exception details: {logEx.Message}");
            }
        }

        private int GetNextOperationId()
        {
            // Interlocked keeps ids distinct across threads, and past int.MaxValue they wrap to
            // int.MinValue.
            return Interlocked.Increment(ref _operationCounter);
        }
        
        private bool IsNHibernateProxy(object obj)
        {
            return obj is NHibernate.Proxy.INHibernateProxy;
        }
        
        /// <summary>
        /// Any type whose name starts with Persistent counts as a collection, in any namespace. So
        /// does any enumerable from an assembly whose name contains NHibernate.
        /// </summary>
        private bool IsNHibernateCollection(Type type)
        {
            // Check if it's an NHibernate collection wrapper
            return type.FullName?.StartsWith("NHibernate.Collection") == true ||
                   type.Name.StartsWith("Persistent") ||
                   (typeof(IEnumerable).IsAssignableFrom(type) && 
                    type != typeof(string) && 
                    type.Assembly.FullName?.Contains("NHibernate") == true);
        }
        
        /// <summary>
        /// Returns null for null, and callers show that as NULL or keep it as a JSON null.
        /// </summary>
        private string? SafeToString(object? obj, int maxLength = 50)
        {
            if (obj == null) return null;
            
            var objType = obj.GetType();
            
            // Check for NHibernate proxy
            if (IsNHibernateProxy(obj))
            {
                // NHibernate proxy classes derive from the entity class, so BaseType names the
                // entity without touching the proxy.
                var actualType = objType.BaseType ?? objType;
                return $"[Proxy:{actualType.Name}]";
            }
            
            // Check for NHibernate collections
            if (IsNHibernateCollection(objType))
            {
                // Only the first generic argument is shown, as in [Collection<Order>], and the
                // collection is never enumerated.
                if (objType.IsGenericType)
                {
                    var genericArgs = objType.GetGenericArguments();
                    var elementTypeName = genericArgs.Length > 0 ? genericArgs[0].Name : "Unknown";
                    return $"[Collection<{elementTypeName}>]";
                }
                return "[Collection]";
            }
            
            // Try to get string representation safely
            try
            {
                // With maxLength 50, a 60-character value becomes its first 50 characters plus
                // "...", 53 characters in all.
                var stringValue = obj.ToString();
                if (stringValue.Length > maxLength)
                    stringValue = stringValue.Substring(0, maxLength) + "...";
                return stringValue;
            }
            catch (Exception ex)
            {
                return $"[{objType.Name}: ToString() failed - {ex.Message}]";
            }
        }
        
        /// <summary>
        /// Get parameter logging verbosity from configuration with fallback defaults.
        /// </summary>
        private ParameterLoggingVerbosity GetParameterVerbosityFromConfig(ParameterLoggingVerbosity? parameterOverride)
        {
            // Method parameter takes precedence
            if (parameterOverride.HasValue)
            {
                return parameterOverride.Value;
            }
            
            // Load from configuration
            try
            {
                // Check for parameter verbosity configuration
                var parameterSetting = _configuration["SqlLoggingInterceptor:ParameterVerbosity"] ??
                                     _configuration["NHibernate:SqlLogging:ParameterVerbosity"] ??
                                     _configuration["Logging:SqlInterceptor:ParameterVerbosity"];
                                     
                // The first key with a non-null value wins, even when that value is empty. An
                // empty value then falls to the default without trying the later keys.
                if (!string.IsNullOrEmpty(parameterSetting))
                {
                    // Parsing is case-insensitive and also accepts numeric text, including numbers
                    // that name no member. Such a value matches no case in the switches below, so
                    // no parameters are logged.
                    if (Enum.TryParse<ParameterLoggingVerbosity>(parameterSetting, true, out var result))
                    {
                        Logger.Info($"🔧 Parameter verbosity loaded from configuration: {result} (Config value: '{parameterSetting}')");
                        return result;
                    }
                    Logger.Warn($"🔧 Invalid parameter verbosity in configuration: '{parameterSetting}'. Valid values: {string.Join(", ", Enum.GetNames(typeof(ParameterLoggingVerbosity)))}. Using default: OnErrorsOnly");
                }
                else
                {
                    Logger.Debug($"🔧 No parameter verbosity configuration found. Using default: OnErrorsOnly");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"🔧 Error reading parameter verbosity from configuration: {ex.Message}. Using default: OnErrorsOnly");
            }
            
            return ParameterLoggingVerbosity.OnErrorsOnly; // Safe default
        }
        
        /// <summary>
        /// Get call stack logging verbosity from configuration with fallback defaults.
        /// </summary>
        private CallStackVerbosity GetCallStackVerbosityFromConfig(CallStackVerbosity? callStackOverride)
        {
            // Method parameter takes precedence
            if (callStackOverride.HasValue)
            {
                return callStackOverride.Value;
            }
            
            // Load from configuration
            try
            {
                // Check for call stack verbosity configuration
                var callStackSetting = _configuration["SqlLoggingInterceptor:CallStackVerbosity"] ??
                                     _configuration["NHibernate:SqlLogging:CallStackVerbosity"] ??
                                     _configuration["Logging:SqlInterceptor:CallStackVerbosity"];
                                     
                if (!string.IsNullOrEmpty(callStackSetting))
                {
                    // The same lookup rules apply as for parameter verbosity. An undefined numeric
                    // value matches no case in LogCallStack, so no stack is logged, not even on
                    // rollback.
                    if (Enum.TryParse<CallStackVerbosity>(callStackSetting, true, out var result))
                    {
                        Logger.Info($"🔧 Call stack verbosity loaded from configuration: {result} (Config value: '{callStackSetting}')");
                        return result;
                    }
                    Logger.Warn($"🔧 Invalid call stack verbosity in configuration: '{callStackSetting}'. Valid values: {string.Join(", ", Enum.GetNames(typeof(CallStackVerbosity)))}. Using default: OnErrorsOnly");
                }
                else
                {
                    Logger.Debug($"🔧 No call stack verbosity configuration found. Using default: OnErrorsOnly");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"🔧 Error reading call stack verbosity from configuration: {ex.Message}. Using default: OnErrorsOnly");
            }
            
            return CallStackVerbosity.OnErrorsOnly; // Safe default
        }

        private string GetEntityInfo(object? entity, object? id)
        {
            if (entity == null) return "NULL";
            
            try
            {
                return $"{entity.GetType().Name}(Id:{id}, Hash:0x{entity.GetHashCode():X8})";
            }
            catch
            {
                return "EntityInfoError";
            }
        }

        private string GetTransactionInfo(ITransaction? tx)
        {
            if (tx == null) return "NULL";
            
            try
            {
                return $"Tx(Hash:0x{tx.GetHashCode():X8}, Active:{tx.IsActive})";
            }
            catch
            {
                return "TransactionInfoError";
            }
        }

        /// <summary>
        /// Built from names only. An entity Order with properties Id, Name and Total gives "INSERT
        /// INTO Orders (Name, Total) VALUES (?, ?)". The mapped table, the column names and the id
        /// property are not consulted.
        /// </summary>
        private string GenerateExpectedSql(string operation, string entityName, string[] propertyNames)
        {
            try
            {
                // Simple heuristic for table name
                var tableName = entityName + "s"; // Common pluralization
                
                switch (operation.ToUpper())
                {
                    case "INSERT":
                        if (propertyNames != null && propertyNames.Length > 0)
                        {
                            var columns = string.Join(", ", propertyNames.Where(p => p != "Id"));
                            var parameters = string.Join(", ", propertyNames.Where(p => p != "Id").Select((_, i) => "?"));
                            return $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";
                        }
                        return $"INSERT INTO {tableName} (...) VALUES (...)";
                        
                    case "UPDATE":
                        if (propertyNames != null && propertyNames.Length > 0)
                        {
                            var setClause = string.Join(", ", propertyNames.Where(p => p != "Id").Select(p => $"{p} = ?"));
                            return $"UPDATE {tableName} SET {setClause} WHERE Id = ?";
                        }
                        return $"UPDATE {tableName} SET ... WHERE Id = ?";
                        
                    case "DELETE":
                        return $"DELETE FROM {tableName} WHERE Id = ?";
                        
                    default:
                        return $"{operation} on {tableName}";
                }
            }
            catch (Exception ex)
            {
                return $"Error generating expected SQL: {ex.Message}";
            }
        }

        private string FormatParametersForError(object[] state, string[] propertyNames, NHibernate.Type.IType[] types)
        {
            if (state == null) return "";
            
            try
            {
                var result = new System.Text.StringBuilder();
                for (int i = 0; i < state.Length; i++)
                {
                    var value = state[i]?.ToString() ?? "NULL";
                    var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : "Unknown";
                    var typeName = types != null && i < types.Length ? types[i]?.Name : "Unknown";
                    
                    if (i > 0) result.AppendLine();
                    result.Append($"@p{i} = '{value}' [Type: {typeName}]");
                }
                return result.ToString();
            }
            catch (Exception ex)
            {
                return $"Error formatting parameters: {ex.Message}";
            }
        }

        /// <summary>
        /// Matches are case-sensitive and need a space on each side. Lowercase keywords and a
        /// keyword at the very start stay on their line.
        /// </summary>
        private string FormatSqlForError(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return "NULL";
            
            try
            {
                // Basic SQL formatting for better readability in error messages
                return sql.Replace(" INSERT ", "\n    INSERT ")
                         .Replace(" INTO ", "\n        INTO\n            ")
                         .Replace(" VALUES ", "\n        VALUES ")
                         .Replace(" SELECT ", "\n    SELECT ")
                         .Replace(" FROM ", "\n        FROM ")
                         .Replace(" WHERE ", "\n        WHERE ")
                         .Replace(" UPDATE ", "\n    UPDATE ")
                         .Replace(" SET ", "\n        SET ")
                         .Replace(" DELETE ", "\n    DELETE ")
                         .Replace("; select", ";\n    select")
                         .Trim();
            }
            catch (Exception ex)
            {
                return $"SQL formatting error: {ex.Message}";
            }
        }

        /// <summary>
        /// Counts every '?' character, the same way LogSqlDetails does.
        /// </summary>
        private int CountSqlParameters(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return 0;
            
            try
            {
                // Count parameter placeholders (??? for NHibernate)
                return sql.Split('?').Length - 1;
            }
            catch
            {
                return 0;
            }
        }

        private string ExtractEntityInfoFromSql(string sql, string operation)
        {
            if (string.IsNullOrEmpty(sql)) return "Unknown";
            
            try
            {
                sql = sql.Trim();
                
                switch (operation.ToUpper())
                {
                    case "INSERT":
                        // Extract table name from INSERT INTO [schema].[table] (...)
                        var insertMatch = System.Text.RegularExpressions.Regex.Match(sql, @"INSERT\s+INTO\s+(?:\[?(\w+)\]?\.)?\[?(\w+)\]?", 
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // Group 1 is an optional schema and group 2 is the table, with brackets
                        // falling outside \w. "INSERT INTO [dbo].[Orders] (...)" gives dbo.Orders,
                        // and a three-part name gives only its first two parts.
                        if (insertMatch.Success)
                        {
                            var schema = insertMatch.Groups[1].Value;
                            var table = insertMatch.Groups[2].Value;
                            return string.IsNullOrEmpty(schema) ? table : $"{schema}.{table}";
                        }
                        break;
                        
                    case "UPDATE":
                        // Extract table name from UPDATE [schema].[table] SET ...
                        var updateMatch = System.Text.RegularExpressions.Regex.Match(sql, @"UPDATE\s+(?:\[?(\w+)\]?\.)?\[?(\w+)\]?", 
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (updateMatch.Success)
                        {
                            var schema = updateMatch.Groups[1].Value;
                            var table = updateMatch.Groups[2].Value;
                            return string.IsNullOrEmpty(schema) ? table : $"{schema}.{table}";
                        }
                        break;
                        
                    case "DELETE":
                        // Extract table name from DELETE FROM [schema].[table] WHERE ...
                        var deleteMatch = System.Text.RegularExpressions.Regex.Match(sql, @"DELETE\s+FROM\s+(?:\[?(\w+)\]?\.)?\[?(\w+)\]?", 
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (deleteMatch.Success)
                        {
                            var schema = deleteMatch.Groups[1].Value;
                            var table = deleteMatch.Groups[2].Value;
                            return string.IsNullOrEmpty(schema) ? table : $"{schema}.{table}";
                        }
                        break;
                }
                
                return $"Unknown {operation} target";
            }
            catch (Exception ex)
            {
                return $"SQL parsing error: {ex.Message}";
            }
        }

        /// <summary>
        /// Whether the entity's values may be logged for the operation: the choice that LogParametersIfConfigured makes
        /// for its PARAMETERS line, so that ParameterVerbosity governs the state, property and change lines too.
        /// </summary>
        private bool ShouldLogValues(string operation)
        {
            return ParameterVerbosity == ParameterLoggingVerbosity.Always ||
                   (ParameterVerbosity == ParameterLoggingVerbosity.EntityOperations &&
                    (operation == "SAVE" || operation == "UPDATE" || operation == "DELETE"));
        }

        private void LogParametersIfConfigured(object[] state, string[] propertyNames, NHibernate.Type.IType[] types, int opId, string operation)
        {
            try
            {
                // Check if parameter logging is enabled based on current verbosity setting
                bool shouldLogParameters = false;
                
                // Never and OnErrorsOnly behave alike here. An undefined enum value matches no
                // case and leaves logging off.
                switch (ParameterVerbosity)
                {
                    case ParameterLoggingVerbosity.Never:
                        shouldLogParameters = false;
                        break;
                    case ParameterLoggingVerbosity.OnErrorsOnly:
                        shouldLogParameters = false; // Parameters only shown in error context
                        break;
                    case ParameterLoggingVerbosity.EntityOperations:
                        shouldLogParameters = operation == "SAVE" || operation == "UPDATE" || operation == "DELETE";
                        break;
                    case ParameterLoggingVerbosity.Always:
                        shouldLogParameters = true;
                        break;
                }
                
                if (!shouldLogParameters)
                    return;
                    
                if (!Logger.IsInfoEnabled)
                    return;
                
                if (state == null)
                {
                    Logger.Info($"🔢 [{opId}] PARAMETERS ({operation}): NULL");
                    return;
                }
                
                var parameterInfo = new List<string>();
                for (int i = 0; i < state.Length; i++)
                {
                    try
                    {
                        var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : $"p{i}";
                        var typeName = types != null && i < types.Length ? types[i]?.Name ?? "Unknown" : "Unknown";
                        var value = "NULL";
                        
                        if (state[i] != null)
                        {
                            // Safe conversion - avoid triggering proxy loading for NHibernate proxies
                            if (IsNHibernateProxy(state[i]))
                            {
                                value = "[Proxy]";
                            }
                            else if (IsNHibernateCollection(state[i].GetType()))
                            {
                                value = "[Collection]";
                            }
                            else
                            {
                                try
                                {
                                    value = state[i].ToString();
                                    // The value is truncated to 100 characters before quotes are
                                    // doubled. O'Brien therefore logs as 'O''Brien', and a long
                                    // value can exceed 103 characters.
                                    if (value.Length > 100) value = value.Substring(0, 100) + "...";
                                    // Escape single quotes for safe logging
                                    value = value.Replace("'", "''");
                                }
                                catch (Exception toStringEx)
                                {
                                    value = $"[ToString() failed: {toStringEx.Message}]";
                                }
                            }
                        }
                        
                        // Entries are named by property rather than by position, as in "@Name =
                        // 'x' [Type: String]".
                        parameterInfo.Add($"@{propName} = '{value}' [Type: {typeName}]");
                    }
                    catch (Exception ex)
                    {
                        var propName = propertyNames != null && i < propertyNames.Length ? propertyNames[i] : $"p{i}";
                        parameterInfo.Add($"@{propName} = ERROR: {ex.Message}");
                    }
                }
                
                Logger.Info($"🔢 [{opId}] PARAMETERS ({operation}, {parameterInfo.Count}): {string.Join(", ", parameterInfo)}");
            }
            catch (Exception ex)
            {
                Logger.Info($"❌ [{opId}] Could not log parameters: {ex.Message}");
            }
        }
    }
}
