namespace QuaraDor.Practices.LayerSupportClasses.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class ForeignKeyAttribute : Attribute
{
	public string RelatedEntity { get; set; }

	/// <summary>
	/// RelatedEntity stays null when omitted; only properties may carry this.
	/// </summary>
	public ForeignKeyAttribute(string relatedEntity = null)
	{
		RelatedEntity = relatedEntity;
	}
}
