/*
 * Result of a transaction: commit, rollback or abort.
 */
namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public enum EnumTransactionResult
{
	Commit,
	Rollback,
	Abort
}
