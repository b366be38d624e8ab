namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// A default-initialized DeletePhase is Resolving, since it is the zero member.
/// </summary>
public enum DeletePhase
{
	Resolving,     // deleteBlockageHandlers can add some others entities to delete
	Deleting,      // from a resolved delete stack
	Complete       // ending phase whatever the results => statistics cleaning
}
