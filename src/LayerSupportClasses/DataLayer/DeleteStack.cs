using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.ORMSupportClasses;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System.Text.Json;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
	/// <summary>
	/// Represents the deletion session, which keeps track of all objects that need to be deleted recursively and resolves dependencies
	/// </summary>
	public class DeleteStack
	{
		#region SECTION: private members
		/// <summary>
		/// Logger for technical information
		/// </summary>
		static readonly Logger techLogger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Table of objects we've seen as we've become rooted in the current object. Tracks the root object and anything 
		/// that is contained in its collections, as well as objects relating to the root and everything in their collections. This way, as we attempt 
		/// to delete the root and its dependents, we may discover objects that haven't been "seen" by the root as its ascendant. All seen objects
		/// are added to this table and are treated as potential roots. Cyclical source (1) - (3) - (1) is avoided using this approach. The objects are tracked for the duration of the 
		/// deletion session. This ensures that any lateral reference between a sibling object and anything else in the dependency tree remains unfulfilled until
		/// the dependency is resolved. This is necessary to avoid prematurely descending down a branch of the dependency tree without having completely resolved
		/// the dependencies.
		/// </summary>
		private HashSet<IDataObject> allSeenObjects;
		/// <summary>
		/// Temporary container for base objects we've seen, that is, as we process any root, contained or graph, we add items here and then move them to the allSeenObjects container
		/// </summary>
		private HashSet<IDataObject> rippledDuringCurrentTraversal;
		/// <summary>
		/// Temporary collection of object that have been resolved during the current traversal
		/// </summary>
		private List<IDataObject> resolvedDuringCurrentTraversal;
		/// <summary>
		/// Maps of unresolved dependencies, keyed by the blocked object, containing the list of blocking dependencies. 
		/// When a dependency is resolved, all its parents are checked for zero dependencies, making them available for deletion.
		/// </summary>
		private Dictionary<IDataObject, HashSet<IDataObject>> unresolvedDependencyMap;
		/// <summary>
		/// The current depth of the delete operation for logging purposes
		/// </summary>
		private int depth = 0;
		/// <summary>
		/// Resolves the optional explainer and the required explanation provider when a blocked
		/// delete is thrown.
		/// </summary>
		private IServiceProvider _serviceProvider;

		#endregion

		#region SECTION: public members

		/// <summary>
		/// Creates a new delete stack
		/// </summary>
		public DeleteStack(IServiceProvider serviceProvider) {

			_serviceProvider = serviceProvider;

			// The per-traversal collections stay null until BeginTraversal, which must run before
			// seen, resolved or blocker tracking.
			Resolved = new List<IDataObject>();

			allSeenObjects = new HashSet<IDataObject>();

			unresolvedDependencyMap = new Dictionary<IDataObject, HashSet<IDataObject>>();

			Phase = DeletePhase.Resolving;
			
			// Base time for the millisecond offsets written by Trace.
			DeleteStartTime = DateTime.UtcNow;
		}

		/// <summary>
		/// The number of times the delete operation traverses the object hierarchy of the main delete call
		/// </summary>
		public int NumTraversals { get; private set; } = 0;
		/// <summary>
		/// Any blockers discovered
		/// </summary>
		public List<DeleteBlockage> BlockersDuringCurrentTraversal { get; private set; } 
		/// <summary>
		/// The set of objects that will be deleted in the commit phase when the User calls delete entity
		/// </summary>
		public List<IDataObject> Resolved { get; private set; } 
		/// <summary>
		/// The current phase of the delete operation
		/// </summary>
		public DeletePhase Phase { get; set; } 

		/// <summary>
		/// The root object that DeleteEntity was called with
		/// </summary>
		public IDataObject RootObject { get; set; }
		/// <summary>
		/// When the delete operation started
		/// </summary>
		public DateTime DeleteStartTime { get; private set; }

		/// <summary>
		/// Adds a seen object to the collection of objects to resolve dependencies for at the scope of the root hierarchy as
		/// well as the overall delete call.
		/// Cyclical source (1) - (3) - (1) is avoided using this approach. The objects are tracked for the duration of the 
		/// deletion session. This ensures that any lateral reference between a sibling object and anything else in the dependency tree remains unfulfilled until
		/// the dependency is resolved. This is necessary to avoid prematurely descending down a branch of the dependency tree without having completely resolved
		/// the dependencies.
		/// </summary>
		/// <param name="instance"></param>
		public void AddSeenObject(IDataObject instance)
		{
			// allSeenObjects lasts for the whole session; the rippled set is replaced by each
			// BeginTraversal.
			AddSeenObject(allSeenObjects, instance);
			AddSeenObject(rippledDuringCurrentTraversal, instance);
		}

		/// <summary>
		/// Helper method to add a seen object to the given table
		/// </summary>
		/// <param name="table"></param>
		/// <param name="instance"></param>
		private void AddSeenObject(HashSet<IDataObject> table, IDataObject instance)
		{
			// Scans with Equals instead of relying on the set's hash lookup, so an instance that
			// equals one already held is not added twice.
			if (!table.Where(item => item.Equals(instance)).Any())
			{
				table.Add(instance);	
			}
		}

		/// <summary>
		/// Gets whether the given object has been seen throughout the complete delete session
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		public bool HasSeen(IDataObject instance)
		{
			return Contains(allSeenObjects, instance);
		}
		/// <summary>
		/// Gets whether the given object has been contained in the specified collection
		/// </summary>
		/// <param name="table"></param>
		/// <param name="instance"></param>
		/// <returns></returns>
		private bool Contains(IEnumerable<IDataObject> table, IDataObject instance)
		{
			// Three checks in turn: hash lookup, then same short type name plus PrimaryKeyString,
			// so two instances of one record count as one, then an Equals scan. Only the type's
			// Name is compared, not its namespace.
			if (table.Contains(instance)) return true; // check for uniqueness using the object's own equality implementation
			else if (table.Where(item => item.GetType().Name == instance.GetType().Name && item.PrimaryKeyString == instance.PrimaryKeyString).Any()) return true; // check for uniqueness another way in case the instances have led to different instances of the same object existing.
			else if (!table.Where(item => item.Equals(instance)).Any()) return false; // check for inclusion using the object's own Equals implementation
			else return true; 
		}
		/// <summary>
		/// Gets whether all objects in the specific list have been seen, i.e.,
		/// if any object in the list has not been seen yet, return false.
		/// </summary>
		/// <param name="objects"></param>
		/// <returns></returns>
		public bool HasSeenAll(IEnumerable<IDataObject> objects)
		{
			// An empty sequence counts as all seen.
			return objects.Where(o => !HasSeen(o)).Any()? false: true;
		}

		/// <summary>
		/// Returns whether the object is the root of the object hierarchy
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public bool IsRoot(IDataObject obj)
		{
			// Before anything is seen, any object counts as root; after that it must share
			// RootObject's runtime type and be Equal to it.
			return allSeenObjects.Count() == 0 || (obj.GetType() == RootObject.GetType() && obj.Equals(RootObject));
		}
		/// <summary>
		/// At the start of a traversal, clears all temporary collections
		/// </summary>
		/// <param name="root"></param>
		public void BeginTraversal(IDataObject root) {

			// Counts calls to BeginTraversal.
			NumTraversals++;

			BlockersDuringCurrentTraversal = new();

            // allSeenObjects is kept, so objects seen in earlier traversals stay seen.
            rippledDuringCurrentTraversal = new(); //clear the collector of seen objects. We begin a new search when seeing the next root.
			
			resolvedDuringCurrentTraversal = new List<IDataObject>();
		}

		/// <summary>
		/// Returns true if the object has been rippled
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		public bool HasBeenRippledDuringCurrentTraversal(IDataObject instance) {

			return Contains(rippledDuringCurrentTraversal, instance);
		}
		/// <summary>
		/// Marks the object as resolved
		/// </summary>
		/// <param name="obj"></param>
		public void MarkResolved(IDataObject obj)
		{
			//call internal first to ensure we don't ask for Resolved.Last before adding the root item... we might be the root!
			MarkResolvedInternal(obj); 

			// Each object is recorded once here, and CascadeResolveAll later cascades from it.
			if (!Contains(resolvedDuringCurrentTraversal, obj))
			{
				resolvedDuringCurrentTraversal.Add(obj);
			}
		}

		/// <summary>
		/// Marks the object as resolved and logs it
		/// </summary>
		/// <param name="obj"></param>
		private void MarkResolvedInternal(IDataObject obj)
		{
			if (!Contains(Resolved, obj))
			{
				Trace($"RESOLVE {obj.GetType().ToString().Split('.').Last()}", depth);
				Resolved.Add(obj);
			}
		}
		/// <summary>
		/// Recurses the object hierarchy to resolve the dependcies of all resolved objects
		/// </summary>
		public void CascadeResolveAll()
		{
			// Cascades first and clears second, so every object resolved in this traversal can
			// release its dependents. After the clear, the next traversal must record its
			// dependencies again.
			foreach (var obj in resolvedDuringCurrentTraversal)
			{
				CascadeResolve(obj);
			}
			resolvedDuringCurrentTraversal.Clear();
			unresolvedDependencyMap.Clear();
		}

		/// <summary>
		/// Cascades resolution based on a resolution of a given object and its dependencies
		/// </summary>
		/// <param name="obj">The resolved object</param>
		private void CascadeResolve(IDataObject obj)
		{
			// With no recorded dependencies there is nothing to release.
			if (unresolvedDependencyMap.Any()) {

				// depth only indents the Trace output.
				depth++;

				ResolveDependencies(obj);

				depth--;
			}
		}

		/// <summary>
		/// Returns whether the object has been resolved
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public bool IsResolved(IDataObject obj)
		{
			return Contains(Resolved, obj);
		}
		/// <summary>
		/// Returns whether the specific list of objects is resolved
		/// if any object in the list has not been resolved yet, return false.
		/// </summary>
		/// <param name="objects"></param>
		/// <returns></returns>
		public bool HasResolvedAll(IEnumerable<IDataObject> objects)
		{
			return objects.Where(o => !IsResolved(o)).Any() ? false : true;
		}
		/// <summary>
		/// Resolves all outstanding dependencies  to the given object
		/// </summary>
		/// <param name="resolved"></param>
		private void ResolveDependencies(IDataObject resolved)
		{
			foreach (var unresolved in unresolvedDependencyMap)
			{
				// Keys that are already resolved are skipped, so they are not resolved again.
				if (IsResolved(unresolved.Key)) continue;

				var dependencies = unresolved.Value;

				// Matches by Equals only, not by the type-and-key check used in Contains.
				var dependency = dependencies.Where(d => d.Equals(resolved)).FirstOrDefault();
				if (dependency != null)
				{
					dependencies.Remove(dependency);

					//if no more dependencies remain
					if(dependencies.Count() == 0)
					{
						IDataObject resolvedObject = unresolved.Key;

						// Once the last blocker is gone, the key is resolved and its own
						// dependents are released in turn. If A waits on B and B waits on C,
						// resolving C resolves B, which then resolves A.
						MarkResolvedInternal(resolvedObject);

						CascadeResolve(resolvedObject);
					}
				}
			}
		}

		/// <summary>
		/// If any of the CurrentBlockages are now resolved, remove them from CurrentBlockages
		/// </summary>
		public void UnblockResolvedBlockages()
		{
			// A snapshot, because blockages are removed from the list inside the loop.
			foreach (var blockage in BlockersDuringCurrentTraversal.ToArray())
			{
				if (IsResolved(blockage.Blocked))
				{
					BlockersDuringCurrentTraversal.Remove(blockage);
				}
			}
		}

		/// <summary>
		/// Adds a  unresolved dependency 
		/// </summary>
		/// <param name="blocked">The blocked object that needs to be deleted</param>
		/// <param name="dependencies">The list of dependencies that block the assigned object</param>
		public void AddUnresolvedDependencies(IDataObject blocked, IEnumerable<IDataObject> dependencies)
		{
			// Dependencies that are already resolved are never recorded.
			foreach(var dependency in dependencies.Where(d => !IsResolved(d)))
			{
				AddUnresolvedDependency(blocked, dependency);
			}
		}

		/// <summary>
		/// Adds an unresolved dependency
		/// </summary>
		/// <param name="blocked">The blocked object that needs to be deleted</param>
		/// <param name="dependency">The dependency that blocks the assigned object</param>
		public void AddUnresolvedDependency(IDataObject blocked, IDataObject dependency)
		{
			if (IsResolved(dependency)) return;

			// Looks the key up by Equals rather than by dictionary hash; when none matches,
			// blocked becomes a new key.
			var key = unresolvedDependencyMap.Keys.Where(k => k.Equals(blocked)).FirstOrDefault();

			if (key != null)
			{
				HashSet<IDataObject> dependencies = unresolvedDependencyMap[key];
				if (dependencies != null && !dependencies.Where(d => d.Equals(dependency)).Any())
					dependencies.Add(dependency);
			}
			else
			{
				var dependencies= new HashSet<IDataObject>();
				dependencies.Add(dependency);
				unresolvedDependencyMap.Add(blocked, dependencies);
			}
		}
		/// <summary>
		/// Returns whether the provided object has any unresolved dependencies
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public bool HasUnresolvedDependencies(IDataObject obj)
		{
			var key = unresolvedDependencyMap.Keys.Where(k => k.Equals(obj)).FirstOrDefault();

			// A missing key and an empty dependency set both give false.
			return (key != null && unresolvedDependencyMap[key].Count() > 0);
		}

		/// <summary>
		/// Throws an exception indicating that the delete operation has been blocked
		/// </summary>
		public async Task ThrowDeleteBlockedAsync()
		{
            // With no blockers this returns without throwing.
            if (!BlockersDuringCurrentTraversal.Any()) return;

            string explanation = null;

            // The optional explainer covers all blockers at once. A null or empty answer falls
            // back to one line per blockage from the provider, and GetRequiredService throws if
            // that provider is not registered.
            IDeleteBlockagesExplainer explainer = _serviceProvider.GetService<IDeleteBlockagesExplainer>();

            if (explainer != null)
                explanation = await explainer.ExplainAsync(this, BlockersDuringCurrentTraversal);

            if (string.IsNullOrEmpty(explanation)) {

                explanation = string.Empty;

                var explanationProvider = _serviceProvider.GetRequiredService<IDeleteBlockageExplanationProvider>();

                foreach (DeleteBlockage blockage in BlockersDuringCurrentTraversal) {

                    explanation += await explanationProvider.ExplainAsync(blockage) + Environment.NewLine;
                }

            }
            
			// A single blocker lends its own Reason; two or more give "deleteBlocked".
			string reason = BlockersDuringCurrentTraversal.Count == 1? BlockersDuringCurrentTraversal.First().Reason: "deleteBlocked";
            
            throw new GOServerException(reason, explanation);
		}
		#endregion

		#region SECTION: logging
		/// <summary>
		/// Trace the flow of the delete operation in the log
		/// </summary>
		/// <param name="s"></param>
		public void Trace(string s, int depth = 0) {

			// The tabs and millisecond prefix go only to debug output; techLogger gets the bare
			// message.
			string tabs = "";
			for (int i = 0; i < depth; i++)
				tabs += "\t";

			//we measure milliseconds since we start -- debugging convenience!
			//just so we can prefix stuff and look at the path and contents of resolved to better debug
			int mseconds = (int)(DateTime.UtcNow - DeleteStartTime).TotalMilliseconds; 
			// Milliseconds since DeleteStartTime, truncated to int: 1500 ms at depth 1 prints
			// "1500: \tRESOLVE Foo".
			System.Diagnostics.Debug.WriteLine($"{mseconds.ToString()}: {tabs}{s}"); 
			techLogger.Info(s);
		}
		#endregion
	}
}
