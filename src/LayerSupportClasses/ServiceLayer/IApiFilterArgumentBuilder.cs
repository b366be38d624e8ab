/*
 * Converts filter values to ApiFilterArgument objects and deserializes argument values back from a
 * string.
 */
namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public interface IApiFilterArgumentBuilder
{
    ApiFilterArgument[] ConvertObjectArrayToApiFilterArguments(object[] filterArguments);
    object[] DeserializeApiFilterArguments(string filterParametersAsString);
}
