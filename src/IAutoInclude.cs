public interface IAutoInclude
{
	/// <summary>
	/// Returns nothing, so any result must be written into includes.
	/// </summary>
	void Resolve(List<string> includes);
}
