namespace QuaraDor.Practices.LayerSupportClasses.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class DataPropertyAttribute : Attribute
{
	public string Description { get; set; }

	/// <summary>
	/// Description stays null when omitted; only properties may carry this.
	/// </summary>
	public DataPropertyAttribute(string description = null)
	{
		Description = description;
	}
}
