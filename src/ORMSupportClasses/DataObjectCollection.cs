namespace QuaraDor.Practices.ORMSupportClasses
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;


    /// <summary>
    /// An observable collection that mirrors its adds and removes into ObjectsDataSet, as long as
    /// NotifyChanges is true.
    /// </summary>
    public class DataObjectCollection<T> : ObservableCollection<T>, IDataObjectCollection where T : IDataObject
    {
        #region Private fields
        private IObjectsDataSet _objectsDataSet;
        #endregion // Private fields
        #region Data Accessors


        #region Public properties
        public IObjectsDataSet ObjectsDataSet
        {
            get
            {
                return _objectsDataSet;
            }
            set
            {
                _objectsDataSet = value;
                // Loop through any elements in this collection and ensure that they use the same ObjectsDataset.
                foreach (var item in this)
                {
                    // Every current item is pointed at the new value, null included, so the items
                    // and the collection always agree on which data set owns them.
                    item.ObjectsDataSet = _objectsDataSet;
                }
            }
        }
        #endregion // Public properties
        #region Business Methods

        private bool _notifyChanges = true;
        public bool NotifyChanges
        {
            get
            {
                return _notifyChanges;
            }
            set
            {
                _notifyChanges = value;
            }
        }
        private bool _dirtyHandlerOn = true;
        public bool DirtyHandlerOn
        {
            get
            {
                return _dirtyHandlerOn;
            }
            set
            {
                _dirtyHandlerOn = value;
            }
        }

        #endregion // Business Methods
        #endregion // Data Accessors
        #region Constructors
        public DataObjectCollection() : base()
        {
        }

        /// <summary>
        /// The base constructor copies the items without raising CollectionChanged, so the loop
        /// below is what registers them in the data set.
        /// </summary>
        public DataObjectCollection(IEnumerable<T> collection) : base(collection)
        {
            if (this.ObjectsDataSet == null && collection.Any())
            {
                // Set this collection's objectdataset to the dataset being used by the 
                // supplied collection objects.
                if (collection.First().ObjectsDataSet != null)
                {
                    // Only the first item's data set is adopted, and the setter then moves every
                    // other item onto it.
                    this.ObjectsDataSet = collection.First().ObjectsDataSet;
                }
            }
            // Loop through any elements in this collection and ensure that they are given the same ObjectsDataset, if there is one.
            foreach (var item in this)
            {
                // Without a data set nothing is registered, and an empty collection leaves
                // ObjectsDataSet null.
                ObjectsDataSet?.AddOrReplaceObject(item);
            }
        }

        /// <summary>
        /// dataset must not be null when collection has items, because the loop below calls it
        /// without a null check.
        /// </summary>
        public DataObjectCollection(IEnumerable<T> collection, IObjectsDataSet dataset) : base(collection)
        {
            this.ObjectsDataSet = dataset;
            // Loop through any elements in this collection and ensure that they are given the same ObjectsDataset.
            foreach (var item in this)
            {
                ObjectsDataSet.AddOrReplaceObject(item);
            }
        }

        public DataObjectCollection(List<T> list) : this(list.AsEnumerable<T>())
        {
        }
        #endregion // Constructors

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // With notifications off, neither subscribers nor the data set see the change, so
            // items added meanwhile stay unregistered.
            if (!NotifyChanges) return;

            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach(var newItemObject in e.NewItems)
                    {
                        this.ObjectsDataSet?.AddOrReplaceObject(newItemObject as IDataObject);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItemObject in e.OldItems)
                    {
                        this.ObjectsDataSet?.RemoveObject(oldItemObject as IDataObject);
                    }
                    break;
                // Replace, Move and Reset, which Clear raises, leave the data set as it is.
                default:
                    break;
            }
            return;
        }

        public void AddRange(IEnumerable<T> source)
        {
            foreach(var item in source)
            {
                // Each item raises its own Add notification, so it is registered in the data set
                // one at a time.
                base.Add(item);
            }
        }

        /// <summary>
        /// Removes all objects from the collection that are not part of the requested page.
        /// </summary>
        public void TakePage(int pageNumber, int pageSize)
        {
            // Removal works from this snapshot, so removing from the collection inside the loop
            // does not disturb the enumeration.
            var objectsInCollection = this.ToArray();   // All the ones in the collection
            // Pages are 1-based: pageNumber 2 with pageSize 10 keeps snapshot positions 10 to 19.
            // Skip treats a negative count as zero, so page 0 keeps the first page.
            var objectsFromTake = objectsInCollection.Skip((pageNumber - 1) * pageSize).Take(pageSize); // The ones retrieved from Take

            foreach (var o in objectsInCollection)
            {
                if (!objectsFromTake.Contains(o))
                {
                    // Each removal raises Remove, so the dropped items also leave the data set.
                    this.Remove(o);
                }
            }
        }
    }


}
