/*
 * Explains one DeleteBlockage as text, asynchronously.
 */
namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDeleteBlockageExplanationProvider
{
	Task<string> ExplainAsync(DeleteBlockage blockage);
}
