using QuaraDor.Practices.ORMSupportClasses;
using System.Linq.Expressions;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{

    /// <summary>
    /// Abstract class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider either fetching,
    /// inserting, updating, or deleting data  
    /// </summary>
    public abstract class DataProviderSettings
    {

        protected IServiceProvider _serviceProvider;

        /// <summary>
        /// This constructor only stores the provider and does not run the parameterless
        /// constructor, so DeepDataMapping stays false here.
        /// </summary>
        public DataProviderSettings(IServiceProvider provider) {
            _serviceProvider = provider;
        }
        /// <summary>
        /// A transaction that this operation participates in
        /// </summary>
        public IDataProviderTransaction Transaction { get; set; }
        /// <summary>
        /// A filter expression that will be used when fetching an object or a collection. 
        /// For example its used when deciding what items can and cannot be seen by current user
        /// </summary>
        public LambdaExpression SecurityFilterExpression { get; set; }
        /// <summary>
        /// The DataSet that this operation participates in
        /// </summary>
        public IObjectsDataSet Context { get; set; }
        /// <summary>
        /// Skip security checks. Used during internal operations, so the 
        /// data provider does not need to do any security checks
        /// </summary>
        public bool SkipSecurity { get; set; }
        /// <summary>
        /// Whether or not to map deeply, i.e., graphs or only roots i.e., this object
        /// </summary>
        public bool DeepDataMapping { get; set; }
        /// <summary>
        /// Only this constructor sets deep mapping on. Derived settings classes reach it through
        /// their implicit base() call, which leaves _serviceProvider null.
        /// </summary>
        public DataProviderSettings() {
            DeepDataMapping = true;
        }
    }
    /// <summary>
    /// A class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider for deleting
    /// the data  
    /// </summary>
    public class DataProviderDeleteSettings : DataProviderSettings
    {
        /// <summary>
        /// Chains to the parameterless base constructor, so DeepDataMapping starts true and no
        /// service provider is stored.
        /// </summary>
        public DataProviderDeleteSettings() { }

        /// <summary>
        /// Copies the delete hook's filter expression into SecurityFilterExpression, along with
        /// Context and SkipSecurity. Transaction and DeepDataMapping keep their current values.
        /// args must not be null. Returns this so the call can be chained after construction.
        /// </summary>
        public DataProviderDeleteSettings Initialize(OnBeforeDeleteEventArgs args) {
            SecurityFilterExpression = args.FilterExpression;
            Context = args.Context;
            SkipSecurity = args.SkipSecurity;
            return this;
        }
    }
    //-------- GetEntity -------------------------------------------------------------------------------------------
    /// <summary>
    /// A class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider either for fetching
    /// the data  
    /// </summary>
    public class DataProviderGetSettings : DataProviderSettings
    {
        /// <summary>
        /// List of object relations that need fetching in the same database call (prefetch fields) 
        /// </summary>
        public List<string> Includes { get; set; }
        /// <summary>
        /// Like the other settings classes, DeepDataMapping starts true and no service provider is
        /// stored.
        /// </summary>
        public DataProviderGetSettings() { }

    }
    //-------- SaveEntity ---------------------------------------------------------------------------

    /// <summary>
    /// A class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider for inserting or updating
    /// the data  
    /// </summary>
    public class DataProviderSaveSettings : DataProviderSettings
    {
        /// <summary>
        /// List of object relations that need fetching in the same database call for the refetch operation (prefetch relations) 
        /// </summary>
        public List<string> Includes { get; set; }

        public DataProviderSaveSettings() { }

    }
    //-------- CountEntities ---------------------------------------------------------------------------

    /// <summary>
    /// A class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider either for counting
    /// the data  
    /// </summary>
    public class DataProviderCountSettings : DataProviderSettings
    {
        /// <summary>
        /// String representation of the filter expressoin
        /// </summary>
        public string FilterPredicate { get; set; }

        /// <summary>
        /// Filter expression parameters (such as strings, other non-complex filter objects)
        /// </summary>
        public object[] FilterArguments { get; set; }

        public DataProviderCountSettings() { }

    }
    //-------- GetEntityCollection ---------------------------------------------------------------------------

    /// <summary>
    /// A class that incapsulates all settings that might be used
    /// by data processors when invoked by the data provider either for fetching
    /// the data for collection objects (not including count operation)  
    /// </summary>
    public class DataProviderGetCollectionSettings : DataProviderCountSettings
    {
        /// <summary>
        /// List of object relations that need fetching in the same database call (prefetch fields) 
        /// </summary>
        public List<string> Includes { get; set; }

        /// <summary>
        /// Order by predicate, example Address.Id asc
        /// </summary>
        public string OrderByPredicate { get; set; }

        /// <summary>
        /// Page number, 1-based, or -1 when no paged data is required
        /// </summary>
        public int PageNumber { get; set; }
        /// <summary>
        /// Page size, or -1 when no paged data is required
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Inherits FilterPredicate and FilterArguments from the count settings. PageNumber and
        /// PageSize stay 0 unless a caller sets them, so an unpaged request must set both to -1
        /// explicitly.
        /// </summary>
        public DataProviderGetCollectionSettings() { }

    }

}
