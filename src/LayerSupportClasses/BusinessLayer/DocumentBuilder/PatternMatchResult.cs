/*
 * Result of searching one run's text for a placeholder: whether it was found whole, found only as
 * a trailing prefix or not found, and where it starts.
 */
namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.DocumentBuilder;

internal enum PatternMatchStatus
{
	NotFound,
	FullyFound,
	PartiallyFound
}

internal struct PatternMatchResult
{
	public PatternMatchStatus Status { get; set; }
	public int Index { get; set; }

	public PatternMatchResult(PatternMatchStatus status, int index)
	{
		Status = status;
		Index = index;
	}
}
