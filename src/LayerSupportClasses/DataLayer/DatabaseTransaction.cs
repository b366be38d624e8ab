using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.ORMSupportClasses;
using NLog;
using System.Data;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Collections;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    /// <summary>
    /// A Transaction object used by databased providers or clients - provides the mechanism and functions for data providers to join a transaction and manage different providers data in a single transaction
    /// </summary>
    public class DatabaseTransaction : IClientTransaction, IDataProviderTransaction, IParameterisedTransaction
    {
        #region private methods

        protected IServiceProvider _serviceProvider;
        private readonly IDataTransactionAdapter _dataTransactionAdapter;
        private readonly ILogEngine _logEngine;

        private static readonly Logger techLogger = LogManager.GetCurrentClassLogger();

        private Dictionary<string, object> _Parameters;

        //participant lambda methods for OnBeforeCommit and OnBeforeRollback
        private HashSet<Action> OnBeforeCommit = new HashSet<Action>();
        /// <summary>
        /// HashSet stops the same delegate instance being registered twice, but a new lambda is a
        /// new instance on each call, and no run order is promised.
        /// </summary>
        private HashSet<Action> OnBeforeRollback = new HashSet<Action>();
        private HashSet<Func<Task>> OnBeforeCommitAsync = new HashSet<Func<Task>>();
        private HashSet<Func<Task>> OnBeforeRollbackAsync = new HashSet<Func<Task>>();

        //participants in the current transaction
        private Dictionary<string, TransactionParticipant> _participants = new Dictionary<string, TransactionParticipant>();

        //transaction trace
        private List<string> _trace = new List<string>();

        /// <summary>
        /// Set while commit or rollback runs its callbacks and ends the transaction. Join and Leave
        /// return early while it is set, so callbacks that join or leave do not change the
        /// participant count. ResetAsync clears it.
        /// </summary>
        bool _transactionIsCompleting;

        public DatabaseTransaction(IServiceProvider serviceProvider, ILogEngine logEngine, IDataTransactionAdapter dataTransactionAdapter)
        {
            _serviceProvider = serviceProvider;
            _logEngine = logEngine;
            _dataTransactionAdapter = dataTransactionAdapter;
        }

        /// <summary>
        /// A new id is assigned each time a transaction starts; it keeps the last value after the
        /// transaction ends.
        /// </summary>
        public Guid TransactionId { get; private set; }

        public Dictionary<string, object> Parameters
        {
            get { return _Parameters; }
        }

        /// <summary>
        /// Returns false only when there are no parameters or the key is absent. A stored value
        /// that Convert.ChangeType cannot turn into T throws rather than returning false.
        /// </summary>
        public bool GetTransactionParameter<T>(string key, out T t)
        {
            t = default(T);
            if (Parameters == null)
                return false;
            if (!Parameters.ContainsKey(key))
                return false;
            t = (T)Convert.ChangeType(Parameters[key], typeof(T));
            return true;
        }

        /// <summary>
        /// A missing key counts as false.
        /// </summary>
        public bool IsTransactionParameterSet(string key)
        {
            bool value;
            if (GetTransactionParameter<bool>(key, out value))
                return value;
            return false;
        }

        /// <summary>
        /// Guards the test-and-set of _lockOwned, so only one flow at a time decides whether it
        /// must wait on _transactionSemaphore.
        /// </summary>
        private SemaphoreSlim _lockCheckSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Marks that the current async flow already holds _transactionSemaphore. SemaphoreSlim is
        /// not reentrant, so without this a nested call, such as LeaveAsync into CommitAsync into
        /// RollbackAsync, would wait on itself forever. The value flows into awaited callees but is
        /// restored for the caller on return. Being static, it is shared by every instance.
        /// </summary>
        private static AsyncLocal<bool> _lockOwned = new AsyncLocal<bool>();

        /// <summary>
        /// Serialises Join, Leave, Commit and Rollback on this instance.
        /// </summary>
        private SemaphoreSlim _transactionSemaphore = new SemaphoreSlim(1, 1);


        #endregion

        #region public properties

        /// <summary>
        /// Transaction participants
        /// </summary>
        public IEnumerable<TransactionParticipant> Participants
        {
            get
            {
                return _participants.Values;
            }
        }

        public IEnumerable<string> Trace
        {
            get
            {
                return _trace;
            }
        }

        public IDataTransactionAdapter DataAccessAdapter
        {
            get
            {
                // The adapter lives in the parameters, so once ResetAsync drops them this is null
                // and IsTransactionInProgress reads false.
                return (Parameters != null && Parameters.ContainsKey(ParameterKeys.DataAccessAdapter)) ?
                    Parameters[ParameterKeys.DataAccessAdapter] as IDataTransactionAdapter : null;
            }
        }

        public bool IsTransactionInProgress
        {
            get
            {
                IDataTransactionAdapter dataAccessAdapter = DataAccessAdapter;
                return (dataAccessAdapter != null ? dataAccessAdapter.IsTransactionInProgress : false);
            }
        }

        #endregion

        /// <summary>
        /// Joins with whatever parameters are current, creating them on the first join, and returns
        /// that dictionary so the caller shares it.
        /// </summary>
        public async Task<Dictionary<string, object>> JoinAsync(string name, TransactionParticipant caller = null,
            Action onBeforeCommit = null, Action onBeforeRollback = null,
            Func<Task> onBeforeCommitAsync = null, Func<Task> onBeforeRollbackAsync = null,
            IsolationLevel isolationLevel = IsolationLevel.ReadCommitted
            )
        {
            await JoinAsync(null, name, caller, onBeforeCommit, onBeforeRollback,
                onBeforeCommitAsync, onBeforeRollbackAsync,
                isolationLevel);

            return _Parameters;
        }

        public async Task JoinAsync(Dictionary<string, object> parameters,
            string name, TransactionParticipant caller = null,
            Action onBeforeCommit = null, Action onBeforeRollback = null,
            Func<Task> onBeforeCommitAsync = null, Func<Task> onBeforeRollbackAsync = null,
            IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {

            // Only the outermost call on a flow waits on _transactionSemaphore; nested calls see
            // _lockOwned and run under the lock already held. acquired records which case applies,
            // so the finally releases only what this call took.
            await _lockCheckSemaphore.WaitAsync();
            bool acquired = false;
            if (!_lockOwned.Value)
            {
                _lockOwned.Value = true;
                _lockCheckSemaphore.Release();
                await _transactionSemaphore.WaitAsync();
                acquired = true;
            }
            else
            {
                _lockCheckSemaphore.Release();
            }
            try
            {
                //if currently in the process of committing or aborting this 
                //transaction then do not join this one
                if (_transactionIsCompleting)
                    return;

                #region Preliminary business logic checking
                //parameters are already set to the existing parameter object
                //the are no new parameters to join
                if ((_Parameters == null) && (parameters == null))
                    parameters = _Parameters = new Dictionary<string, object>();
                //new parameters have been supplied but are not the same as the
                //existing parameters
                else if (parameters == null)
                    parameters = _Parameters;

                // Reference comparison: a different dictionary instance counts as new parameters
                // even if its contents match.
                if (parameters != _Parameters)
                {
                    //new parameters rather than existing ones, make sure this is 
                    //not an accidental replacement of parameters
                    //while a transaction is in progress.

                    var adapter = DataAccessAdapter;
                    // Replacement is only allowed between transactions. While one is in progress,
                    // an empty dictionary leaves the current parameters in place, and the join
                    // below counts against them.
                    if ((adapter == null) || (!adapter.IsTransactionInProgress))
                    {
                        //Join is used to start different transactions serially on the same
                        //thread
                        _Parameters = parameters;
                    }
                    else
                    {
                        //caller is trying to start a transaction while a transaction is in
                        //progress, to detect most likely programming error stop and raise an
                        //exception

                        if ((parameters == null) || (!parameters.Any()))
                        {
                            //this is to allow GEEN script to be processed which is passed as out of transaction
                            //escapes transaction (or re-enters transaction context)
                        }
                        else
                        {
                            // Rolls back on the adapter directly, so no before-rollback callbacks
                            // run; ResetAsync then discards them and the parameters before the
                            // throw.
                            adapter.Rollback();
                            await ResetAsync(EnumTransactionResult.Rollback);
                            throw new GOServerException("badTransaction", "Attempt to start a new transaction / or out-of-transaction (on same thread) " +
                                "before last transaction was committed or rolled back");
                        }
                    }
                }
                #endregion

                #region Connect transaction
                // The first join stores the injected adapter in the parameters; later joins on the
                // same parameters find it there.
                var dataTransactionAdapter = DataAccessAdapter;
                if (dataTransactionAdapter == null)
                {
                    dataTransactionAdapter = _dataTransactionAdapter;

                    _Parameters[ParameterKeys.DataAccessAdapter] = _dataTransactionAdapter;
                }

                // Only the first join starts a transaction, with its isolation level and name;
                // nested joins just add to the count.
                bool startNewTransaction = !dataTransactionAdapter.IsTransactionInProgress;

                if (startNewTransaction)
                {
                    dataTransactionAdapter.StartTransaction(isolationLevel, name);
                    await AuditStartTransactionAsync();

                    //we are starting a new transaction so clear participants
                    _participants.Clear();
                    // Replaced rather than cleared, so a Trace sequence read earlier keeps the
                    // previous transaction's entries.
                    _trace = new List<string>();

                    TraceLog("START: Transaction " + name + " begins");
                }

                // Counts joins, not distinct participants: three joins give 3, and only the Leave
                // that brings it to 0 commits or rolls back.
                if (!Parameters.ContainsKey(ParameterKeys.TransactionParticipantCount))
                {
                    Parameters.Add(ParameterKeys.TransactionParticipantCount, 1);
                }
                else
                {
                    Parameters[ParameterKeys.TransactionParticipantCount] = ((int)Parameters[ParameterKeys.TransactionParticipantCount]) + 1;
                }

                //add participant to participant list
                AddParticipant(name, caller);

                //only add unique actions
                if (onBeforeCommit != null)
                    OnBeforeCommit.Add(onBeforeCommit);

                //only add unique actions
                if (onBeforeRollback != null)
                    OnBeforeRollback.Add(onBeforeRollback);

                //only add unique actions
                if (onBeforeCommitAsync != null)
                    OnBeforeCommitAsync.Add(onBeforeCommitAsync);

                //only add unique actions
                if (onBeforeRollbackAsync != null)
                    OnBeforeRollbackAsync.Add(onBeforeRollbackAsync);

            }
            finally
            {
                // Release only if this call took the semaphore; nested calls leave it to the
                // outermost one.
                if (acquired)
                {
                    _lockOwned.Value = false;
                    _transactionSemaphore.Release();
                }
            }

            #endregion
        }

        /// <summary>
        /// Inner participants only log a passed exception. The last one to leave rolls back with
        /// it, and it propagates to that caller.
        /// </summary>
        public async Task LeaveAsync(Exception exception = null, TransactionParticipant caller = null)
        {
            await _lockCheckSemaphore.WaitAsync();
            bool acquired = false;
            if (!_lockOwned.Value)
            {
                _lockOwned.Value = true;
                _lockCheckSemaphore.Release();
                await _transactionSemaphore.WaitAsync();
                acquired = true;
            }
            else
            {
                _lockCheckSemaphore.Release();
            }
            try
            {

                //if currently in the process of committing or aborting this 
                //transaction then do nothing
                if (_transactionIsCompleting)
                    return;

                var adapter = DataAccessAdapter;
                if (adapter == null)
                {
                    //no transaction was in progress
                    return;
                }

                //if no transaction counter is available then it must not be managed by this
                //transaction provider, but by another one, so exit
                if (!_Parameters.ContainsKey(ParameterKeys.TransactionParticipantCount))
                {
                    if (adapter.IsTransactionInProgress)
                    {
                        // RollbackAsync rethrows the exception it is given, so Leave throws here;
                        // the return below is reached only when no transaction is in progress.
                        await RollbackAsync(new GOServerException("leaveTransactionFailed", "LeaveTransaction - no participants remaining to leave"));
                    }
                    return;
                }

                // Example: a count of 2 gives 1, so the transaction stays open; a count of 1 gives
                // 0 and the transaction ends here.
                int numRemainingTransactionParticipants = (int)Parameters[ParameterKeys.TransactionParticipantCount] - 1;

                //check if there are participants remaining in transaction
                if (numRemainingTransactionParticipants > 0)
                {
                    //reduce the particpant count 
                    _Parameters[ParameterKeys.TransactionParticipantCount] = numRemainingTransactionParticipants;

                    //remove the current participant
                    RemoveParticipant(caller);

                    //if there has been an exception since this transaction participant has joined the transaction - output the error to the log
                    //but do not roll back the entire transaction
                    if (exception != null)
                    {
                        //unable to run transaction : outer transaction in progress so no rollback done

                        await _logEngine.LogErrorAsync(string.Format("Unable to run {0} : outer transaction in progress so no rollback done",
                            adapter.TransactionName),
                            exception.StackTrace, "DatabaseDataProviderTransaction.Leave");
                    }
                }
                else
                {
                    //there are no other transaction participants - set the counter to zero incase we are not transaction owner
                    _Parameters[ParameterKeys.TransactionParticipantCount] = 0;

                    //remove the current participant
                    RemoveParticipant(caller);

                    //only rollback or commit if transaction is in progress
                    if (adapter.IsTransactionInProgress)
                    {
                        //if an exception occurrred - unravel the transaction
                        if (exception != null)
                        {

                            //unravel transaction
                            await RollbackAsync(exception);

                        }
                        //otherwise commit normally
                        else
                        {
                            // Runs under the lock this flow already holds. A failing commit is
                            // turned into a rollback that rethrows the failure to this caller.
                            await CommitAsync();

                        }
                    }

                    //if an exception is provided to Leave, this means that normal transaction 
                    //execution has stopped and was not handled, so rethrow the 
                    //exception to prompt client to correctly deal with abnormal execution
                    if (exception != null)
                    {
                        // Reached only when no transaction was in progress, because RollbackAsync
                        // already rethrows the exception.
                        throw exception;
                    }
                }
            }
            finally
            {
                if (acquired)
                {
                    _lockOwned.Value = false;
                    _transactionSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Immediately rolls back the transaction, LeaveAsync should not be called afterwards (for the transaction)
        /// </summary>
        /// <returns></returns>
        public async Task AbortAsync()
        {

            // Rolls back on the adapter directly: before-rollback callbacks do not run, and
            // ResetAsync discards them along with the parameters.
            var adapter = DataAccessAdapter;

            if ((adapter != null) && (adapter.IsTransactionInProgress))
            {
                adapter.Rollback();
                TraceLog("ABORT: Transaction " + adapter.TransactionName + " was rolled back (aborted)");

                await ResetAsync(EnumTransactionResult.Abort);
            }
        }

        /// <summary>
        /// Rethrows a non-null exception on every path, including when nothing is rolled back.
        /// </summary>
        private async Task RollbackAsync(Exception exception)
        {

            await _lockCheckSemaphore.WaitAsync();
            bool acquired = false;
            if (!_lockOwned.Value)
            {
                _lockOwned.Value = true;
                _lockCheckSemaphore.Release();
                await _transactionSemaphore.WaitAsync();
                acquired = true;
            }
            else
            {
                _lockCheckSemaphore.Release();
            }
            try
            {
                var adapter = DataAccessAdapter;
                if (adapter == null)
                {
                    //no transaction in progress; the exception of a commit that failed still goes back to the caller
                    if (exception != null)
                        throw exception;
                    return;
                }

                // The TransactionCommitLockedOut key blocks both commit and rollback while it is
                // present.
                if (!adapter.IsTransactionInProgress || _Parameters.ContainsKey(ParameterKeys.TransactionCommitLockedOut))
                {
                    //This transaction has already been rolled back by an enclosing 
                    //rollback attempt, or is locked out; a commit that failed once the
                    //transaction had ended still ends it here, and the exception goes back to the caller

                    TraceLog("Rollback locked out (TransactionCommitLockedOut), returning without rolling back");
                    // Covers a commit whose failure came after the adapter ended the transaction:
                    // state is still reset, so the next Join starts fresh.
                    if (_transactionIsCompleting && !adapter.IsTransactionInProgress)
                        await ResetAsync(EnumTransactionResult.Rollback);
                    if (exception != null)
                        throw exception;
                    return;
                }

                // Set before the callbacks so any Join or Leave they make returns early.
                _transactionIsCompleting = true;

                //if some before rollback actions are running and an exception occurs while they are running, 
                //don't allow the outermost clause to restart the before rollback events
                try
                {

                    //perform before rollback actions (e.g. remove files, etc)
                    foreach (var onBeforeRollbackAction in OnBeforeRollback)
                    {
                        // A throw from any callback skips the remaining ones, including all async
                        // callbacks, but the rollback still goes ahead.
                        onBeforeRollbackAction();
                    }

                    //perform before rollback actions (e.g. remove files, etc)
                    foreach (var onBeforeRollbackAsyncAction in OnBeforeRollbackAsync)
                    {
                        await onBeforeRollbackAsyncAction();
                    }
                }
                catch
                {
                    //any logging should already be taken care of at the point where the initial exception was generated
                    //continue on with the rollback 
                }

                TraceLog("ROLLBACK: Transaction " + adapter.TransactionName + " is about to be rolled back");

                // Kept for the error log written after the reset.
                string name = adapter.TransactionName;
                adapter.Rollback();

                TraceLog("ROLLBACK: Transaction " + adapter.TransactionName + " was rolled back");

                // Reset before logging and rethrowing so the instance is clear even though the
                // exception propagates.
                await ResetAsync(EnumTransactionResult.Rollback);

                //if a rollback has been called becase of an exception then retrow the exception causing rollback
                if (exception != null)
                {
                    await _logEngine.LogErrorAsync(string.Format("Unable to run {0} : Transaction has been rolled back",
                        name),
                        exception.StackTrace, "DatabaseDataProviderTransaction.Rollback");

                    throw exception;
                }
            }
            finally
            {
                if (acquired)
                {
                    _lockOwned.Value = false;
                    _transactionSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Does nothing without a transaction in progress or while TransactionCommitLockedOut is
        /// set. Any throw from a callback, the audit or the commit itself leads to a rollback,
        /// which rethrows it.
        /// </summary>
        public async Task CommitAsync()
        {
            await _lockCheckSemaphore.WaitAsync();
            bool acquired = false;
            if (!_lockOwned.Value)
            {
                _lockOwned.Value = true;
                _lockCheckSemaphore.Release();
                await _transactionSemaphore.WaitAsync();
                acquired = true;
            }
            else
            {
                _lockCheckSemaphore.Release();
            }
            try
            {
                var adapter = DataAccessAdapter;
                if (adapter == null)
                {
                    //nothing to commit
                    return;
                }
                try
                {
                    if (adapter.IsTransactionInProgress && !_Parameters.ContainsKey(ParameterKeys.TransactionCommitLockedOut))
                    {
                        // Stays set if anything below throws, so RollbackAsync sees a completing
                        // transaction.
                        _transactionIsCompleting = true;

                        foreach (var onBeforeCommitAction in OnBeforeCommit)
                        {
                            onBeforeCommitAction();
                        }

                        foreach (var onBeforeCommitAsyncAction in OnBeforeCommitAsync)
                        {
                            await onBeforeCommitAsyncAction();
                        }

                        // Runs before the commit so an audit failure still rolls the transaction
                        // back.
                        await AuditOnBeforeCommitTransactionAsync();

                        TraceLog("COMMIT: Transaction " + adapter.TransactionName + " is about to be committed");

                        adapter.Commit();

                        TraceLog("COMMIT: Transaction " + adapter.TransactionName + " was committed");

                        await ResetAsync(EnumTransactionResult.Commit);
                    }
                }
                catch (Exception e)
                {
                    TraceLog("COMMIT: Transaction " + adapter.TransactionName + " Commit() failed, doing Rollback(). See application log for full transaction trace.");

                    DumpTraceToLog();

                    // Runs under the lock this call holds, and rethrows e.
                    await RollbackAsync(e);
                }
            }
            finally
            {
                if (acquired)
                {
                    _lockOwned.Value = false;
                    _transactionSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Audits first, while the parameters still hold the transaction id and adapter.
        /// </summary>
        private async Task ResetAsync(EnumTransactionResult outcome)
        {
            //end audit of transaction
            await AuditEndTransactionAsync(outcome);

            _transactionIsCompleting = false;
            OnBeforeRollback.Clear();
            OnBeforeCommit.Clear();
            OnBeforeRollbackAsync.Clear();
            OnBeforeCommitAsync.Clear();

            // The dictionary may be shared with callers, so the transaction keys are removed from
            // it before this instance lets go; the next Join then creates a fresh dictionary.
            // Participants are not cleared here.
            _Parameters.Remove(ParameterKeys.TransactionParticipantCount);
            _Parameters.Remove(ParameterKeys.DataAccessAdapter);
            _Parameters.Remove(ParameterKeys.TransactionId);

            _Parameters = null;
        }

        /// <summary>
        /// A repeated caller Id is logged but not added again, although the join count was already
        /// raised.
        /// </summary>
        private void AddParticipant(string name, TransactionParticipant caller)
        {
            if (caller == null)
            {
                TraceLog("JOIN: (anonymous object) (" + name + "), participant count = " + Parameters[ParameterKeys.TransactionParticipantCount]);
            }
            else
            {
                var objectDesc = caller.ToString();

                if (_participants.ContainsKey(caller.Id))
                {
                    TraceLog("WARNING: Attempt to join the current transaction more than once without having left it first. Object was " + objectDesc);
                }
                else
                {
                    _participants.Add(caller.Id, caller);
                    TraceLog("JOIN: " + objectDesc + ", participant count = " + Parameters[ParameterKeys.TransactionParticipantCount]);
                }
            }
        }

        private void RemoveParticipant(TransactionParticipant caller)
        {
            if (caller == null)
            {
                TraceLog("LEAVE: (anonymous object), participant count = " + Parameters[ParameterKeys.TransactionParticipantCount]);
            }
            else
            {
                // With no tracked participants, a named leave is not traced at all.
                if (!_participants.Any()) return;

                var objectDesc = caller.ToString();

                if (!_participants.ContainsKey(caller.Id))
                {
                    TraceLog("WARNING: Attempt to leave the transaction, but the object is not a current transaction participant. Object was " + objectDesc);
                }
                else
                {
                    _participants.Remove(caller.Id);
                    TraceLog("LEAVE: " + objectDesc + ", participant count = " + Parameters[ParameterKeys.TransactionParticipantCount]);
                }
            }
        }

        private void TraceLog(string trace)
        {
            _trace.Add(trace);
        }

        /// <summary>
        /// Written only when a commit fails.
        /// </summary>
        private void DumpTraceToLog()
        {

            techLogger.Info(string.Join("\n", Trace));
        }

        /// <summary>
        /// Throws whenever a transaction is in progress. When error is given, the message uses its
        /// inner exception's text, or its own if there is none. Otherwise it carries the trace and
        /// the participants still listed.
        /// </summary>
        public async Task AbortAnyOngoingTransactionAsync(Exception error)
        {
            if (IsTransactionInProgress)
            {
                await AbortAsync();
                if (error != null)
                {
                    throw new ApplicationException("failedTransaction: An unexpected error occurred, transaction aborted:\n" +
                        (error.InnerException == null ? error.ToString() : error.InnerException.ToString()), error);
                }
                // Read after the abort, so the trace ends with the ABORT entry. Participants are
                // not cleared by the reset, so those that never left still appear.
                string trace = string.Join("\n", Trace);
                trace += "\n The following participants remain in the transaction: \n";
                trace += string.Join("\n\t", Participants.Select((p) => p.ToString()));

                //this is a safeguard against uncompleted transactions that exit normally and may have unfinished work - this will trigger a rollback
                throw new ApplicationException("badTransaction: A data transaction was started but did not complete, any changes will be rolled back. Transaction Trace:\n" + trace);
            }
        }

        /// <summary>
        /// Audits start of tranasaction
        /// </summary>
        /// <returns></returns>
        private async Task AuditStartTransactionAsync()
        {
            // A fresh id for each started transaction, stored both on the instance and in the
            // parameters.
            _Parameters[ParameterKeys.TransactionId] = TransactionId = System.Guid.NewGuid();
            // Auditing is optional: GetService returns null when no ITransactionAudit is
            // registered.
            var transactionAudit = _serviceProvider.GetService<ITransactionAudit>();
            if (transactionAudit != null)
                await transactionAudit.OnTransactionStartedAsync(Parameters);
        }

        /// <summary>
        /// Audits the point at which the data provider is committing (called before actual commit to allow for any fails)
        /// </summary>
        /// <returns></returns>
        private async Task AuditOnBeforeCommitTransactionAsync()
        {
            var transactionAudit = _serviceProvider.GetService<ITransactionAudit>();

            if (transactionAudit != null)
                await transactionAudit.OnBeforeCommitTransactionAsync(Parameters);
        }

        /// <summary>
        /// Audits end of transaction
        /// </summary>
        /// <returns></returns>
        private async Task AuditEndTransactionAsync(EnumTransactionResult outcome)
        {
            var transactionAudit = _serviceProvider.GetService<ITransactionAudit>();
            if (transactionAudit != null)
                await transactionAudit.OnTransactionCompleteAsync(Parameters, outcome);
        }

        public int WriteDepth { get; set; }


    }

    /// <summary>
    /// Represents a participant's join of a transaction
    /// </summary>
    public class TransactionParticipant
    {
        /// <summary>
        /// Unique Id of the join
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Owner of the join
        /// </summary>
        public object Who { get; set; }
        /// <summary>
        /// May give any useful info about the participant
        /// </summary>
        public string Info { get; set; }

        public override string ToString()
        {
            // Who must be non-null; the trace calls this for every named participant.
            return $"{Who.GetType().Name}.{Id}.{Info}";
        }
    }
}
