using QuaraDor.Practices.ORMSupportClasses.TransactionParameters;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    /// <summary>
    /// String literals of parameter keys to overcome magic strings
    /// </summary>
    public class ParameterKeys: QuaraDor.Practices.ORMSupportClasses.TransactionParameters.ParameterKeys
    {
        //ORM prefetch key used when prefetch relations are set
        public const string ORMPrefetch = "ORM.Prefetch";
        //User.SkipSecurity means we should not check security during Save operation (but Refetch only)
        public const string ORMSaveRefetchSkipSecurity = "ORM.Refetch.SkipSecurity";
        //DataMappers.Deep means we should include all properties, without any filtering
        public const string DeepDataMapping = "DataMappers.Deep";
        //DeleteHandler.DryDelete means we just check whether the underlying data and bl object allows the user
        //to delete. So the processor does not really need to perform the delete operation, but should throw
        //an exception if the user does not have permissions to do so
        public const string DryDelete = "DeleteHandler.DryDelete";
        public const string DeleteStack = "DeleteHandler.DeleteStack";
        public const string DeleteStackJsonEncoded = "DeleteHandler.DeleteStack.JsonEncoded";
		public const string Transaction = "Transactions.Transaction";
		public const string TransactionId = "Transactions.TransactionId";
        public const string DataAccessAdapter = "Transactions.DataAccessAdapter";
        public const string TransactionParticipantCount = "Transactions.TransactionParticipantCount";
		public const string TransactionCommitLockedOut = "TransactionCommitLockedOut";
		public const string TaskContext = "GOTask.Context";
        public const string SkipChangeTracking = "Feature.ChangeTracking.SkipChangeTracking";
		public const string WebRequestTimeout = "SDK.WebRequestTimeout";
		public const string DataProviderCountQuery = "DataProvider.Count.Query";
		public const string DataProviderGetCollectionLatePaging = "DataProvider.GetCollection.LatePaging";
        public const string SDKSaveIncludeDirtyObjectsOnly = "SDK.Save.IncludeDirtyObjectsOnly";

        /// <summary>
        /// Adds the key or overwrites its value, so repeated calls keep the last value. parameters
        /// must not be null, and value types are boxed.
        /// </summary>
        public static void EnsureParameter<T>(Dictionary<string, object> parameters, string key, T value)
        {
			if (!parameters.ContainsKey(key))
				parameters.Add(key, value);
			else
                parameters[key] = value;
        }
        /// <summary>
        /// Called without b, this sets the flag to true. The non-generic overload is chosen over
        /// the generic one for bool arguments.
        /// </summary>
        public static void EnsureParameter(Dictionary<string, object> parameters, string key, bool b = true) 
        {
			EnsureParameter<bool>(parameters, key, b);
        }

        /// <summary>
        /// Only a stored bool counts. A missing key, null parameters, or a value of another type
        /// (such as the string "true") all read as false.
        /// </summary>
        public static bool IsOptionEnabled(Dictionary<string, object> parameters, string key)
        {
            object value = false;
            if (parameters != null
                && parameters.TryGetValue(key, out value)
                && value is bool)
                return (bool)value;
            else
                return false;
        }
    }
    /// <summary>
    /// Allows easy management of prefetches in Parameters
    /// </summary>
    public static class PrefetchAssociations
    {
        /// <summary>
        /// Adds an association to prefetch
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="relationFieldName"></param>
        /// <param name="parameters"></param>
        public static void Add(string entityName, string relationFieldName, Dictionary<string, object> parameters)
        {
			// Prefetches are stored under ORM.Prefetch as a map from entity name to a set of
			// relation names, created on first use. For example, adding Address twice and Orders
			// once for Person gives Person -> {Address, Orders}, because the set drops duplicates.
			parameters.TryGetValue(ParameterKeys.ORMPrefetch, out object value);

            if (value == null)
            {
                value = new Dictionary<string, HashSet<string>>();
                parameters.Add(ParameterKeys.ORMPrefetch, value);
            }

            var prefetchDictionary = value as Dictionary<string, HashSet<string>>;

            if (!prefetchDictionary.ContainsKey(entityName))
            {
                prefetchDictionary.Add(entityName, new HashSet<string>() { relationFieldName });
            }
            else
            {
                prefetchDictionary[entityName].Add(relationFieldName);
            }
        }
		/// <summary>
		/// Returns whether a prefetch exists for the given entity
		/// </summary>
		/// <param name="entityName"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public static bool HasPrefetchForEntity(string entityName, Dictionary<string, object> parameters)
        {
            // True only when at least one relation has been added for this exact entity name.
            return Get(entityName, parameters).Any();
        }
        /// <summary>
        /// Returns the relation fields to prefetch for the given entity
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static IEnumerable<string> Get(string entityName, Dictionary<string, object> parameters)
        {
            // Returns the stored set itself, not a copy, so changes made through the result alter
            // the prefetches in parameters. Entity names are matched case-sensitively.
            parameters.TryGetValue(ParameterKeys.ORMPrefetch, out var value);
            if (value == null)
            {
                return Enumerable.Empty<string>();
            }
            else
            {
                var prefetchDictionary = value as Dictionary<string, HashSet<string>>;

                if (prefetchDictionary.ContainsKey(entityName))
                {
                    return prefetchDictionary[entityName];
                }

                return Enumerable.Empty<string>();
            }
        }
    }
}
