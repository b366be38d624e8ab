/*
 * Turns filter argument objects into type-tagged string records and back again.
 * ConvertObjectArrayToApiFilterArguments records each value's type name, nullability and array
 * shape alongside its text. DeserializeApiFilterArguments reads a JSON array of those records,
 * resolves each type name with GetTypeFromString and rebuilds each value through the type's
 * TypeDescriptor converter. ToArgumentString and FromArgumentString form a matched pair so that
 * DateTime values survive the round trip. JSON errors surface as GOServerException, while unknown
 * types and failed conversions surface as InvalidOperationException or FormatException.
 */
using QuaraDor.Practices.ExceptionHandling;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public class ApiFilterArgumentBuilder : IApiFilterArgumentBuilder
{
    /// <summary>
    /// Returns one record per input, in the same order, and returns null for a null input array.
    /// </summary>
    public ApiFilterArgument[] ConvertObjectArrayToApiFilterArguments(object[] filterArguments)
    {
        if (filterArguments == null) return null;

        ApiFilterArgument[] apiFilterArguments = new ApiFilterArgument[filterArguments.Length];

        for (var i = 0; i < filterArguments.Length; i++)
        {
            var filterArgument = filterArguments[i];
            ApiFilterArgument apiFilterArgument = new();


            if (filterArgument != null)
            {
                var argumentType = filterArgument.GetType();
                // Arrays record their element type rather than the array type. For example, new
                // int?[] { 1, null } gives TypeName System.Int32, IsNullable true and Values ["1",
                // null].
                apiFilterArgument.IsArray = argumentType.IsArray;

                if (apiFilterArgument.IsArray)
                {
                    var elementType = argumentType.GetElementType();
                    apiFilterArgument.IsNullable = Nullable.GetUnderlyingType(elementType) != null;
                    apiFilterArgument.TypeName = apiFilterArgument.IsNullable
                        ? Nullable.GetUnderlyingType(elementType).FullName
                        : elementType.FullName;
                    var array = filterArgument as Array;
                    apiFilterArgument.Values = new string[array.Length];
                    for (var j = 0; j < array.Length; j++)
                    {
                        var element = array.GetValue(j);
                        // Null elements stay null in Values and are not passed to
                        // ToArgumentString.
                        apiFilterArgument.Values[j] = element != null ? ToArgumentString(element) : null;
                    }
                }
                else
                {
                    // Boxing a nullable that has a value yields the underlying type, so GetType
                    // never returns a Nullable here and a non-null scalar records IsNullable
                    // false.
                    apiFilterArgument.IsNullable = Nullable.GetUnderlyingType(argumentType) != null;

                    apiFilterArgument.TypeName = apiFilterArgument.IsNullable
                        ? Nullable.GetUnderlyingType(argumentType).FullName
                        : argumentType.FullName;

                    apiFilterArgument.Value = ToArgumentString(filterArgument);
                }
            }
            else
            {
                // A null argument becomes System.Object with a null Value. On the way back, Object
                // is not a value type, so GetTypeFromString does not wrap it, and the null Value
                // produces a null result.
                apiFilterArgument.TypeName = "System.Object";
                apiFilterArgument.Value = null;
                apiFilterArgument.IsNullable = true;
            }

            apiFilterArguments[i] = apiFilterArgument;
        }

        return apiFilterArguments;
    }

    public object[] DeserializeApiFilterArguments(string filterParametersAsString)
    {
        // Null or empty text gives null rather than an empty array.
        if (string.IsNullOrEmpty(filterParametersAsString)) return null;

        object[] deserializedArguments = null;
        try
        {
            var apiFilterArguments = JsonConvert.DeserializeObject<ApiFilterArgument[]>(filterParametersAsString);

            // An empty JSON array also leaves the result null, so callers see null for both empty
            // and missing input.
            if (apiFilterArguments.Length > 0)
            {

                deserializedArguments = new object[apiFilterArguments.Length];

                for (int i = 0; i < apiFilterArguments.Length; i++)
                {
                    var argument = apiFilterArguments[i];
                    // With IsNullable set, a value type comes back as Nullable<T>. For example,
                    // System.Int32 with IsNullable true resolves to int?, whose converter turns
                    // "5" into 5.
                    var type = GetTypeFromString(argument.TypeName, argument.IsNullable);
                    if (type == null)
                    {
                        throw new InvalidOperationException("Invalid type name: " + argument.TypeName);
                    }

                    TypeConverter converter;
                    try
                    {
                        // The lookup is wrapped so that a failure names the type it was looking
                        // for.
                        converter = TypeDescriptor.GetConverter(type);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"No converter available for type: {type}", ex);
                    }

                    if (argument.IsArray)
                    {
                        // The array is created with the resolved element type, which may be
                        // Nullable<T>, so null slots can hold null for nullable value types.
                        deserializedArguments[i] = Array.CreateInstance(type, argument.Values.Length);
                        for (var j = 0; j < argument.Values.Length; j++)
                        {
                            try
                            {
                                // Null elements of a nullable array are stored directly and skip
                                // the converter.
                                if (argument.IsNullable && argument.Values[j] == null)
                                {
                                    (deserializedArguments[i] as Array).SetValue(null, j);
                                }
                                else
                                {
                                    (deserializedArguments[i] as Array).SetValue(FromArgumentString(converter, type, argument.Values[j]), j);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure on one element is rethrown as FormatException naming
                                // the value and type. This exception escapes the outer catch,
                                // which handles only JsonException.
                                throw new FormatException($"Error converting value '{argument.Values[j]}' to type '{type}'", ex);
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            if (argument.Value == null)
                            {
                                // For a null scalar whose type is Nullable<T>, the result is a
                                // NullableType<T> created with a null argument; for any other type
                                // the result is plain null.
                                var nullableType = Nullable.GetUnderlyingType(type) is Type valueType ? typeof(NullableType<>).MakeGenericType(valueType) : null;
                                deserializedArguments[i] = nullableType == null ? null : Activator.CreateInstance(nullableType, new object[] { null });
                            }
                            else
                            {
                                deserializedArguments[i] = FromArgumentString(converter, type, argument.Value);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new FormatException($"Error converting value '{argument.Value}' to type '{type}'", ex);
                        }
                    }
                }
            }
        }
        catch (JsonException ex)
        {
            // Only JSON parsing errors are wrapped here. InvalidOperationException and
            // FormatException from the steps above pass through unchanged.
            throw new GOServerException("Deserialization error", ex.ToString(), ex);
        }

        return deserializedArguments;
    }
    // Dates and times travel in the round-trip form ("o"), which keeps their fractions of a second and their kind.
    private static string ToArgumentString(object value) =>
        value is DateTime dateTime ? dateTime.ToString("o") : value is DateTimeOffset dateTimeOffset ? dateTimeOffset.ToString("o") : value.ToString();

    /// <summary>
    /// DateTime and DateTime? are parsed with RoundtripKind, so strings written in the "o" form
    /// keep their Kind. Every other type, including DateTimeOffset, goes through the converter.
    /// </summary>
    private static object FromArgumentString(TypeConverter converter, Type type, string value) =>
        (Nullable.GetUnderlyingType(type) ?? type) == typeof(DateTime) ? DateTime.Parse(value, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind) : converter.ConvertFromString(value);

    /// <summary>
    /// Returns null for an empty name and for any name containing a comma, which rules out
    /// assembly-qualified names. With a plain name, Type.GetType searches only the calling assembly
    /// and the core library, and it returns null instead of throwing when nothing is found.
    /// </summary>
    private Type GetTypeFromString(string typeName, bool isNullable)
    {
        if (string.IsNullOrEmpty(typeName) || typeName.Contains(','))
        {
            return null;
        }

        var valueType = Type.GetType(typeName, throwOnError: false);

        // Only value types are wrapped. A reference type such as System.String comes back
        // unchanged even when isNullable is set.
        if (isNullable && valueType != null && valueType.IsValueType)
        {
            return typeof(Nullable<>).MakeGenericType(valueType);
        }

        return valueType;
    }
}
