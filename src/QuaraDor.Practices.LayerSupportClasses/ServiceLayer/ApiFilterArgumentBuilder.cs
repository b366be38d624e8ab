using QuaraDor.Practices.ExceptionHandling;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public class ApiFilterArgumentBuilder : IApiFilterArgumentBuilder
{
    public ApiFilterArgument[] ConvertObjectArrayToApiFilterArguments(object[] filterArguments)
    {
        if (filterArguments == null) return null;

        ApiFilterArgument[] apiFilterArguments = new ApiFilterArgument[filterArguments.Length];

        for (var i = 0; i < filterArguments.Length; i++)
        {
            var obj = filterArguments[i];
            ApiFilterArgument apiFilterArgument = new();


            if (obj != null)
            {
                var objType = obj.GetType();
                apiFilterArgument.IsArray = objType.IsArray;

                if (apiFilterArgument.IsArray)
                {
                    var type = objType.GetElementType();
                    apiFilterArgument.IsNullable = Nullable.GetUnderlyingType(type) != null;
                    apiFilterArgument.TypeName = apiFilterArgument.IsNullable
                        ? Nullable.GetUnderlyingType(type).FullName
                        : type.FullName;
                    var array = obj as Array;
                    apiFilterArgument.Values = new string[array.Length];
                    for (var j = 0; j < array.Length; j++)
                    {
                        var val = array.GetValue(j);
                        apiFilterArgument.Values[j] = val != null ? val.ToString() : null;
                    }
                }
                else
                {
                    apiFilterArgument.IsNullable = Nullable.GetUnderlyingType(objType) != null;

                    apiFilterArgument.TypeName = apiFilterArgument.IsNullable
                        ? Nullable.GetUnderlyingType(objType).FullName
                        : objType.FullName;

                    apiFilterArgument.Value = obj.ToString();
                }
            }
            else
            {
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
        if (string.IsNullOrEmpty(filterParametersAsString)) return null;

        object[] deserializedArguments = null;
        try
        {
            var apiFilterArguments = JsonConvert.DeserializeObject<ApiFilterArgument[]>(filterParametersAsString);

            if (apiFilterArguments.Length > 0)
            {

                deserializedArguments = new object[apiFilterArguments.Length];

                for (int i = 0; i < apiFilterArguments.Length; i++)
                {
                    var argument = apiFilterArguments[i];
                    var type = GetTypeFromString(argument.TypeName, argument.IsNullable);
                    if (type == null)
                    {
                        throw new InvalidOperationException("Invalid type name: " + argument.TypeName);
                    }

                    TypeConverter converter;
                    try
                    {
                        converter = TypeDescriptor.GetConverter(type);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"No converter available for type: {type}", ex);
                    }

                    if (argument.IsArray)
                    {
                        deserializedArguments[i] = Array.CreateInstance(type, argument.Values.Length);
                        for (var j = 0; j < argument.Values.Length; j++)
                        {
                            try
                            {
                                if (argument.IsNullable && argument.Values[j] == null)
                                {
                                    (deserializedArguments[i] as Array).SetValue(null, j);
                                }
                                else
                                {
                                    (deserializedArguments[i] as Array).SetValue(converter.ConvertFromString(argument.Values[j]), j);
                                }
                            }
                            catch (Exception ex)
                            {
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
                                var nullableType = Nullable.GetUnderlyingType(type) is Type valueType ? typeof(NullableType<>).MakeGenericType(valueType) : null;
                                deserializedArguments[i] = nullableType == null ? null : Activator.CreateInstance(nullableType, new object[] { null });
                            }
                            else
                            {
                                deserializedArguments[i] = converter.ConvertFromString(argument.Value);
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
            throw new GOServerException("Deserialization error", ex.ToString(), ex);
        }

        return deserializedArguments;
    }
    private Type GetTypeFromString(string typeName, bool isNullable)
    {
        if (string.IsNullOrEmpty(typeName) || typeName.Contains(','))
        {
            return null;
        }

        var valueType = Type.GetType(typeName, throwOnError: false);

        if (isNullable && valueType != null && valueType.IsValueType)
        {
            var nullableType = typeof(Nullable<>).MakeGenericType(valueType);
            return nullableType;
        }

        return valueType;
    }
}
