/*
 * Orders the changed objects of a save set so that each one is saved only after the objects it
 * depends on. Sort keeps the new or dirty objects, in id order. It then walks from an object to
 * whatever blocks it, found by CanResolve using Compare, until it reaches an object with no
 * unresolved blocker, and emits that one. If a walk comes back to an object it already passed
 * through, that is a cycle, and Sort raises an error.
 */
using QuaraDor.Practices.Datalayer;
using QuaraDor.Practices.ExceptionHandling;

namespace QuaraDor.Practices.ORMSupportClasses {

    public class SaveDependencyResolver: ISaveDependencyResolver
    {

        public IEnumerable<IDataObject> Sort(IObjectsDataSet saveset)
        {
            List<IDataObject> retVal = new List<IDataObject>();

            IDataObject[] entities = saveset.GetAllObjects()
                .Where(o => o.IsDirty || o.IsNew)
                .OrderBy(x => x.InternalObjectId)
                .ToArray();

            int count = entities.Count();
            // With zero or one object there is nothing to order, so the filtered array is returned
            // as is.
            switch (count)
            {
                case 0:
                case 1:
                    return entities;
                default:
                    {
                        // Already visited
                        var visitedEntities = new HashSet<int>();

                        // resolved and blockers run parallel to entities; blockers[i] is the index
                        // where the next scan for i starts, so a retried object skips indexes
                        // before its last blocker.
                        bool[] resolved = new bool[count];
                        int[] blockers = new int[count];
                        int blocker;
                        int i = 0;
                        while (resolved.Count(x => !x) > 0)
                        {
                            // Example with new A at index 0 referencing new B at index 1: A is
                            // blocked by 1, so i moves to 1. B has no blocker and is emitted, and
                            // i returns to 0. A, scanning from 1 past the now resolved B, follows,
                            // giving B, A.
                            if (CanResolve(entities, entities[i], out blocker, resolved, blockers[i]))
                            {
                                retVal.Add(entities[i]);
                                resolved[i] = true;
                                // The chain of visits restarts after each emitted object, and i
                                // moves to the first unresolved index.
                                visitedEntities.Clear();
                                i = Array.FindIndex(resolved, x => !x);
                            } else 
                            {
                                if (visitedEntities.Contains(i))
                                {
                                    var involvedEntities = string.Join(",", visitedEntities.Select(i => entities[i].GetType().Name.Replace("DataObject", "")));
                                    var msg = $"The saveset contains an unresolvable cycle (involved entities: {involvedEntities}).\nPlease simplify your application logic to avoid the cycle!";
                                    throw new GOServerException("SaveSetCycleException", msg);
                                }

                                visitedEntities.Add(i);
                                blockers[i] = blocker;
                                i = blocker;
                            }
                        }
                        return retVal;
                    }
            }
        }

        private bool CanResolve(IDataObject[] all, IDataObject obj, out int blocker, bool[] resolved, int begin)
        {
            blocker = -1;
            // Only unresolved objects other than obj can block it; the first blocker found ends
            // the scan.
            for (int i = begin; i < all.Length; i++)
            {
                if (obj == all[i]) { continue; }
                if (resolved[i]) { continue; }
                if (Compare(obj, all[i]) > 0)
                {
                    blocker = i;
                    break;
                }
            }
            return blocker == -1;
        }

        private int Compare(IDataObject? a, IDataObject? b)
        {
            if (a == b) return 0;
            if (a == null) return 0; 
            if (b == null) return 0;
            // Every new object comes before every existing one; existing objects have no order
            // among themselves, and two new objects are ordered only by their upstream references.
            if (a.IsNew && !b.IsNew) return -1;
            if (!a.IsNew && b.IsNew) return 1;
            if (!a.IsNew && !b.IsNew) return 0;
            if (a.HasUpstreamReferenceTo(b)) return 1;
            if (b.HasUpstreamReferenceTo(a)) return -1;
            return 0;
        }
    }
}
