/*
 * A transaction that carries named parameters and tells whether a given key is set.
 */
namespace QuaraDor.Practices.ORMSupportClasses
{
    using System.Collections.Generic;

    public interface IParameterisedTransaction
    {
        Dictionary<string, object> Parameters { get; }
        bool IsTransactionParameterSet(string key);
    }
}
