using System.Linq.Expressions;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.ORMSupportClasses;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using GOPExceptionHandling = QuaraDor.Practices.ExceptionHandling;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    /// <summary>
    /// Implements the IDataProvider interfac
    /// </summary>
    public abstract class DataProvider<TENTITY> : IDataProvider<TENTITY>, IDataProvider, IDataProviderExtensionProvider, IDataProvider2<TENTITY>, IDataProvider2
   where TENTITY : class, IDataObject
    {
        private static readonly Logger techLogger = LogManager.GetCurrentClassLogger();

        protected readonly IServiceProvider _serviceProvider;
        protected readonly IDataProviderTransaction _transaction;
        protected readonly IEntityDataProvider _entityDataProvider;
        protected readonly IDataProviderDispatcher<TENTITY> _dispatcher;
        protected readonly IDataProviderDeleteStrategy _dataProviderDeleteStrategy;
        protected readonly IAutoInclude _autoInclude;
        protected readonly IThreadContext _threadContext;
        protected readonly IDataProviderTransaction _dataProviderTransaction;
        protected readonly IServiceScopeFactory _serviceScopeFactory;

        /// <summary>
        /// Resolved on first use instead of in the constructor. GetService returns null when no
        /// ITransactionAudit is registered, so every audit helper checks for null before calling
        /// it.
        /// </summary>
        protected ITransactionAudit _transactionAudit
        {
            get
            {
                if (!_transactionAuditInitialized)
                {
                    //the service is set before the (volatile) flag, so a thread that sees the flag sees the service;
                    //threads that get here at the same time each look it up, which does no harm
                    __transactionAudit = _serviceProvider.GetService<ITransactionAudit>();
                    _transactionAuditInitialized = true;
                }
                return __transactionAudit;
            }
        }
        private ITransactionAudit? __transactionAudit = null;


        volatile bool _transactionAuditInitialized = false;

        /// <summary>
        /// Guards EnsureInitialized and is set only after every extension has been initialised
        /// under _lockObjectForInit.
        /// </summary>
        private bool _isInitialized = false;
        private object _lockObjectForInit = new object();

        /// <summary>
        /// Contructor executed by the DI engine
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="transaction"></param>
        /// <param name="entityDataProvider"></param>
        /// <param name="dispatcher"></param>
        /// <param name="dataProviderDeleteStrategy"></param>
        /// <param name="autoInclude"></param>
        public DataProvider(IServiceProvider serviceProvider,
            IDataProviderTransaction transaction,
            IEntityDataProvider entityDataProvider,
            IDataProviderDispatcher<TENTITY> dispatcher,
            IDataProviderDeleteStrategy dataProviderDeleteStrategy,
            IAutoInclude autoInclude,
            IThreadContext threadContext,
            IDataProviderTransaction dataProviderTransaction)
        {

            _serviceProvider = serviceProvider;
            _transaction = transaction;
            _entityDataProvider = entityDataProvider;
            _dispatcher = dispatcher;
            _dataProviderDeleteStrategy = dataProviderDeleteStrategy;
            _autoInclude = autoInclude;
            _threadContext = threadContext;
            _dataProviderTransaction = dataProviderTransaction;

            // Resolved up front because SaveOutOfTransactionAsync creates scopes from it.
            // GetRequiredService throws if the factory is missing, so construction fails.
            _serviceScopeFactory = _serviceProvider.GetRequiredService<IServiceScopeFactory>();
        }

        #region Events

        /// <summary>
        /// Before-events run in subscription order and after-events in reverse, with each handler
        /// awaited before the next starts.
        /// </summary>
        public event Func<OnBeforeDeleteEventArgs, Task> OnBeforeDelete;
        public event Func<OnAfterDeleteEventArgs, Task> OnAfterDelete;
        public event Func<OnBeforeGetEventArgs, Task> OnBeforeGet;
        public event Func<OnAfterGetEventArgs, Task> OnAfterGet;
        public event Func<OnBeforeGetCollectionEventArgs, Task> OnBeforeGetCollection;
        public event Func<OnAfterGetCollectionEventArgs, Task> OnAfterGetCollection;
        public event Func<OnBeforeSaveEventArgs, Task> OnBeforeSave;
        public event Func<OnAfterSaveEventArgs, Task> OnAfterSave;
        public event Func<OnBeforeCountEventArgs, Task> OnBeforeCount;
        public event Func<OnAfterCountEventArgs, Task> OnAfterCount;
        public event Func<OnBeforeSaveDataSetEventArgs, Task> OnBeforeSaveDataSet;
        public event Func<OnAfterSaveDataSetEventArgs, Task> OnAfterSaveDataSet;

        #endregion

        /// <summary>
        /// The audit runs first, even with no subscribers. Handlers share one args object in
        /// subscription order, so each sees earlier changes to FilterExpression and IsHandled. The
        /// value left by the last handler is returned.
        /// </summary>
        private async Task<bool> FireOnBeforeDeleteAsync(TENTITY entity,
            ValueWrapper<LambdaExpression> securityFilterExpressionWrapper,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            IDataProviderDeleteStrategy deleteStrategy,
            bool skipSecurity)
        {
            await AuditOnBeforeDeleteAsync(entity, parameters);

            if (OnBeforeDelete != null)
            {
                OnBeforeDeleteEventArgs eventArgs = new OnBeforeDeleteEventArgs()
                {
                    Entity = entity,
                    DeleteRoot = deleteStrategy.RootObject,
                    FilterExpression = securityFilterExpressionWrapper.Value,
                    Context = context,
                    Parameters = parameters,
                    IsHandled = false,
                    SkipSecurity = skipSecurity,
                    IsDry = deleteStrategy.IsDry,
                    IsCommitPhase = deleteStrategy.Phase == DeletePhase.Deleting
                };

                // Each handler is awaited in turn through the invocation list. Invoking the
                // multicast delegate directly would return only the last handler's Task, and the
                // earlier handlers would not be awaited in sequence.
                foreach (Func<OnBeforeDeleteEventArgs, Task> extension in OnBeforeDelete.GetInvocationList().Cast<Func<OnBeforeDeleteEventArgs, Task>>())
                {
                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onBeforeDeleteFault", $"The extension '{who}.OnBeforeDelete' raised an error:\n {e.Message}", e);
                    }
                }
                // Written back so DoDeleteAsync and the after-delete handlers use the filter as
                // changed by the handlers.
                securityFilterExpressionWrapper.Value = eventArgs.FilterExpression;
                return eventArgs.IsHandled;
            }
            return false;
        }

        private async Task FireOnAfterDeleteAsync(TENTITY entity,
            ValueWrapper<LambdaExpression> securityFilterExpressionWrapper,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            IDataProviderDeleteStrategy deleteStrategy,
            bool skipSecurity,
            Exception? exception = null)
        {
            await AuditOnAfterDeleteAsync(entity, parameters, exception);

            if (OnAfterDelete != null)
            {
                // After-handlers run in reverse subscription order, so the first subscriber's
                // before-handler runs first and its after-handler runs last. A fresh args object
                // is built per handler from the current filter, so only FilterExpression changes
                // carry on to the next handler.
                foreach (Func<OnAfterDeleteEventArgs, Task> extension in OnAfterDelete.GetInvocationList().Reverse().Cast<Func<OnAfterDeleteEventArgs, Task>>())
                {
                    OnAfterDeleteEventArgs eventArgs = new OnAfterDeleteEventArgs()
                    {
                        Entity = entity,
                        DeleteRoot = deleteStrategy.RootObject,
                        FilterExpression = securityFilterExpressionWrapper.Value,
                        Context = context,
                        Exception = exception,
                        Parameters = parameters,
                        SkipSecurity = skipSecurity,
                        IsDry = deleteStrategy.IsDry,
                        IsCommitPhase = deleteStrategy.Phase == DeletePhase.Deleting
                    };
                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onAfterDeleteFault", $"The extension '{who}.OnAfterDelete' raised an error:\n {e.Message}", e);
                    }
                    securityFilterExpressionWrapper.Value = eventArgs.FilterExpression;
                }
            }
        }

        /// <summary>
        /// Reads are not audited. Handlers share one args object in subscription order. A non-null
        /// Result makes GetAsync skip DoGetAsync. A handler cannot signal "not found" apart from
        /// "not handled", because both are null.
        /// </summary>
        private async Task<TENTITY?> FireOnBeforeGetAsync(TENTITY? entity,
            ValueWrapper<LambdaExpression?> securityFilterExpressionWrapper,
            List<string>? includes,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity)
        {
            if (OnBeforeGet != null)
            {
                OnBeforeGetEventArgs eventArgs = new OnBeforeGetEventArgs()
                {
                    Entity = entity,
                    FilterExpression = securityFilterExpressionWrapper.Value,
                    Includes = includes,
                    Context = context,
                    Parameters = parameters,
                    Result = null,
                    SkipSecurity = skipSecurity
                };

                foreach (Func<OnBeforeGetEventArgs, Task> extension in OnBeforeGet.GetInvocationList().Cast<Func<OnBeforeGetEventArgs, Task>>())
                {
                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onBeforeGetFault", $"The extension '{who}.OnBeforeGet' raised an error:\n {e.Message}", e);
                    }
                }

                // If there is any change in the include collection
                if (includes != eventArgs.Includes)
                {
                    // Only a different list object triggers the copy, because changes made in
                    // place already land in the shared list. The caller's list is refilled rather
                    // than replaced, since it is the one later passed to the data layer and the
                    // dispatcher. The public callers always pass a non-null list.
                    includes.Clear();
                    foreach (string include in eventArgs.Includes)
                    {
                        includes.Add(include);
                    }
                }

                securityFilterExpressionWrapper.Value = eventArgs.FilterExpression;
                return (TENTITY?)eventArgs.Result;
            }

            return null;
        }

        /// <summary>
        /// Handlers can change only the filter for the next handler. Result is not read back, so
        /// the returned entity cannot be replaced here.
        /// </summary>
        private async Task FireOnAfterGetAsync(TENTITY?  result,
            TENTITY? entity,
            ValueWrapper<LambdaExpression?> securityFilterExpressionWrapper,
            List<string>? includes,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity,
            Exception? e = null)
        {
            if (OnAfterGet != null)
            {
                foreach (Func<OnAfterGetEventArgs, Task> extension in OnAfterGet.GetInvocationList().Reverse().Cast<Func<OnAfterGetEventArgs, Task>>())
                {
                    OnAfterGetEventArgs eventArgs = new OnAfterGetEventArgs()
                    {
                        Result = result,
                        Entity = entity,
                        FilterExpression = securityFilterExpressionWrapper.Value,
                        Includes = includes,
                        Context = context,
                        Parameters = parameters,
                        Exception = e,
                        SkipSecurity = skipSecurity
                    };

                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        techLogger.Error(ex);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onAfterGetFault", $"The extension '{who}.OnAfterGet' raised an error:\n {ex.Message}", ex);
                    }
                    securityFilterExpressionWrapper.Value = eventArgs.FilterExpression;
                }
            }
        }

        /// <summary>
        /// Filter, predicate, arguments and order-by are read back after the handlers, but page
        /// number and size are not, so handlers cannot change paging. A non-null Result skips
        /// DoGetCollectionAsync and must be a DataObjectCollection&lt;TENTITY&gt;.
        /// </summary>
        private async Task<DataObjectCollection<TENTITY>> FireOnBeforeGetCollectionAsync(
            ValueWrapper<LambdaExpression?> filterExpressionWrapper,
            ValueWrapper<string?> filterPredicateWrapper,
            ValueWrapper<object?[]?> filterArgumentsWrapper,
            ValueWrapper<string?> orderByPredicateWrapper,
            ValueWrapper<int> pageNumberWrapper,
            ValueWrapper<int> pageSizeWrapper,
            List<string>? includes,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity)
        {

            if (OnBeforeGetCollection != null)
            {
                OnBeforeGetCollectionEventArgs eventArgs = new OnBeforeGetCollectionEventArgs()
                {
                    FilterExpression = filterExpressionWrapper.Value,
                    FilterPredicate = filterPredicateWrapper.Value,
                    FilterArguments = filterArgumentsWrapper.Value,
                    OrderByPredicate = orderByPredicateWrapper.Value,
                    PageNumber = pageNumberWrapper.Value,
                    PageSize = pageSizeWrapper.Value,
                    Includes = includes,
                    Context = context,
                    Parameters = parameters,
                    Result = null,
                    SkipSecurity = skipSecurity
                };

                foreach (Func<OnBeforeGetCollectionEventArgs, Task> extension in OnBeforeGetCollection.GetInvocationList().Cast<Func<OnBeforeGetCollectionEventArgs, Task>>())
                {
                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onBeforeGetCollectionFault", $"The extension '{who}.OnBeforeGetCollection' raised an error:\n {e.Message}", e);
                    }
                }

                // If there is any change in the include collection
                if (includes != eventArgs.Includes)
                {
                    includes.Clear();
                    foreach (string include in eventArgs.Includes)
                    {
                        includes.Add(include);
                    }
                }

                filterPredicateWrapper.Value = eventArgs.FilterPredicate;
                filterArgumentsWrapper.Value = eventArgs.FilterArguments;
                filterExpressionWrapper.Value = eventArgs.FilterExpression;
                orderByPredicateWrapper.Value = eventArgs.OrderByPredicate;
                return (DataObjectCollection<TENTITY>)eventArgs.Result;
            }

            return null;
        }
        
        /// <summary>
        /// Runs in reverse subscription order. A handler may replace Result with any sequence of
        /// IDataObject; it is rewrapped, and the next handler sees the new collection. Order-by is
        /// not read back here.
        /// </summary>
        private async Task FireOnAfterGetCollectionAsync(ValueWrapper<DataObjectCollection<TENTITY> ?> resultWrapper,
            ValueWrapper<LambdaExpression?> filterExpressionWrapper,
            ValueWrapper<string?> filterPredicateWrapper,
            ValueWrapper<object?[]?> filterArgumentsWrapper,
            ValueWrapper<string?> orderByPredicateWrapper,
            ValueWrapper<int> pageNumberWrapper,
            ValueWrapper<int> pageSizeWrapper,
            List<string>? includes ,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity,
            Exception? e = null)
        {
            if (OnAfterGetCollection != null)
            {
                foreach (Func<OnAfterGetCollectionEventArgs, Task> extension in OnAfterGetCollection.GetInvocationList().Reverse().Cast<Func<OnAfterGetCollectionEventArgs, Task>>())
                {
                    OnAfterGetCollectionEventArgs eventArgs = new OnAfterGetCollectionEventArgs()
                    {
                        Result = resultWrapper.Value,
                        FilterExpression = filterExpressionWrapper.Value,
                        FilterPredicate = string.IsNullOrEmpty(filterPredicateWrapper.Value) ? "" : filterPredicateWrapper.Value,
                        FilterArguments = filterArgumentsWrapper.Value,
                        OrderByPredicate = orderByPredicateWrapper.Value,
                        PageNumber = pageNumberWrapper.Value,
                        PageSize = pageSizeWrapper.Value,
                        Includes = includes,
                        Context = context,
                        Parameters = parameters,
                        Exception = e,
                        SkipSecurity = skipSecurity
                    };

                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        techLogger.Error(ex);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onAfterGetCollectionFault", $"The extension '{who}.OnAfterGetCollection' raised an error:\n {ex.Message}", ex);
                    }

                    // If there is any change in the include collection
                    if (includes != eventArgs.Includes)
                    {
                        includes.Clear();
                        foreach (string include in eventArgs.Includes)
                        {
                            includes.Add(include);
                        }
                    }

                    filterPredicateWrapper.Value = eventArgs.FilterPredicate;
                    filterArgumentsWrapper.Value = eventArgs.FilterArguments;
                    filterExpressionWrapper.Value = eventArgs.FilterExpression;

                    // Compared by reference, so only a replaced object is rewrapped. Changes made
                    // inside the existing collection are kept as they are.
                    if (eventArgs.Result != resultWrapper.Value)
                    {
                        // We reset the results in the wrappers
                        IEnumerable<IDataObject> entities = (IEnumerable<IDataObject>)eventArgs.Result;
                        DataObjectCollection<TENTITY> result = new DataObjectCollection<TENTITY>();
                        // The new collection takes the dataset of its first entity. An empty
                        // replacement gets a dataset resolved from the service provider instead.
                        result.ObjectsDataSet = entities.FirstOrDefault() == null ? _serviceProvider.GetRequiredService<IObjectsDataSet>() : entities.First().ObjectsDataSet;
                        // Every element must be a TENTITY; any other element type throws
                        // InvalidCastException.
                        result.AddRange(entities.Select(x => (TENTITY)x));

                        resultWrapper.Value = result;
                    }
                }
            }
        }

        /// <summary>
        /// The audit runs first, even when no handlers are subscribed. The notifyee list is reset
        /// to null, so when a handler supplies a Result and the method returns early,
        /// FireOnAfterSaveAsync sends no dataset notifications.
        /// </summary>
        private async Task<TENTITY?> FireOnBeforeSaveAsync(TENTITY? entity,
            ValueWrapper<LambdaExpression?> securityFilterExpressionWrapper,
            List<string>? includes,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity,
            ValueWrapper<List<DatasetNotifyee> ?> dataSetNotifyeesWrapper)
        {
            //Audit
            await AuditOnBeforeSaveAsync(entity, parameters);
            //end Audit

            dataSetNotifyeesWrapper.Value = null;

            if (OnBeforeSave != null)
            {
                OnBeforeSaveEventArgs eventArgs = new OnBeforeSaveEventArgs()
                {
                    Entity = entity,
                    FilterExpression = securityFilterExpressionWrapper.Value,
                    Includes = includes,
                    Context = context,
                    Parameters = parameters,
                    Result = null,
                    SkipSecurity = skipSecurity
                };

                foreach (Func<OnBeforeSaveEventArgs, Task> extension in OnBeforeSave.GetInvocationList().Cast<Func<OnBeforeSaveEventArgs, Task>>())
                {
                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onBeforeSaveFault", $"The extension '{who}.OnBeforeSave' raised an error:\n {e.Message}", e);
                    }
                }

                // If there is any change in the include collection
                if (includes != eventArgs.Includes)
                {
                    includes.Clear();
                    foreach (string include in eventArgs.Includes)
                    {
                        includes.Add(include);
                    }
                }

                securityFilterExpressionWrapper.Value = eventArgs.FilterExpression;
                // A non-null Result ends the method here. The dataset notifications are skipped
                // and SaveAsync does not call DoSaveAsync.
                if (eventArgs.Result != null) return (TENTITY?)eventArgs.Result;
            }

            //Trigger OnBeforeSaveDataSet Events on the entity datasetproviders if any
            var dataset = entity.ObjectsDataSet;
            if (dataset != null)
            {
                dataSetNotifyeesWrapper.Value = new List<DatasetNotifyee>();
                // The notifyee list is taken before DoSaveAsync, so it reflects the dataset as it
                // was before the save. It includes the saved entity itself when that entity is
                // new, dirty or marked for deletion. Unchanged objects get no dataset
                // notification.
                foreach (var obj in dataset.GetAllObjects().Where(o => o.IsNew || o.IsDirty || o.IsMarkedForDeletion))
                {
                    // Objects with no data provider get neither the before-save nor the after-save
                    // dataset notification.
                    var typedDataProviderInstance = _entityDataProvider.GetDataProviderForEntity(obj);
                    if (typedDataProviderInstance != null)
                    {
                        // The notifyee is recorded even when its provider has no
                        // OnBeforeSaveDataSet handlers, so its OnAfterSaveDataSet handlers still
                        // run after the save.
                        dataSetNotifyeesWrapper.Value.Add(new DatasetNotifyee() { Entity = obj, DataProviderToNotify = typedDataProviderInstance });
                        ((dynamic)typedDataProviderInstance).EnsureInitialized();
                        // The provider is held as object, so the event is reached through dynamic
                        // binding at run time.
                        if (((dynamic)typedDataProviderInstance).OnBeforeSaveDataSet != null)
                        {
                            OnBeforeSaveDataSetEventArgs args = new OnBeforeSaveDataSetEventArgs()
                            {
                                IsMainEntity = object.ReferenceEquals(obj, entity),
                                Entity = obj,
                                Includes = null,
                                Context = context,
                                Parameters = parameters,
                                Result = null,
                                SkipSecurity = skipSecurity,
                            };

                            foreach (var extension in ((dynamic)typedDataProviderInstance).OnBeforeSaveDataSet.GetInvocationList())
                            {
                                try
                                {
                                    Func<OnBeforeSaveDataSetEventArgs, Task> concreteExtension = extension as Func<OnBeforeSaveDataSetEventArgs, Task>;
                                    await concreteExtension(args);
                                }
                                catch (GOPExceptionHandling.GOServerException)
                                {
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    techLogger.Error(e);
                                    string who = extension.Target.GetType().Name;
                                    throw new GOPExceptionHandling.GOServerException("onBeforeSaveDataSetFault", $"The extension '{who}.OnBeforeSaveDataSet' raised an error:\n {e.Message}", e);
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The audit runs first, then this provider's after-save handlers in reverse subscription
        /// order, then the dataset notifications in the order the objects were collected. The same
        /// path runs on failure, with exception set.
        /// </summary>
        private async Task FireOnAfterSaveAsync(TENTITY? result,
            TENTITY? entity,
            ValueWrapper<LambdaExpression?> securityFilterExpression,
            List<DatasetNotifyee> dataSetNotifyees,
            List<string>? includes,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity,
            Exception? exception = null)
        {
            await AuditOnAfterSaveAsync(entity, parameters, exception);

            if (OnAfterSave != null)
            {
                foreach (Func<OnAfterSaveEventArgs, Task> extension in OnAfterSave.GetInvocationList().Reverse().Cast<Func<OnAfterSaveEventArgs, Task>>())
                {
                    OnAfterSaveEventArgs eventArgs = new OnAfterSaveEventArgs()
                    {
                        Result = result,
                        Entity = entity,
                        FilterExpression = securityFilterExpression.Value,
                        Includes = includes,
                        Context = context,
                        Parameters = parameters,
                        Exception = exception,
                        SkipSecurity = skipSecurity
                    };

                    try
                    {
                        await extension(eventArgs);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onAfterSaveFault", $"The extension '{who}.OnAfterSave' raised an error:\n {e.Message}", e);
                    }
                    securityFilterExpression.Value = eventArgs.FilterExpression;
                }
            }

            //Trigger OnAfterSaveDataSet Events on the entity datasetproviders if any
            if (dataSetNotifyees != null)
            {

                foreach (var notifyee in dataSetNotifyees)
                {
                    var unsaved = notifyee.Entity;
                    // One args object is shared by all handlers of a notifyee. EntityRefetched is
                    // the result of the main save for every notifyee, not a refetched copy of that
                    // notifyee's own object.
                    OnAfterSaveDataSetEventArgs args = new OnAfterSaveDataSetEventArgs()
                    {
                        IsMainEntity = object.ReferenceEquals(unsaved, entity),
                        EntityRefetched = result,
                        EntityBeforeSave = unsaved,
                        Includes = includes,
                        Context = context,
                        Parameters = parameters,
                        Exception = exception,
                        SkipSecurity = skipSecurity
                    };

                    if ((((dynamic)notifyee.DataProviderToNotify).OnAfterSaveDataSet != null))
                    {
                        var extensions = ((dynamic)notifyee.DataProviderToNotify).OnAfterSaveDataSet.GetInvocationList();
                        // Walks the handlers from last to first, matching the reverse order of the
                        // other after-events. Handlers A, B and C subscribed in that order run as
                        // C, B, A.
                        int i = extensions.Length - 1;
                        while (i >= 0)
                        {
                            Func<OnAfterSaveDataSetEventArgs, Task> extension = extensions[i] as Func<OnAfterSaveDataSetEventArgs, Task>;
                            try
                            {
                                await extension(args);
                            }
                            catch (GOPExceptionHandling.GOServerException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                techLogger.Error(e);
                                string who = extension.Target.GetType().Name;
                                throw new GOPExceptionHandling.GOServerException("onAfterSaveDataSetFault", $"The extension '{who}.OnAfterSaveDataSet' raised an error:\n {e.Message}", e);
                            }
                            --i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A non-null Result from the before-handlers is taken as the count and DoCountAsync is
        /// skipped. A null predicate is passed to the handlers as "".
        /// </summary>
        private async Task<int?> FireOnBeforeCountAsync(ValueWrapper<LambdaExpression?> filterExpressionWrapper,
            ValueWrapper<string?> filterPredicateWrapper,
            ValueWrapper<object?[]?> filterArgumentsWrapper,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity)
        {

            if (OnBeforeCount != null)
            {
                OnBeforeCountEventArgs args = new OnBeforeCountEventArgs()
                {
                    FilterExpression = filterExpressionWrapper.Value,
                    FilterPredicate = string.IsNullOrEmpty(filterPredicateWrapper.Value) ? "" : filterPredicateWrapper.Value,
                    FilterArguments = filterArgumentsWrapper.Value,
                    Context = context,
                    Parameters = parameters,
                    Result = null,
                    SkipSecurity = skipSecurity
                };

                foreach (Func<OnBeforeCountEventArgs, Task> extension in OnBeforeCount.GetInvocationList().Cast<Func<OnBeforeCountEventArgs, Task>>())
                {
                    try
                    {
                        await extension(args);
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        techLogger.Error(e);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onBeforeCountFault", $"The extension '{who}.OnBeforeCount' raised an error:\n {e.Message}", e);
                    }
                }


                filterPredicateWrapper.Value = args.FilterPredicate;
                filterArgumentsWrapper.Value = args.FilterArguments;
                filterExpressionWrapper.Value = args.FilterExpression;
                return args.Result;
            }

            return null;
        }

        /// <summary>
        /// Each handler starts with Result null. The last handler to run that sets a value decides
        /// the count. With A then B subscribed, B runs first; if B sets 5 and A sets 7, the count
        /// is 7. Filter arguments are not read back here.
        /// </summary>
        private async Task<int?> FireOnAfterCountAsync(ValueWrapper<LambdaExpression?> filterExpressionWrapper,
            ValueWrapper<string?> filterPredicateWrapper,
            ValueWrapper<object?[]?> filterArgumentsWrapper,
            IObjectsDataSet context,
            Dictionary<string, object>? parameters,
            bool skipSecurity,
            Exception? e = null)
        {
            int? result = null;
            if (OnAfterCount != null)
            {
                foreach (Func<OnAfterCountEventArgs, Task> extension in OnAfterCount.GetInvocationList().Reverse().Cast<Func<OnAfterCountEventArgs, Task>>())
                {
                    OnAfterCountEventArgs eventArgs = new OnAfterCountEventArgs()
                    {
                        FilterExpression = filterExpressionWrapper.Value,
                        FilterPredicate = string.IsNullOrEmpty(filterPredicateWrapper.Value) ? "" : filterPredicateWrapper.Value,
                        FilterArguments = filterArgumentsWrapper.Value,
                        Context = context,
                        Parameters = parameters,
                        Exception = e,
                        Result = null,
                        SkipSecurity = skipSecurity
                    };

                    try
                    {
                        await extension(eventArgs);
                        if (eventArgs.Result.HasValue)
                        {
                            result = eventArgs.Result;
                        }
                    }
                    catch (GOPExceptionHandling.GOServerException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        techLogger.Error(ex);
                        string who = extension.Target.GetType().Name;
                        throw new GOPExceptionHandling.GOServerException("onAfterCountFault", $"The extension '{who}.OnAfterCount' raised an error:\n {ex.Message}", ex);
                    }

                    filterPredicateWrapper.Value = eventArgs.FilterPredicate;
                    filterExpressionWrapper.Value = eventArgs.FilterExpression;

                }
            }

            return result;
        }

        /// <summary>
        /// Initialises, once, all IDataProviderExtension registered for the entity type and for each of its base types
        /// (up to DataObject) against this provider, so that the extensions are not discovered later on another thread.
        /// Extensions of the most general type are initialised first, as the ones initialised later may change
        /// what the earlier ones deliver.
        /// </summary>
        public void EnsureInitialized()
        {
            // Fast path without the lock once initialisation has finished.
            if (_isInitialized) return;
            lock (_lockObjectForInit)
            {
                // Checked again under the lock because another thread may have completed
                // initialisation while this one waited.
                if (_isInitialized) return;
                //obtain all extension types for this class, including base classes (not interfaces)
                List<Type> extensionEntityBaseTypes = new List<Type>();
                extensionEntityBaseTypes.Add(typeof(TENTITY));
                var baseType = typeof(TENTITY).BaseType;
                // Stops before DataObject, which is not included, or at null when the type does
                // not derive from DataObject. For Car : Vehicle : DataObject the list is [Car,
                // Vehicle], walked as Vehicle then Car.
                while (baseType != typeof(DataObject) && baseType != null)
                {
                    extensionEntityBaseTypes.Add(baseType);
                    baseType = baseType.BaseType;
                }

                //start with DataObject and descendentswork down to harvest the right order of loading the components 
                //(as the later loaded extensions might change what's delivered by the ones previously loaded through higher level interfaces)
                foreach(var baseFromChild in extensionEntityBaseTypes.AsEnumerable().Reverse()) 
                {
                    var extensionInterfaceType = typeof(IDataProviderExtension<>).MakeGenericType(baseFromChild);
                    var dataProviderType = typeof(IDataProvider<>).MakeGenericType(baseFromChild);
                    // GetServices returns an empty sequence when no extension is registered for
                    // the type.
                    var extensions = _serviceProvider.GetServices(extensionInterfaceType);
                    foreach (var instance in extensions)
                    {
                        var extension = (IDataProviderExtension)instance;
                        // Extensions receive this provider and subscribe to its events here.
                        extension.Init(this);
                    }
                }
                // Set only after every Init has returned. An exception from Init leaves it false,
                // so the next call runs every Init again.
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Deletes a DataObject with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="theDataObjectToDelete">Entity to be deleted</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task DeleteAsync(IDataObject theDataObjectToDelete, LambdaExpression? securityFilterExpression = null,
            IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            await DeleteAsync(theDataObjectToDelete as TENTITY, securityFilterExpression, context, parameters, skipSecurity);
        }

        /// <summary>
        /// Deletes a DataObject with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="theDataObjectToDelete">Entity to be deleted</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task DeleteAsync(TENTITY theDataObjectToDelete,
            LambdaExpression? securityFilterExpression = null, IObjectsDataSet? context = null,
            Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            EnsureInitialized();
            parameters = parameters ?? EnsureParameters();
            context = context ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();

            // The strategy is given this call's parameters before IsDeleteInProgress is read.
            _dataProviderDeleteStrategy.Init(parameters);
            // When no delete is in progress, the whole operation is handed to the delete strategy.
            // Otherwise this provider runs the before and after events and DoDeleteAsync itself,
            // inside the transaction.
            if (!_dataProviderDeleteStrategy.IsDeleteInProgress)
            {
                try
                {
                    // The write-depth begin is paired with the end in the finally, so the depth
                    // returns to its earlier value even when the strategy throws.
                    await AuditBeginDataWriteAsync(parameters);

                    DataProviderDeleteSettings settings = new DataProviderDeleteSettings();
                    settings.SecurityFilterExpression = securityFilterExpression;
                    settings.Context = context;
                    // Delete never uses deep data mapping.
                    settings.DeepDataMapping = false;
                    settings.SkipSecurity = skipSecurity;

                    await _dataProviderDeleteStrategy.DeleteAsync(theDataObjectToDelete, settings, parameters);

                }
                finally
                {
                    await AuditEndDataWriteAsync(parameters);
                }
            }
            else
            {
                await AuditBeginDataWriteAsync(parameters);

                // Ensures LeaveAsync is called exactly once: with the exception in the catch, or
                // with null in the finally.
                bool hasLeftTransaction = false;
                IDataProviderTransaction transaction = this.EnsureTransaction(parameters);
                TransactionParticipant transactionParticipant = transaction != null ? new TransactionParticipant
                {
                    Who = this,
                    Id = System.Guid.NewGuid().ToString(),
                    Info = $"DataProvider.Delete({typeof(TENTITY).Name})"
                } : null;

                await transaction.JoinAsync(parameters, "DataProvider.Delete", transactionParticipant);
                try
                {
                    try
                    {
                        var securityFilterExpressionWrapper = new ValueWrapper<LambdaExpression?>(securityFilterExpression);
                        // A handler that leaves IsHandled true makes the method skip
                        // DoDeleteAsync, but the after-delete handlers still run.
                        bool isHandled = await FireOnBeforeDeleteAsync(theDataObjectToDelete, securityFilterExpressionWrapper, context, parameters, _dataProviderDeleteStrategy, skipSecurity);
                        if (!isHandled)
                        {
                            await DoDeleteAsync(theDataObjectToDelete, securityFilterExpressionWrapper.Value, context, parameters);
                        }
                        await FireOnAfterDeleteAsync(theDataObjectToDelete, securityFilterExpressionWrapper, context, parameters, _dataProviderDeleteStrategy, skipSecurity);
                    }
                    catch (Exception e)
                    {
                        hasLeftTransaction = true;

                        try
                        {
                            // On the error path, after-handlers get a wrapper built from the
                            // caller's original filter, not one changed by the before-handlers.
                            var securityFilterExpressionWrapper = new ValueWrapper<LambdaExpression?>(securityFilterExpression);
                            await FireOnAfterDeleteAsync(theDataObjectToDelete, securityFilterExpressionWrapper, context, parameters, _dataProviderDeleteStrategy, skipSecurity, e);
                        }
                        catch (Exception ie)
                        {
                            // Errors from after-handlers here are logged and swallowed, so the
                            // original exception is the one rethrown.
                            techLogger.Error(ie, "OnAfterDelete error while handling an OnBeforeDelete exception");
                        }
                        await transaction.LeaveAsync(e, transactionParticipant);
                        throw;
                    }
                }
                finally
                {
                    if (!hasLeftTransaction) await transaction.LeaveAsync(null, transactionParticipant);
                    await AuditEndDataWriteAsync(parameters);
                }
            }
        }

        /// <summary>
        /// Retreives a DataObject of type TENTITY with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        /// <param name="entity">Based on the Id property of the parameter the DataObject will be retreived</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task<TENTITY?> GetAsync(IDataObject entity, LambdaExpression? securityFilterExpression = null,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            return await GetAsync(entity as TENTITY, securityFilterExpression, includes, context, parameters, skipSecurity);
        }

        /// <summary>
        /// Retreives a DataObject of type TENTITY with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="entity">Based on the Id property of the parameter the DataObject will be retreived</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        /// <returns>The DataObject requested or null if not found or if the current user has no rights to retreive it</returns>
        public virtual async Task<TENTITY?> GetAsync(TENTITY? entity, LambdaExpression? securityFilterExpression = null,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            EnsureInitialized();
            context = context ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();
            parameters = parameters ?? EnsureParameters();
            includes = includes ?? new List<string>();
            _autoInclude.Resolve(includes);

            var transaction = this.EnsureTransaction(parameters);
            TransactionParticipant transactionParticipant = transaction != null ? new TransactionParticipant
            {
                Who = this,
                Id = System.Guid.NewGuid().ToString(),
                Info = $"DataProvider.Get({typeof(TENTITY).Name})"
            } : null;

            // Joined before any handler runs, so handlers, data access and include dispatching all
            // happen within the transaction.
            await transaction.JoinAsync(parameters, "DataProvider.Get", transactionParticipant);
            var securityFilterExpressionWrapper = new ValueWrapper<LambdaExpression?>(securityFilterExpression);
            try
            {
                TENTITY? result = null;
                Exception? exception = null;
                try
                {
                    // A non-null entity from the before-handlers is used as the result and
                    // DoGetAsync is skipped.
                    result = await FireOnBeforeGetAsync(entity, securityFilterExpressionWrapper, includes, context, parameters, skipSecurity);

                    if (result == null)
                    {
                        result = await DoGetAsync(entity, securityFilterExpressionWrapper.Value, includes, context, parameters);
                    }

                    // Includes are dispatched for any non-null result, including one supplied by a
                    // handler.
                    if (includes != null && includes.Any() && result != null)
                    {
                        await _dispatcher.DispatchForEntityAsync(result, includes, context, parameters, skipSecurity);
                    }

                    await FireOnAfterGetAsync(result, entity, securityFilterExpressionWrapper, includes, context, parameters, skipSecurity);
                    return result;
                }
                catch (Exception e)
                {
                    techLogger.Error(e);
                    exception = e;

                    try
                    {
                        // Unlike Delete, the error path reuses the wrapper, so after-handlers see
                        // the filter as changed by the before-handlers. Result may already be set
                        // if the failure came after retrieval, for example during include
                        // dispatching.
                        await FireOnAfterGetAsync(result, entity, securityFilterExpressionWrapper, includes, context, parameters, skipSecurity, e);
                    }
                    catch (Exception ie)
                    {
                        techLogger.Error(ie, "OnAfterGet error while handling an OnBeforeGet exception");
                    }

                    // Leaves with the exception before rethrowing. Setting exception keeps the
                    // finally from leaving a second time.
                    await transaction.LeaveAsync(exception, transactionParticipant);
                    throw;
                }
                finally
                {
                    if (exception == null) await transaction.LeaveAsync(null, transactionParticipant);
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Retreives a collection of DataObject of type TENTITY with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="pageNumber">Retrieve objects only from this page</param>
        /// <param name="pageSize">The objects per page </param>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        ///<param name="securityFilterExpression">The <see cref="LambdaExpression" /> used as a filter when performing the operation.</param>
        /// <param name="orderByPredicate">String expression indicating the ordering criteria</param>
        /// <param name="filterPredicate">The filter as a string using <a href="#SqlPredicateDifferences">the filter syntax</a></param>
        /// <param name="filterArguments">The parameters in the filterPredicate if any.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task<DataObjectCollection<TENTITY>> GetCollectionAsync(LambdaExpression? securityFilterExpression = null,
            string? filterPredicate = null, object?[]? filterArguments = null, string? orderByPredicate = null, int pageNumber = 0, int pageSize = 0,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            EnsureInitialized();
            context = context ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();
            parameters = parameters ?? EnsureParameters();
            includes = includes ?? new List<string>();
            _autoInclude.Resolve(includes);

            var transaction = this.EnsureTransaction(parameters);
            TransactionParticipant transactionParticipant = transaction != null ? new TransactionParticipant
            {
                Who = this,
                Id = System.Guid.NewGuid().ToString(),
                Info = $"DataProvider.GetCollection({typeof(TENTITY).Name})"
            } : null;
            await transaction.JoinAsync(parameters, "DataProvider.GetCollection", transactionParticipant);

            var filterExpressionWrapper = new ValueWrapper<LambdaExpression?>(securityFilterExpression);
            var filterPredicateWrapper = new ValueWrapper<string?>(filterPredicate);
            var filterArgumentsWrapper = new ValueWrapper<object?[]?>(filterArguments);
            var orderByPredicateWrapper = new ValueWrapper<string?>(orderByPredicate);
            var pageNumberWrapper = new ValueWrapper<int>(pageNumber);
            var pageSizeWrapper = new ValueWrapper<int>(pageSize);
            var resultWrapper = new ValueWrapper<DataObjectCollection<TENTITY>?>(null);
            try
            {
                Exception? exception = null;
                try
                {
                    var collection = await FireOnBeforeGetCollectionAsync(
                       filterExpressionWrapper, filterPredicateWrapper, filterArgumentsWrapper, orderByPredicateWrapper
                       , pageNumberWrapper, pageSizeWrapper, includes, context, parameters, skipSecurity);

                    if (collection == null)
                    {
                        resultWrapper.Value = await DoGetCollectionAsync(
                         filterExpressionWrapper.Value, filterPredicateWrapper.Value, filterArgumentsWrapper.Value, orderByPredicateWrapper.Value
                         , pageNumberWrapper.Value, pageSizeWrapper.Value, includes, context, parameters);
                    }
                    else
                    {
                        resultWrapper.Value = collection;
                    }


                    // Dispatching is skipped for an empty or missing result.
                    if (includes != null && includes.Any() && resultWrapper.Value != null && resultWrapper.Value.Count > 0)
                    {
                        await _dispatcher.DispatchForEntityCollectionAsync(resultWrapper.Value, includes, context, parameters, skipSecurity);
                    }

                    // After-handlers see the full result before late paging. Paging, when enabled,
                    // uses the caller's own pageNumber and pageSize, not the wrapped values. A
                    // page number of 0 or a page size of 0 turns it off.
                    await FireOnAfterGetCollectionAsync(
                        resultWrapper, filterExpressionWrapper, filterPredicateWrapper, filterArgumentsWrapper, orderByPredicateWrapper
                        , pageNumberWrapper, pageSizeWrapper, includes, context, parameters, skipSecurity);

                    // Apply the latePaging if required
                    // Doing pagining binds the objects to the objectsdataset passed as context, and can jeopardize the operation if there are pending changes in the context object! (we saw this for Save)
                    if (pageNumber != 0 && pageSize > 0 && ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.DataProviderGetCollectionLatePaging))
                        resultWrapper.Value.TakePage(pageNumber, pageSize);


                    return resultWrapper.Value;
                }
                catch (Exception e)
                {
                    exception = e;
                    techLogger.Error(e);

                    try
                    {
                        await FireOnAfterGetCollectionAsync(
                           resultWrapper, filterExpressionWrapper, filterPredicateWrapper, filterArgumentsWrapper
                           , orderByPredicateWrapper, pageNumberWrapper, pageSizeWrapper, includes, context, parameters, skipSecurity, e);
                    }
                    catch (Exception ie)
                    {
                        techLogger.Error(ie, "OnAfterGetCollection error while handling an OnBeforeGetCollection exception");
                    }
                    // Leaves with the exception before rethrowing. Setting exception keeps the
                    // finally from leaving a second time.
                    await transaction.LeaveAsync(exception, transactionParticipant);
                    throw;
                }
                finally
                {
                    if (exception == null) await transaction.LeaveAsync(null, transactionParticipant);
                }
            }
            finally
            {
            }
        }


        /// <summary>
        /// Save a DataObject with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="entity">Entity to be saved</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task<TENTITY?> SaveAsync(IDataObject entity, LambdaExpression? securityFilterExpression = null,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            return await SaveAsync(entity as TENTITY, securityFilterExpression, includes, context, parameters, skipSecurity);
        }

        /// <summary>
        /// Save a DataObject of type TENTITY with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="entity">Entity to be saved</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        private async Task<TENTITY?> SaveAsync(TENTITY? entity, bool deepMapping, LambdaExpression? securityFilterExpression = null,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null
            , bool skipSecurity = false)
        {
            EnsureInitialized();
            parameters = parameters ?? EnsureParameters();
            context = context ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();
            includes = includes ?? new List<string>();
            _autoInclude.Resolve(includes);

            //Ensure it goes back in it's context - we'll undo the relationships in case of error
            if (entity.ObjectsDataSet == null)
            {
                _serviceProvider.GetRequiredService<IObjectsDataSet>().AddObject(entity);
            }

            var transaction = this.EnsureTransaction(parameters);
            TransactionParticipant transactionParticipant = transaction != null ? new TransactionParticipant
            {
                Who = this,
                Id = System.Guid.NewGuid().ToString(),
                Info = $"DataProvider.Save({typeof(TENTITY).Name})"
            } : null;

            await transaction.JoinAsync(parameters, "DataProvider.Save", transactionParticipant);

            var securityFilterExpressionWrapper = new ValueWrapper<LambdaExpression?>(securityFilterExpression);

            // Stays null until FireOnBeforeSaveAsync sets it, and is null again when a
            // before-handler supplies the result.
            var dataSetNotifyeesWrapper = new ValueWrapper<List<DatasetNotifyee>>(null);
            Exception? exception = null;
            try
            {
                TENTITY? result = null;
                try
                {
                    // Begun inside the try so the outer finally always ends it, passing the
                    // exception so the audit end sees a failed write.
                    await AuditBeginDataWriteAsync(parameters);

                    result = await FireOnBeforeSaveAsync(entity, securityFilterExpressionWrapper, includes, context, parameters, skipSecurity, dataSetNotifyeesWrapper);
                    if (result == null)
                    {
                        // DeepDataMapping is set only for DoSaveAsync and removed afterwards. The
                        // dictionary may be the shared transaction parameters, and removing the
                        // key keeps the value from reaching later operations in the same
                        // transaction. An existing value is overwritten.
                        if (parameters.ContainsKey(ParameterKeys.DeepDataMapping))
                            parameters[ParameterKeys.DeepDataMapping] = deepMapping;
                        else
                            parameters.Add(ParameterKeys.DeepDataMapping, deepMapping);

                        // Only set when security is skipped, so the refetch after the save also
                        // skips security. It is removed again after DoSaveAsync.
                        if (skipSecurity)
                            ParameterKeys.EnsureParameter(parameters, ParameterKeys.ORMSaveRefetchSkipSecurity, true);

                        result = await DoSaveAsync(entity, securityFilterExpressionWrapper.Value, includes, context, parameters);

                        parameters.Remove(ParameterKeys.DeepDataMapping);

                        if (skipSecurity)
                            parameters.Remove(ParameterKeys.ORMSaveRefetchSkipSecurity);
                    }

                    if (includes != null && includes.Any() && result != null)
                    {
                        await _dispatcher.DispatchForEntityAsync(result, includes, context, parameters, skipSecurity);
                    }

                    await FireOnAfterSaveAsync(result, entity, securityFilterExpressionWrapper, dataSetNotifyeesWrapper.Value, includes, context, parameters, skipSecurity);
                    return result;
                }
                catch (Exception e)
                {
                    techLogger.Error(e);
                    exception = e;

                    try
                    {
                        // On the error path, result is null if the failure came before the save
                        // completed, or the saved entity if it came later.
                        await FireOnAfterSaveAsync(result, entity, securityFilterExpressionWrapper, dataSetNotifyeesWrapper.Value, includes, context, parameters, skipSecurity, e);
                    }
                    catch (Exception ie)
                    {
                        techLogger.Error(ie, "OnAfterSave error while handling an Save exception");
                    }
                    await transaction.LeaveAsync(exception, transactionParticipant);

                    throw;
                }
                finally
                {
                    if (exception == null) await transaction.LeaveAsync(null, transactionParticipant);
                }
            }
            finally
            {
                await AuditEndDataWriteAsync(parameters, exception);
            }
        }


        /// <summary>
        /// Save a DataObject of type TENTITY with the possibility of reseting the current user context for the operation
        /// </summary>
        /// <param name="entity">Entity to be saved</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="includes">A list of relationships to be eagerly loaded always or for this specific method call</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
        public virtual async Task<TENTITY?> SaveAsync(TENTITY? entity, LambdaExpression? securityFilterExpression = null,
            List<string>? includes = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            // The plain overload always uses deep mapping. The settings overload takes
            // DeepDataMapping from the settings.
            return await SaveAsync(entity, true, securityFilterExpression, includes, context, parameters, skipSecurity);
        }

        public async Task<TENTITY> SaveOutOfTransactionAsync(TENTITY entity, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            // The save runs with services from a new DI scope, so the transaction, dataset and
            // data provider resolved there are the scope's own rather than this provider's.
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                var threadContext = scope.ServiceProvider.GetRequiredService<IThreadContext>();

                threadContext.BaseUrl = _threadContext.BaseUrl;
                threadContext.DbKey = _threadContext.DbKey;
                threadContext.UserToken = _threadContext.UserToken;
                threadContext.ApplicationToken = _threadContext.ApplicationToken;
                // The new scope takes over URL, database key and tokens from the caller's thread
                // context but not its session.
                threadContext.Session = null;

                var dataset = scope.ServiceProvider.GetRequiredService<IObjectsDataSet>();
                // The entity is copied into an instance from the new scope, so the save works on
                // the scope's own dataset. The caller's object and dataset are left as they were.
                TENTITY scopedEntity = scope.ServiceProvider.GetRequiredService<TENTITY>();
                scopedEntity.CopyValuesFrom(entity, false);

                dataset.AddObject(scopedEntity);
                IDataProvider<TENTITY> dataProvider = scope.ServiceProvider.GetRequiredService<IDataProvider<TENTITY>>();
                scopedEntity = await dataProvider.SaveAsync(scopedEntity, parameters: parameters, skipSecurity: skipSecurity);

                dataset = _serviceProvider.GetRequiredService<IObjectsDataSet>();
                // The saved values are copied into a new instance that is added to this provider's
                // dataset. The caller's entity is not updated, so callers must use the returned
                // object.
                TENTITY result = _serviceProvider.GetRequiredService<TENTITY>();
                result.CopyValuesFrom(scopedEntity, false);

                dataset.AddObject(result);
                return result;
            }
        }
    
    /// <summary>
    /// Counts the DataObject of the specified type 
    /// </summary>
    ///<param name="filterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
    /// <param name="filterPredicate">The filter as a string using <a href="#SqlPredicateDifferences">the filter syntax</a></param>
    /// <param name="filterArguments">The parameters in the filterPredicate if any.</param>
    /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
    /// <param name="parameters">Allows setting key/value pairs to be used by the implementatin layers</param>
    /// <returns>An int representing the count asked</returns>
    public virtual async Task<int> CountAsync(LambdaExpression? filterExpression = null, string filterPredicate = null, 
            object[]? filterArguments = null, IObjectsDataSet? context = null, Dictionary<string, object>? parameters = null, bool skipSecurity = false)
        {
            EnsureInitialized();
            context = context ?? _serviceProvider.GetRequiredService<IObjectsDataSet>();
            parameters = parameters ?? EnsureParameters();

            var transaction = this.EnsureTransaction(parameters);
            TransactionParticipant transactionParticipant = transaction != null ? new TransactionParticipant
            {
                Who = this,
                Id = System.Guid.NewGuid().ToString(),
                Info = $"DataProvider.Count({typeof(TENTITY).Name})"
            } : null;

            await transaction.JoinAsync(parameters, "DataProvider.Count", transactionParticipant);

            var filterExpressionWrapper = new ValueWrapper<LambdaExpression>(filterExpression);
            var filterPredicateWrapper = new ValueWrapper<string>(filterPredicate);
            var filterArgumentsWrapper = new ValueWrapper<object?[]?>(filterArguments);
            try
            {
                int result = 0;
                Exception exception = null;
                try
                {
                    int? fromCache = await FireOnBeforeCountAsync(filterExpressionWrapper , filterPredicateWrapper, filterArgumentsWrapper, context, parameters, skipSecurity);

                    if (fromCache == null)
                    {
                        result = await DoCountAsync(filterExpressionWrapper.Value, filterPredicateWrapper.Value, filterArgumentsWrapper.Value, context, parameters);
                    }
                    else
                    {
                        result = fromCache.Value;
                    }
                    // After-handlers may override the count. For example, if no before-handler
                    // supplies a value, DoCountAsync returns 12 and an after-handler sets 10, then
                    // 10 is returned.
                    int? countAfter = await FireOnAfterCountAsync(filterExpressionWrapper, filterPredicateWrapper, filterArgumentsWrapper, context, parameters, skipSecurity);

                    if (countAfter != null)
                    {
                        result = countAfter.Value;
                    }

                    return result;
                }
                catch (Exception e)
                {
                    // On failure, Count runs no after-handlers, unlike Get, GetCollection, Save
                    // and Delete. It only leaves the transaction and rethrows.
                    exception = e;
                    techLogger.Error(e);

                    await transaction.LeaveAsync(exception, transactionParticipant);
                    throw;
                }
                finally
                {
                    if (exception == null) await transaction.LeaveAsync(null, transactionParticipant);
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns the parameters of a transaction already in progress, so keys added by this call,
        /// such as DeepDataMapping during Save, are visible in that shared dictionary. Otherwise it
        /// returns a new empty dictionary.
        /// </summary>
        private Dictionary<string, object> EnsureParameters()
        {
            if (_dataProviderTransaction != null && _dataProviderTransaction.IsTransactionInProgress) return _dataProviderTransaction.Parameters;

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Tracks nesting of write operations on the shared transaction so only the outermost begin
        /// reaches the audit. For example, a Save that triggers a nested Save moves WriteDepth 0→1
        /// (audit begin), then 1→2; the ends move it 2→1, then 1→0 (audit end).
        /// </summary>
        private async Task AuditBeginDataWriteAsync(Dictionary<string, object>? parameters)
        {
            if (_transaction.WriteDepth == 0)
            {
                if (_transactionAudit != null) await _transactionAudit.OnBeginDataWriteOperationAsync(parameters);
            }

            ++_transaction.WriteDepth;
        }

        private async Task AuditEndDataWriteAsync(Dictionary<string, object>? parameters, Exception? exception = null)
        {
            // Guards against going below zero when an end is reached without a matching begin, so
            // the audit end fires only once for the outermost operation.
            if (_transaction.WriteDepth > 0)
            {
                --_transaction.WriteDepth;
                if (_transaction.WriteDepth == 0)
                {
                    if (_transactionAudit != null) await _transactionAudit.OnEndDataWriteOperationAsync(parameters, exception);
                }
            }
        }

        private async Task AuditOnBeforeSaveAsync(IDataObject entity, Dictionary<string, object>? parameters)
        {
            if (_transactionAudit != null) await _transactionAudit.OnBeforeSaveAsync(entity, parameters);
        }

        private async Task AuditOnAfterSaveAsync(IDataObject entity, Dictionary<string, object>? parameters, Exception? exception)
        {
            if (_transactionAudit != null) await _transactionAudit.OnAfterSaveAsync(entity, parameters, exception);
        }

        private async Task AuditOnBeforeDeleteAsync(IDataObject entity, Dictionary<string, object>? parameters)
        {
            if (_transactionAudit != null) await _transactionAudit.OnBeforeDeleteAsync(entity, parameters);
        }

        private async Task AuditOnAfterDeleteAsync(IDataObject entity, Dictionary<string, object>? parameters, Exception? exception)
        {
            if (_transactionAudit != null) await _transactionAudit.OnAfterDeleteAsync(entity, parameters, exception);
        }

        private async Task NotifyDataObjectDeletedAsync(IDataObject objectBeforeChange, Dictionary<string, object>? parameters, Exception? exception)
        {
            if (_transactionAudit != null) await _transactionAudit.OnAfterDeleteAsync(objectBeforeChange, parameters, exception);
        }

        /// <summary>
        /// Reuses the transaction already bound to the parameters, or creates one. A null
        /// dictionary is replaced by a local one the caller never sees.
        /// </summary>
        private IDataProviderTransaction EnsureTransaction(Dictionary<string, object>? parameters)
        {
            if (parameters == null) parameters = new Dictionary<string, object>();

            ITransactionProvider transactionProvider = _serviceProvider.GetRequiredService<ITransactionProvider>();

            var transaction = transactionProvider.GetTransaction(parameters);
            if (transaction == null) transaction = transactionProvider.NewTransaction(parameters);
            return transaction;
        }

        
        /// <summary>
        /// Calls DoDeleteAsync directly, without events, audit or joining a transaction. Parameters
        /// come from the settings' transaction, or are null.
        /// </summary>
        public async Task DeleteRawAsync(IDataObject obj, DataProviderDeleteSettings settings)
        {
            var parameters = settings.Transaction == null ? null : settings.Transaction.Parameters;
            var entity = obj as TENTITY;
            await DoDeleteAsync(entity, settings.SecurityFilterExpression, settings.Context, parameters);
        }

        /// <summary>
        /// An alternative form of the Delete function - Deletes an DataObject of type TENTITY
        /// </summary>
        /// <param name="entity">Entity to be deleted based on it's Id</param>
        /// <param name="settings">An instance of <see cref="DataProviderDeleteSettings"/> that encloses all possible parameters for the Delete operation.</param>
        public async Task DeleteAsync(TENTITY entity, DataProviderDeleteSettings settings)
        {
            // Takes the parameters from the settings' transaction. Null lets the called overload
            // pick the in-progress transaction's parameters or a new dictionary.
            var parameters = settings.Transaction == null ? null : settings.Transaction.Parameters;
            await DeleteAsync(entity, settings.SecurityFilterExpression, settings.Context, parameters, settings.SkipSecurity);
        }

        public async Task DeleteAsync(IDataObject entity, DataProviderDeleteSettings settings)
        {
            // An object that is not a TENTITY is passed on as null.
            await DeleteAsync(entity as TENTITY, settings);
        }

        /// <summary>
        /// An alternative form of the Get function - Retreives an DataObject of type TENTITY
        /// </summary>
        /// <param name="entity">Is an instance of the data object with a populated Id field.</param>
        /// <param name="settings">An instance of <see cref="DataProviderGetSettings"/> that encloses all possible parameters for the Get operation.</param> 
        public async Task<TENTITY> GetAsync(TENTITY entity, DataProviderGetSettings settings)
        {
            Dictionary<string, object>? parameters = settings.Transaction == null ? null : settings.Transaction.Parameters;
            return await GetAsync(entity, settings.SecurityFilterExpression, settings.Includes, settings.Context, parameters, settings.SkipSecurity);
        }

        /// <summary>
        /// An alternative form of the GetCollection function - Retreives a collection of DataObject of type TENTITY
        /// </summary>
        /// <param name="settings">An instance of <see cref="DataProviderGetCollectionSettings"/> that encloses all possible parameters for the GetCollection operation.</param>
        public async Task<DataObjectCollection<TENTITY>> GetCollectionAsync(DataProviderGetCollectionSettings settings)
        {
            Dictionary<string, object>? parameters = settings.Transaction == null ? null : settings.Transaction.Parameters;
            return await GetCollectionAsync(settings.SecurityFilterExpression, settings.FilterPredicate, settings.FilterArguments, settings.OrderByPredicate, settings.PageNumber, settings.PageSize, settings.Includes, settings.Context, parameters, settings.SkipSecurity);
        }

        /// <summary>
        /// An alternative form of the Save function - Saves an DataObject of type TENTITY
        /// </summary>
        /// <param name="entity">Parameter is a <see cref="DataObject"/> instance that will populate the DataPersistance instance to update.</param>
        /// <param name="settings">An instance of <see cref="DataProviderSaveSettings"/> that encloses all possible parameters for the Save operation.</param>
        public async Task<TENTITY?> SaveAsync(IDataObject entity, DataProviderSaveSettings settings)
        {
            return await SaveAsync(entity as TENTITY, settings);
        }

        /// <summary>
        /// An alternative form of the Save function - Saves an DataObject of type TENTITY
        /// </summary>
        /// <param name="entity">Parameter is a <see cref="DataObject"/> instance that will populate the DataPersistance instance to update.</param>
        /// <param name="settings">An instance of <see cref="DataProviderSaveSettings"/> that encloses all possible parameters for the Save operation.</param>
        public async Task<TENTITY?> SaveAsync(TENTITY? entity, DataProviderSaveSettings settings)
        {
            var parameters = settings.Transaction == null ? null : settings.Transaction.Parameters;
            return await SaveAsync(entity, settings.DeepDataMapping, settings.SecurityFilterExpression, settings.Includes, settings.Context, parameters, settings.SkipSecurity);
        }

        /// <summary>
        /// An alternative form of the Count function - Counts an DataObject of type TENTITY
        /// </summary>
        /// <param name="settings">An instance of <see cref="DataProviderCountSettings"/> that encloses all possible parameters for the Count operation.</param>
        /// <returns>An int representing the count asked</returns>
        public async Task<int> CountAsync(DataProviderCountSettings settings)
        {
            Dictionary<string, object>? parameters = settings.Transaction == null? null : settings.Transaction.Parameters;
            return await CountAsync(settings.SecurityFilterExpression, settings.FilterPredicate, settings.FilterArguments, settings.Context, parameters, settings.SkipSecurity);
        }

        //actual database provider specific implementation for delete

        /// <summary>
        /// Low level abstract method that will perform Delete in the database
        /// </summary>
        /// <param name="entity">Entity to be deleted based on it's Id</param>
        /// <param name="securityFilterExpression">The filter used for row level security based on current user</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Collection of parameters to be sent to the underlying implementation</param>
        protected abstract Task DoDeleteAsync(TENTITY entity, LambdaExpression? securityFilterExpression, IObjectsDataSet context, Dictionary<string, object>? parameters);

        //actual database provider specific implementation for get


        /// <summary>
        /// Low level abstract method that will perform Get in the database
        /// </summary>
        /// <param name="includes">Is an instance of the data object with a populated Id field.</param>
        /// <param name="securityFilterExpression">The filter used for row level security based on current user</param>
        /// <param name="entity">Is an instance of the data object with a populated Id field.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Collection of parameters to be sent to the underlying implementation</param>
        /// <returns>Null when the entity was not found.</returns>
        protected abstract Task<TENTITY?> DoGetAsync(TENTITY? entity, LambdaExpression? securityFilterExpression, 
            List<string>? includes, IObjectsDataSet context, Dictionary<string, object>? parameters);

        //actual database provider specific implementation for collection get

        /// <summary>
        /// Low level abstract method that will perform GetCollection in the database
        /// </summary>
        /// <param name="dynamicFilterExpression">The filter as a string using <a href="#SqlPredicateDifferences">the filter syntax</a></param>
        ///  <param name="dynamicFilterArguments">The parameters in the dynamicFilterExpression if any.</param>
        /// <param name="filterExpression">The filter used for row level security based on current user</param>
        /// <param name="pageNumber">With pageSize is used to create the pages of results</param>
        /// <param name="pageSize">With pageNumber is used to create the pages of results</param>
        /// <param name="includes">Is an instance of the data object with a populated Id field.</param>
        /// <param name="orderByPredicate">String expression indicating the ordering criteria</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Collection of parameters to be sent to the underlying implementation</param>
        protected abstract Task<DataObjectCollection<TENTITY>> DoGetCollectionAsync(LambdaExpression? filterExpression,
            string? dynamicFilterExpression, object?[]? dynamicFilterArguments, string? orderByPredicate, int pageNumber,
            int pageSize, List<string>? includes, IObjectsDataSet context, Dictionary<string, object>? parameters);
        
        //actual database provider specific implementation for save


        /// <summary>
        /// Low level abstract method that will perform Save in the database
        /// </summary>
        /// <param name="entity">Entity to be saved</param>
        ///<param name="securityFilterExpression">The <see cref="Expression" /> used as a filter when performing the operation.</param>
        /// <param name="includes">Is an instance of the data object with a populated Id field.</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Collection of parameters to be sent to the underlying implementation</param>
        /// <returns></returns>
        protected abstract Task<TENTITY?> DoSaveAsync(TENTITY? entity, LambdaExpression? securityFilterExpression,
            List<string>? includes, IObjectsDataSet context, Dictionary<string, object>? parameters);

        //actual database provider specific implementation for count


        /// <summary>
        /// Low level abstract method that will perform Count in the database
        /// </summary>
        /// <param name="dynamicFilterExpression">The filter as a string using <a href="#SqlPredicateDifferences">the filter syntax</a></param>
        /// <param name="dynamicFilterArguments">The parameters in the dynamicFilterExpression if any.</param>
        ///<param name="filterExpression">The filter used for row level security based on current user</param>
        /// <param name="context"> An <see cref="IObjectsDataSet"/> object that is used as caching structure for DataObject retieved through the Where expressions</param>
        /// <param name="parameters">Collection of parameters to be sent to the underlying implementation</param>
        /// <returns>An int representing the count asked</returns>
        protected abstract Task<int> DoCountAsync(LambdaExpression? filterExpression, 
            string? dynamicFilterExpression, object?[]? dynamicFilterArguments, IObjectsDataSet context, Dictionary<string, object>? parameters);

        /// <summary>
        /// Pairs a changed object with its data provider, held as object so its events are reached
        /// through dynamic binding.
        /// </summary>
        private struct DatasetNotifyee
        {
            public IDataObject Entity;
            public object DataProviderToNotify;
        }
    }
}
