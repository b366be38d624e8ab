namespace QuaraDor.Practices.ORMSupportClasses.TransactionParameters
{
    /// <summary>
    /// The base of the parameter keys that the data layer adds to.
    /// </summary>
    public class ParameterKeys
    {
    }
}
