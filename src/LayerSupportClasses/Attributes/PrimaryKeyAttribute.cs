namespace QuaraDor.Practices.LayerSupportClasses.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class PrimaryKeyAttribute : Attribute
{
	public bool IsComposite { get; set; }

	/// <summary>
	/// IsComposite is false unless the argument is passed explicitly.
	/// </summary>
	public PrimaryKeyAttribute(bool isComposite = false)
	{
		IsComposite = isComposite;
	}
}
