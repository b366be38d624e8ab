/*
 * Holds one filter argument as text, with its type name, nullability and array flag, for
 * transport.
 */
namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public class ApiFilterArgument
{
    public string TypeName { get; set; }
    public bool IsNullable { get; set; } = false;
    public bool IsArray { get; set; } = false;
    public string[] Values { get; set; }
    public string Value { get; set; }
}
