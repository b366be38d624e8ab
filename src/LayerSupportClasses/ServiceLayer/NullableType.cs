namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

/// <summary>
/// A filter argument of a value type that is null: keeps its type, which a plain null would lose.
/// </summary>
public class NullableType<T> where T : struct
{
    public T? Value { get; private set; }

    /// <summary>
    /// Value may be null; T still records the argument's type.
    /// </summary>
    public NullableType(T? value)
    {
        Value = value;
    }
}
