using QuaraDor.Practices.ExceptionHandling;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraDor.Practices.ORMSupportClasses
{
    /// <summary>
    /// This class provides enhanced management features for client sets of objects.
    /// It is constructed from any other IObjectsDataSet and provides methods for adding, removing and accessing objects in a useful way.
    /// Notably, when a single object is added by reference that is already part of another dataset, it is removed from the other dataset, so the semantics
    /// are such that no dataset may contain a given object more than once.
    /// </summary>
    public class Dataset : IDataset
    {
        protected IServiceProvider _serviceProvider;
        private IObjectsDataSet _underlying;

        public Dataset(IServiceProvider provider)
        {
            _serviceProvider = provider;
            // We wrap an entirely new (empty) dataset
            _underlying = _serviceProvider.GetRequiredService<IObjectsDataSet>();
        }

        public Dataset(IObjectsDataSet objects)
        {
            _underlying = objects;
        }

        public static Dataset Wrap(IObjectsDataSet raw)
        {
            return new Dataset(raw);
        }

        /// <summary>
        /// Wraps a clone of the other dataset's underlying set rather than sharing it.
        /// </summary>
        public Dataset(Dataset other)
        {
            _underlying = other._underlying.Clone();
        }

        public T AddSingleReference<T>(T obj) where T : class, IDataObject
        {
            return Add(obj, addCopy: false, deep: false);
        }

        public T AddGraphReference<T>(T obj) where T : class, IDataObject
        {
            return Add(obj, addCopy: false, deep: true);
        }

        public T AddSingleCopy<T>(T obj) where T : class, IDataObject
        {
            return Add(obj, addCopy: true, deep: false);
        }

        public T AddGraphCopy<T>(T obj) where T: class, IDataObject
        {
            return Add(obj, addCopy: true, deep: true);
        }

        private T AddCopy<T>(T obj, bool deepCopy = true) where T : class, IDataObject
        {
            return Add(obj, addCopy: true, deep: deepCopy);
        }

        private T Add<T>(T obj, bool addCopy, bool deep) where T : class, IDataObject
        {
            // A dataset holds an object at most once, as a reference or as a copy. Presence is
            // decided by GetObject, not by instance identity.
            if (Get(obj) != null) throw new GOServerException("ObjectAlreadyRepresentedInDataset", "A reference to or copy of the object already exists in the dataset");
            T realInstance;

            if (deep)
            {
                if (obj.ObjectsDataSet != null)
                {
                    // For a graph, every object of obj's current data set is checked before
                    // anything is added, so a failed check leaves this dataset unchanged.
                    var descendents = obj.ObjectsDataSet.GetAllObjects();
                    foreach (var d in descendents)
                    {
                        if (Get<IDataObject>(d) != null) throw new GOServerException("ObjectAlreadyRepresentedInDataset", "A reference to or copy of one or more of the graph objects already exists in the dataset");
                    }
                }
            }

            if (addCopy)
            {
                // Don't put obj, put a copy
                var copy = obj.Clone(recursive: deep) as T;
                // A deep clone carries its own data set, and all of that set's objects are added.
                // A shallow copy, or a clone without a data set, adds only the copy.
                foreach (var o in deep && copy.ObjectsDataSet != null ? copy.ObjectsDataSet.GetAllObjects().ToArray() : new IDataObject[] { copy }) _underlying.AddObject(o);
                // This is the instance held by this dataset. Callers use it in place of obj, which
                // is left untouched.
                realInstance = _underlying.GetObject(copy);
            }
            else
            {

                if (deep)
                {
                    if (obj.ObjectsDataSet != null)
                    {
                        // We have a graph on our hands...
                        // Move the graph objects into our set - after removing them from the old owner!
                        var toMove = obj.ObjectsDataSet.GetAllObjects().ToArray();
                        foreach (var o in toMove)
                        {
                            // The removal must come before the reference is cleared, because it
                            // goes through the object's current data set. After that the object
                            // belongs only to this dataset.
                            o.ObjectsDataSet.RemoveObject(o);
                            o.ObjectsDataSet = null;
                            _underlying.AddObject(o);
                        }
                    }
                    else
                    {
                        // No dataset: the "graph" is only the top object
                        _underlying.AddObject(obj);
                    }
                }
                else
                {
                    if (obj.ObjectsDataSet != null)
                    {
                        // Detach the object from its current dataset
                        obj.ObjectsDataSet.RemoveObject(obj);
                        obj.ObjectsDataSet = null;
                    }

                    // We need to remove all lazy load flags on the object, as they now refer to a different dataset!
                    obj.ClearLazyLoadFlags();

                    // For a single reference only obj moves, and the objects it refers to stay in
                    // their old data set.
                    _underlying.AddObject(obj);
                }
                realInstance = obj;
            }

            return realInstance;
        }

        private void Remove(IDataObject obj, bool deep = false)
        {
            if (deep)
            {
                if (obj.ObjectsDataSet != null)
                {
                    // We have a graph on our hands...
                    // Remove every object of the graph
                    var toRemove = obj.ObjectsDataSet.GetAllObjects().ToArray();
                    // When obj lives in this dataset, only the objects connected to it are
                    // removed, not the whole set. Otherwise every object of obj's own data set is
                    // removed from this one.
                    if (obj.ObjectsDataSet == _underlying)
                    {
                        // Held in this dataset alongside other objects: the graph is the objects linked to it by references
                        var graph = new List<IDataObject> { obj };
                        // graph grows while it is walked, so objects found later are expanded too.
                        // The result is the connected group, with references followed in either
                        // direction.
                        for (int i = 0; i < graph.Count; i++)
                        {
                            graph.AddRange(toRemove.Where(o => !graph.Contains(o) && (o.HasUpstreamReferenceTo(graph[i]) || graph[i].HasUpstreamReferenceTo(o))).ToList());
                        }
                        toRemove = graph.ToArray();
                    }
                    foreach (var o in toRemove)
                    {
                        RemoveSingle(o);
                    }
                }
                else
                {
                    // No dataset: the "graph" is only the top object
                    RemoveSingle(obj);
                }
            }
            else
            {
                RemoveSingle(obj);
            }
        }

        public void RemoveSingle(IDataObject obj)
        {
            _underlying.RemoveObject(obj);
            // An object owned by another data set keeps its owner, and only a back-reference to
            // this set is cleared.
            if (obj.ObjectsDataSet == _underlying) obj.ObjectsDataSet = null;
        }

        public void RemoveGraph(IDataObject obj)
        {
            Remove(obj, deep: true);
        }

        /// <summary>
        /// Gets a reference to the supplied object in the dataset, if it exists.
        /// </summary>
        public T Get<T>(T obj) where T: class, IDataObject
        {
            return _underlying.GetObject(obj);
        }

        /// <summary>
        /// Returns all objects in the dataset.
        /// </summary>
        public IEnumerable<IDataObject> All() => _underlying.GetAllObjects();

        /// <summary>
        /// Checks to see if the object exists within the dataset.
        /// </summary>
        public bool Contains<T>(T obj) where T : class, IDataObject
        {
            return _underlying.GetObject(obj) != null;
        }
        /// <summary>
        /// Checks to see if the object exists wtihin the dataset as the same instance reference (and not as a clone)
        /// </summary>
        public bool ContainsReference<T>(T obj) where T : class, IDataObject
        {
            bool isRef;
            return Contains(obj, out isRef) && isRef;
        }
        /// <summary>
        /// Checks to see if the object exists within the dataset, and if so,
        /// it checks whether the instance in dataset is the same reference as the supplied object.
        /// </summary>
        public bool Contains<T>(T obj, out bool isReference) where T : class , IDataObject
        {
            isReference = false;
            T inDataSet = _underlying.GetObject(obj);
            // isReference is true when obj itself is owned by this set. When GetObject finds only
            // a copy, it stays false.
            if (inDataSet != null) isReference = _underlying == obj.ObjectsDataSet;

            return (inDataSet != null);
        }

        public void Merge(Dataset other)
        {
            if (other == null) return;  // Nothing to merge!
            if (ReferenceEquals(this, other)) return;
            // Two wrappers over one underlying set would merge that set into itself, so that case
            // is skipped.
            if (ReferenceEquals(_underlying, other._underlying)) return;
            this._underlying.Merge(other._underlying);
        }
    }
}
