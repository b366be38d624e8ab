/*
 * Checks that IdentifyingFieldsCollection, a composite key of two to four typed fields, compares
 * and hashes by value and position.
 */
using QuaraDor.Practices.ORMSupportClasses;
using Xunit;

namespace QuaraDor.Practices.Tests.Core;

public class IdentifyingFieldsCollectionTests
{
    [Fact]
    public void EqualKeysAreEqualWithEqualHashes()
    {
        var id = Guid.NewGuid();
        var a = new IdentifyingFieldsCollection<Guid, string, int>(id, "x", 1);
        var b = new IdentifyingFieldsCollection<Guid, string, int>(id, "x", 1);

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        // Equal keys collapse to one entry in a hash set.
        Assert.Single(new HashSet<object> { a, b });
    }

    [Fact]
    public void KeysDifferingInAFieldOrOrderOrTypeAreNotEqual()
    {
        var a = new IdentifyingFieldsCollection<int, int>(1, 2);

        Assert.NotEqual(a, new IdentifyingFieldsCollection<int, int>(2, 1));
        // Swapped fields must also hash differently, so the hash depends on each field's position.
        Assert.NotEqual(a.GetHashCode(), new IdentifyingFieldsCollection<int, int>(2, 1).GetHashCode());
        // The same leading values in three fields instead of two make a different key, and null is
        // never equal.
        Assert.False(a.Equals(new IdentifyingFieldsCollection<int, int, int>(1, 2, 0)));
        Assert.False(a.Equals(null));
    }

    [Fact]
    public void NullFieldsAreHashedAndCompared()
    {
        // Nulls in any position take part in equality and hashing.
        var a = new IdentifyingFieldsCollection<string, string, string, string>("a", null, "c", null);
        var b = new IdentifyingFieldsCollection<string, string, string, string>("a", null, "c", null);

        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, new IdentifyingFieldsCollection<string, string, string, string>("a", "b", "c", null));
    }
}
