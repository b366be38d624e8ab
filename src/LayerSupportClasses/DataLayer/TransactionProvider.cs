/*
 * Hands out transaction objects through a parameters dictionary. A new transaction stores the
 * injected client transaction under ParameterKeys.Transaction, and later lookups read it back from
 * that same dictionary. When that entry is missing, the separately injected data-provider
 * transaction is returned instead.
 */
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.ORMSupportClasses;
using System;
using System.Collections.Generic;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    /// <summary>
    /// Provides tranactions for a specific type of data provider
    /// </summary>
    public class TransactionProvider : ITransactionProvider
    {
        IClientTransaction _clientTransaction;
        IDataProviderTransaction _dataProviderTransaction;

        public TransactionProvider(IClientTransaction clientTransaction, IDataProviderTransaction dataProviderTransaction)
        {
            _clientTransaction = clientTransaction;
            _dataProviderTransaction = dataProviderTransaction;
        }

        /// <summary>
        /// Get a new Transaction object
        /// </summary>
        /// <param name="parameters"></param>
        public IDataProviderTransaction NewTransaction(Dictionary<string, object> parameters)
        {
            if (parameters == null)
                throw new Exception("DatabaseTransactionProvider.NewTransaction - parameters cannot be null");

            // A dictionary that already holds a transaction is refused rather than overwritten, so
            // one parameters set never points at two transactions.
            if (parameters.ContainsKey(ParameterKeys.Transaction))
                throw new Exception("DatabaseTransactionProvider.NewTransaction - parameters already contain a transaction instance");

            // Adding this entry is what lets GetTransaction on the same dictionary find it. Each
            // call stores and returns the same injected object rather than creating a new one.
            parameters.Add(ParameterKeys.Transaction, _clientTransaction);

            return _clientTransaction;
        }

        /// <summary>
        /// Get an existing Transaction object
        /// </summary>
        /// <param name="parameters"></param>
        public IDataProviderTransaction GetTransaction(Dictionary<string, object> parameters)
        {
            if (parameters != null && parameters.ContainsKey(ParameterKeys.Transaction))
            {
                return parameters[ParameterKeys.Transaction] as IDataProviderTransaction;
            }
            else
                return _dataProviderTransaction;
        }
    }
}
