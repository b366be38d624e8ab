/*
 * Covers small data-layer helpers: reading a property's value and match kind out of a filter
 * predicate string, setting and reading options in a parameter dictionary, and collecting prefetch
 * associations per entity name.
 */
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.DataProviders;
using Xunit;
using MatchType = QuaraDor.Practices.LayerSupportClasses.DataLayer.DataProviders.MatchType;

namespace QuaraDor.Practices.Tests.Core;

public class DataLayerHelpersTests
{
    /// <summary>
    /// The test on Name is found whether it stands alone or is joined with tests on other
    /// properties, and == gives Equals. Escaped quotes come back still escaped. A predicate only on
    /// another property gives null and NoMatch.
    /// </summary>
    [Theory]
    [InlineData("e => e.Name == \"bob\" || e.Age > 3", "bob", MatchType.Equals)]
    [InlineData("e => e.Name.Contains(\"ob\")", "ob", MatchType.Contains)]
    [InlineData("e => e.Name.StartsWith(\"bo\")", "bo", MatchType.StartWith)]
    [InlineData("e => e.Name.Contains(\"smith\") && e.Phone.StartsWith(\"+31\")", "smith", MatchType.Contains)]
    [InlineData("e => e.Name.StartsWith(\"+31\") && e.Email.Contains(\"smith\")", "+31", MatchType.StartWith)]
    [InlineData("e => e.Name == \"say \\\"hi\\\"\"", "say \\\"hi\\\"", MatchType.Equals)]
    [InlineData("e => e.Nickname == \"bob\"", null, MatchType.NoMatch)]
    public void PropertyIsReadFromFilterPredicate(string filter, string expected, MatchType expectedMatch)
    {
        var value = DataProviderHelper.GetPropertyFromFilter(filter, "Name", out var matchType);

        Assert.Equal(expected, value);
        Assert.Equal(expectedMatch, matchType);
    }

    [Fact]
    public void ParameterOptionsAreSetAndRead()
    {
        var parameters = new Dictionary<string, object>();
        // A null dictionary reads as disabled.
        Assert.False(ParameterKeys.IsOptionEnabled(null, ParameterKeys.DryDelete));

        ParameterKeys.EnsureParameter(parameters, ParameterKeys.DryDelete);
        Assert.True(ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.DryDelete));

        // EnsureParameter with no value stores true, and passing false overwrites it.
        ParameterKeys.EnsureParameter(parameters, ParameterKeys.DryDelete, false);
        Assert.False(ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.DryDelete));

        ParameterKeys.EnsureParameter(parameters, ParameterKeys.WebRequestTimeout, 30);
        Assert.Equal(30, parameters[ParameterKeys.WebRequestTimeout]);
        // A non-boolean value such as 30 is stored as given and does not count as an enabled
        // option.
        Assert.False(ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.WebRequestTimeout));
    }

    [Fact]
    public void PrefetchesAreKeptPerEntity()
    {
        var parameters = new Dictionary<string, object>();
        Assert.False(PrefetchAssociations.HasPrefetchForEntity("Order", parameters));

        PrefetchAssociations.Add("Order", "Lines", parameters);
        PrefetchAssociations.Add("Order", "Customer", parameters);
        PrefetchAssociations.Add("Order", "Lines", parameters);

        // The repeated "Lines" is ignored: each entity keeps an association once, in the order
        // first added, and other entity names stay empty.
        Assert.Equal(new[] { "Lines", "Customer" }, PrefetchAssociations.Get("Order", parameters));
        Assert.True(PrefetchAssociations.HasPrefetchForEntity("Order", parameters));
        Assert.False(PrefetchAssociations.HasPrefetchForEntity("Customer", parameters));
    }
}
