/*
 * Holds one blocked delete: a reason, parameters, and the blocked object, its blocker and the
 * delete root.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public struct DeleteBlockage
{
	public string Reason;
	public Dictionary<string, object> Parameters;
	public IDataObject Blocked;
	public IDataObject Blocker;
	public IDataObject DeleteRoot;
}
