namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.DataProviders
{
    /// <summary>
    /// How a property is compared in a filter predicate.
    /// </summary>
    public enum MatchType
    {
        /// <summary>
        /// Reported when no pattern matched; GetPropertyFromFilter then returns null.
        /// </summary>
        NoMatch,
        Equals,
        Contains,
        StartWith
    }
}
