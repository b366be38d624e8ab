/*
 * Records data objects by reference identity. SafePropertyChangedEventArgs carries one such
 * collection with a property-changed notification, so the record travels with the event.
 */
namespace QuaraDor.Practices.ORMSupportClasses
{
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// The objects that a change has already reached while it propagates: the guard against loops.
    /// </summary>
    public class SeenObjectCollection
    {
        /// <summary>
        /// Reference comparison ignores any overridden Equals or GetHashCode, so two distinct
        /// objects with equal keys both count.
        /// </summary>
        private readonly HashSet<IDataObject> _seen = new HashSet<IDataObject>(ReferenceEqualityComparer.Instance);

        public IDataObject GetSeenObject(IDataObject dataObject)
        {
            // Gives back the same instance passed in if it was recorded, else null.
            return _seen.TryGetValue(dataObject, out var seen) ? seen : null;
        }

        public void AddSeenObject(IDataObject dataObject)
        {
            _seen.Add(dataObject);
        }
    }

    public class SafePropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public SafePropertyChangedEventArgs(string propertyName, SeenObjectCollection callers) : base(propertyName)
        {
            Callers = callers;
        }

        public SeenObjectCollection Callers { get; private set; }
    }
}
