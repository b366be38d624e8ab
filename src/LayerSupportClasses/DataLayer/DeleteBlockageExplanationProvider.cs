namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// The library's explanation of a delete blockage: one readable line with its reason, the blocked object and its blocker.
/// </summary>
public class DeleteBlockageExplanationProvider : IDeleteBlockageExplanationProvider
{
	/// <summary>
	/// Completes synchronously; ThrowDeleteBlockedAsync puts a newline after each line this
	/// returns.
	/// </summary>
	public Task<string> ExplainAsync(DeleteBlockage blockage)
	{
		return Task.FromResult($"{blockage.Reason}: {blockage.Blocked} cannot be deleted because of {blockage.Blocker}");
	}
}
