namespace QuaraDor.Practices.ORMSupportClasses.NHibernate
{
    /// <summary>
    /// When the SQL parameter values are logged.
    /// </summary>
    public enum ParameterLoggingVerbosity
    {
        /// <summary>
        /// Levels run from no parameter logging to logging on every statement.
        /// </summary>
        Never,
        OnErrorsOnly,
        EntityOperations,
        Always
    }

    /// <summary>
    /// When call stacks are logged.
    /// </summary>
    public enum CallStackVerbosity
    {
        /// <summary>
        /// Same four levels as ParameterLoggingVerbosity, set separately for call stacks.
        /// </summary>
        Never,
        OnErrorsOnly,
        EntityOperations,
        Always
    }
}
