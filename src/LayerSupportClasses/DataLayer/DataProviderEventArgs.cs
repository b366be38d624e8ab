/*
 * Defines the argument objects handed to data provider event handlers before and after get,
 * get-collection, save, delete and count operations. Every type here except ValueWrapper derives
 * from DataProviderEventArgs, so each carries the shared Parameters dictionary, the SkipSecurity
 * flag and the change-tracking Context. The before-get, before-get-collection, before-save and
 * before-count types expose a settable Result, and every after type adds an Exception property.
 */
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.ORMSupportClasses.TransactionParameters;
using System.Linq.Expressions;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    public class DataProviderEventArgs : EventArgs {
        /// <summary>
        /// Generic parameters usually carried to 'sub'-processors and used by underlying processors
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; }
        /// <summary>
        /// Skip security checks
        /// </summary>
        public bool SkipSecurity { get; set; }
        /// <summary>
        /// The data context (used for change tracking)
        /// </summary>
		public IObjectsDataSet Context { get; set; }
        /// <summary>
        /// True only when Parameters is non-null, contains the ParameterKeys.DeleteStack entry, and
        /// that entry, read as a DeleteStack, has a Phase other than Complete. A null dictionary or
        /// a missing key gives false.
        /// </summary>
        public bool IsDeleteInProgress {
			get {
				return Parameters != null 
					&& Parameters.ContainsKey(ParameterKeys.DeleteStack) 
					&& (Parameters[ParameterKeys.DeleteStack] as DeleteStack).Phase != DeletePhase.Complete;
			}
		}
    }
    /// <summary>
    /// Wraps a single value of any type in a class instance, so every holder of the same wrapper
    /// sees a change made to Value.
    /// </summary>
    public class ValueWrapper<T> {
        public T Value { get; set; }
        public ValueWrapper(T value) { 
            Value = value;
        }
    }
    /// <summary>
    /// Carries the filter, the entity, the relations to include and a Result slot for a
    /// single-object fetch.
    /// </summary>
    public class OnBeforeGetEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }

        public IDataObject Entity { get; set; }

        public List<string> Includes { get; set; }

        public IDataObject Result { get; set; }
    }

    public class OnAfterGetEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }

        public IDataObject Result { get; set; }

        public IDataObject Entity { get; set; }

        public List<string> Includes { get; set; }

        public Exception Exception { get; set; }
    }
    /// <summary>
    /// Holds both a lambda filter and a string predicate with its arguments, plus ordering and
    /// paging values for a collection fetch.
    /// </summary>
    public class OnBeforeGetCollectionEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public string FilterPredicate { get; set; }
        public object[] FilterArguments { get; set; }
        public string OrderByPredicate { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<string> Includes { get; set; } 
        /// <summary>
        /// Typed as object rather than a collection type, so readers must cast Result to the
        /// concrete collection they expect.
        /// </summary>
        public object Result { get; set; }
    }

    public class OnAfterGetCollectionEventArgs : DataProviderEventArgs
    {
        public object Result { get; set; }
        public LambdaExpression FilterExpression { get; set; }
        public string FilterPredicate { get; set; }
        public object[] FilterArguments { get; set; }
        public string OrderByPredicate { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<string> Includes { get; set; }

        public Exception Exception { get; set; }
    }

    public class OnBeforeSaveEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public IDataObject Entity { get; set; }
        public List<string> Includes { get; set; } 
        public IDataObject Result { get; set; }
    }
    /// <summary>
    /// Extends the before-save arguments only with IsMainEntity.
    /// </summary>
    public class OnBeforeSaveDataSetEventArgs : OnBeforeSaveEventArgs 
    {
        public bool IsMainEntity { get; set; }
    }
    public class OnAfterSaveEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public IDataObject Result { get; set; }
        public IDataObject Entity { get; set; }
        public List<string> Includes { get; set; }
        public Exception Exception { get; set; }
    }
    /// <summary>
    /// Derives directly from DataProviderEventArgs rather than from the after-save type, and keeps
    /// the entity both as it was before the save and as it was refetched afterwards.
    /// </summary>
    public class OnAfterSaveDataSetEventArgs : DataProviderEventArgs
    {
        public bool IsMainEntity { get; set; }
        public IDataObject EntityRefetched { get; set; }
        public IDataObject EntityBeforeSave { get; set; }
        public List<string> Includes { get; set; }
        public Exception Exception { get; set; }
    }
    /// <summary>
    /// Besides the entity being deleted, records DeleteRoot, IsHandled, and whether this pass is a
    /// dry run or the commit phase.
    /// </summary>
    public class OnBeforeDeleteEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public IDataObject Entity { get; set; }
        public IDataObject DeleteRoot { get; set; }
        public bool IsHandled { get; set; }
		public bool IsDry { get; set; }
		public bool IsCommitPhase { get; set; }
    }

    public class OnAfterDeleteEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public IDataObject Entity { get; set; }
		public IDataObject DeleteRoot { get; set; }
        public Exception Exception { get; set; }
        public bool IsDry { get; set; }
		public bool IsCommitPhase { get; set; }
	}

    public class OnBeforeCountEventArgs : DataProviderEventArgs
    {
        public LambdaExpression FilterExpression { get; set; }
        public string FilterPredicate { get; set; }
        public object[] FilterArguments { get; set; }
        /// <summary>
        /// Nullable, so a null Result means no count has been supplied yet.
        /// </summary>
        public int? Result { get; set; }
    }

    public class OnAfterCountEventArgs : DataProviderEventArgs
    {
    
        public LambdaExpression FilterExpression { get; set; }
        public string FilterPredicate { get; set; }
        public object[] FilterArguments { get; set; }
        public Exception Exception { get; set; }
        public int? Result { get; set; }
    }
}
