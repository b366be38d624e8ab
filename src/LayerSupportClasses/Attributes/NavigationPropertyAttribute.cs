namespace QuaraDor.Practices.LayerSupportClasses.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class NavigationPropertyAttribute : Attribute
{
	public string RelatedEntity { get; set; }
	public bool IsCollection { get; set; }

	/// <summary>
	/// Defaults give no related entity name and a non-collection navigation.
	/// </summary>
	public NavigationPropertyAttribute(string relatedEntity = null, bool isCollection = false)
	{
		RelatedEntity = relatedEntity;
		IsCollection = isCollection;
	}
}
