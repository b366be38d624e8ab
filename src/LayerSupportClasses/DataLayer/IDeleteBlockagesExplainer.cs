/*
 * Builds one text explanation from a delete stack and all its blockages.
 */
namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public interface IDeleteBlockagesExplainer
{
	Task<string> ExplainAsync(DeleteStack deleteStack, IEnumerable<DeleteBlockage> allBlockages);
}
