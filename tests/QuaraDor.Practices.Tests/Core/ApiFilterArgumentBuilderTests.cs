/*
 * Checks the filter-argument round trip. Values become typed entries and pass through JSON, then
 * DeserializeApiFilterArguments rebuilds them from TypeName, IsNullable and Value and refuses type
 * names it will not resolve.
 */
using Newtonsoft.Json;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Xunit;

namespace QuaraDor.Practices.Tests.Core;

public class ApiFilterArgumentBuilderTests
{
    private readonly IApiFilterArgumentBuilder _builder = new ApiFilterArgumentBuilder();

    [Fact]
    public void ArgumentsComeBackTypedThroughJson()
    {
        var id = Guid.NewGuid();
        var date = new DateTime(2024, 3, 1, 10, 30, 0, 125, DateTimeKind.Utc);
        // One of each kind whose type must survive: an int, a Guid, a UTC date with milliseconds,
        // a string, an array of nullable ints and a bare null.
        object[] arguments = { 42, id, date, "text", new int?[] { 1, null, 3 }, null };

        var json = JsonConvert.SerializeObject(_builder.ConvertObjectArrayToApiFilterArguments(arguments));
        var result = _builder.DeserializeApiFilterArguments(json);

        Assert.Equal(42, result[0]);
        Assert.Equal(id, result[1]);
        Assert.Equal((date, DateTimeKind.Utc), ((DateTime)result[2], ((DateTime)result[2]).Kind));
        Assert.Equal("text", result[3]);
        Assert.Equal(new int?[] { 1, null, 3 }, result[4]);
        Assert.Null(result[5]);
    }

    [Fact]
    public void NullOfAValueTypeComesBackAsNullableType()
    {
        // A null flagged IsNullable for a value type comes back as a NullableType<int> wrapper
        // rather than a plain null, so the argument keeps its type.
        var json = "[{\"TypeName\":\"System.Int32\",\"IsNullable\":true,\"Value\":null}]";

        var result = _builder.DeserializeApiFilterArguments(json);

        var nullable = Assert.IsType<NullableType<int>>(result[0]);
        Assert.Null(nullable.Value);
    }

    [Theory]
    [InlineData("[{\"TypeName\":\"System.Int32, System.Private.CoreLib\",\"Value\":\"1\"}]")]
    [InlineData("[{\"TypeName\":\"No.Such.Type\",\"Value\":\"1\"}]")]
    public void TypeWithAssemblyPartOrUnknownIsRefused(string json)
    {
        var ex = Assert.Throws<InvalidOperationException>(() => _builder.DeserializeApiFilterArguments(json));
        Assert.StartsWith("Invalid type name", ex.Message);
    }

    [Fact]
    public void ValueThatDoesNotConvertAndBadJsonFail()
    {
        // A value that will not convert surfaces as FormatException, while JSON that does not
        // parse is wrapped in GOServerException.
        Assert.Throws<FormatException>(() => _builder.DeserializeApiFilterArguments("[{\"TypeName\":\"System.Int32\",\"Value\":\"abc\"}]"));
        Assert.Throws<GOServerException>(() => _builder.DeserializeApiFilterArguments("[{\"TypeName\":"));
    }
}
