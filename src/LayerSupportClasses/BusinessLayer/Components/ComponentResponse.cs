namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.Components;

public class ComponentResponse
{
	public bool ShouldRedirect { get; set; }
	public string RedirectUrl { get; set; }
}

public class ComponentResponse<T>
{
	public ComponentResponse()
	{
	}

	/// <summary>
	/// Sets only Result; ShouldRedirect stays false and RedirectUrl null.
	/// </summary>
	public ComponentResponse(T result)
	{
		Result = result;
	}

	public bool ShouldRedirect { get; set; }
	public string RedirectUrl { get; set; }
	public T Result { get; set; }
}
