namespace QuaraDor.Practices.ORMSupportClasses
{
    using System;
    using System.ComponentModel;

    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Concurrent;

    using System.Runtime.Serialization;
    using System.Reflection;
    using System.Data;

    using Newtonsoft.Json;
    using QuaraDor.Practices.Settings;
    using Microsoft.Extensions.DependencyInjection;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Base for entity objects. Only members marked JsonProperty are serialized. New instances
    /// start new and dirty; Json.NET deserialization resets both flags.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class DataObject : IDataObject, IDisposable
    {
        /// <summary>
        /// Null when the parameterless constructor was used; the properties that resolve services
        /// from it then fail.
        /// </summary>
        protected IServiceProvider _serviceProvider;
        private IObjectsDataSet _objectsDataSet;
        private Dictionary<string, IDataObject> _savedDataObjects;

        public abstract void UpdateRelatedInternalIds(ConcurrentDictionary<int, int> datasetMergingInternalIdMapping);

        /// <summary>
        /// Makes a new instance of the data object, copies the values of all of the properties from the 
        /// current data object into the cloned data object and returns the new instance.
        /// </summary>
        /// <returns>The clone of the current data object instance.</returns>
        public abstract IDataObject Clone();
        
        /// <summary>
        /// Makes a new instance of the data object, copies the values of all of the properties from the 
        /// current data object into the cloned data object and returns the new instance.
        /// </summary>
        /// <param name="recursive">`true` to also clone any dependent objects referenced by the source, otherwise `false` to copy only the source object properties.</param>
        /// <returns>The clone of the current data object instance.</returns>
        public abstract IDataObject Clone(bool recursive);
        
        /// <summary>
        /// Compares the current data object to another and returns a 
        /// value indicating whether the attributes of the two objects are the same.
        /// </summary>
        /// <param name="obj">The data object (of the same type as the source - e.g. a `Person` object if the source is a `Person`) to which comparison should be made.</param>
        /// <returns>`true` if the attributes of the two objects are the same, otherwise `false`.</returns>
        public abstract bool Compare(IDataObject obj);
        public abstract void AttachEventHandlers();

        /// <summary>
        /// Copies the values of the properties of the source data object into the current data object.
        /// </summary>
        /// <param name="sourceObject">The data object from which the values should be copied.</param>
        public abstract void CopyValuesFrom(IDataObject sourceObject, bool deepCopy);

        public abstract void OnDeserialized(bool dataset);

        /// <summary>
        /// Resolved from the container on every access; GetRequiredService throws when nothing is
        /// registered.
        /// </summary>
        protected ISettingsProvider _settingsProvider
        {
            get
            {
                return _serviceProvider.GetRequiredService<ISettingsProvider>();
            }
        }

        protected Logging.ILogEngine _logEngine
        {
            get
            {
                return _serviceProvider.GetRequiredService<Logging.ILogEngine>();
            }
        }

        protected IParameterisedTransaction _parameterisedTransaction
        {
            get
            {
                // GetService returns null when no transaction is registered; callers must check,
                // as AreCalculationsEnabled does.
                return _serviceProvider.GetService<IParameterisedTransaction>();
            }
        }


        #region Conflict Resolution Properties

        /// <summary>
        /// Defaults for objects built in code: new and dirty, so a save persists them.
        /// OnDeserializingMethod sets IsNew and IsDirty to false before JSON values apply.
        /// </summary>
        private bool _isDirty = true;
        private bool _isNew = true;
        private bool _isMarkedForDeletion = false;

        #endregion Conflict Resolution Properties

        private bool _includedInGraph = false;

        #region Events

        /// <summary>
        /// Event indicates that the value of one of the properties has been changed.
        /// </summary>
        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public virtual event EventHandler IsDirtyChanged;

        #endregion Events

        #region Constructors

        public DataObject(IServiceProvider provider)
        {
            _serviceProvider = provider;
        }

        #endregion Constructors

        #region Data Accessors

        public virtual bool IncludedInGraph
        {
            get
            {
                return _includedInGraph;
            }
            set
            {
                _includedInGraph = value;
            }
        }

        /// <summary>
        /// Gets or sets the ObjectsDataSet the current object belongs to. 
        /// Setting it to null clears the lazy-load flags of the object.
        /// </summary>
        public virtual IObjectsDataSet ObjectsDataSet
        {
            get { return _objectsDataSet; }
            set
            {
                if (value == null) ClearLazyLoadFlags();
                _objectsDataSet = value;
            }
        }

        public virtual void SetIsDirtyValue(bool valueToSet)
        {
            SetIsDirtyValue(valueToSet, true, true);
        }
        public virtual void SetIsDirtyValue(bool valueToSet, bool notifyChanges , bool dirtyHandlerOn)
        {
            // Unchanged values return early, so no events fire. IsDirtyChanged is raised even when
            // notifyChanges is false.
            if (_isDirty == valueToSet) return;
            _isDirty = valueToSet;
            // Passing "IsDirty" does not mark the object dirty again (see OnPropertyChanged), so
            // this cannot recurse.
            OnPropertyChanged("IsDirty", notifyChanges, dirtyHandlerOn);
            if (IsDirtyChanged != null) IsDirtyChanged(this, new EventArgs());
        }

        public virtual void SetIsMarkedForDeletionValue(bool valueToSet)
        {
            SetIsMarkedForDeletionValue(valueToSet, true , true);
        }

        public virtual void SetIsMarkedForDeletionValue(bool valueToSet , bool notifyChanges , bool dirtyHandlerOn )
        {
            if (_isMarkedForDeletion == valueToSet) return;
            _isMarkedForDeletion = valueToSet;
            OnPropertyChanged("IsMarkedForDeletion", notifyChanges, dirtyHandlerOn);
        }

        /// <summary>
        /// Gets or sets flag (boolean value) that indicates whether object is marked for deletion.
        /// Ex. if IsMarkedForDeletion is TRUE, the object will be deleted from database when the 
        /// entire ObjectsDataSet object is persisted.
        /// </summary>
        [JsonProperty]
        public virtual bool IsMarkedForDeletion
        {
            get
            {
                return _isMarkedForDeletion;
            }
            set
            {
                if (_isMarkedForDeletion == value) return;

                _isMarkedForDeletion = value;
                // Raises PropertyChanged but leaves IsDirty alone, since OnPropertyChanged exempts
                // this name.
                OnPropertyChanged("IsMarkedForDeletion");
            }
        }

        /// <summary>
        /// Json.NET ShouldSerialize convention: emitted only when the object is in a dataset whose
        /// SerializeTechnicalProperties is true.
        /// </summary>
        public virtual bool ShouldSerializeIsMarkedForDeletion()
        {
            return this.ObjectsDataSet != null && this.ObjectsDataSet.SerializeTechnicalProperties;
        }

        /// <summary>
        /// Gets or sets the flag that indicates whether this object has been modified in the applicaiton 
        /// and needs to be persisted to database. IsDirty == TRUE : then the object would be persisted
        /// to the database during save, IsDirty == FALSE : object's data is in sync with that in database 
        /// and hence the object would not be persisted during the save operations.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public virtual bool IsDirty
        {
            // DefaultValue(false) with DefaultValueHandling.Ignore omits false from JSON; a
            // missing value stays false after OnDeserializingMethod.
            get { return _isDirty; }
            set
            {
                SetIsDirtyValue(value);
            }
        }
	
        public virtual void SetIsNewValue(bool valueToSet)
        {
            SetIsNewValue(valueToSet, true, true);
        }

        public virtual void SetIsNewValue(bool valueToSet, bool notifyChanges, bool dirtyHandlerOn)
        {
            if (_isNew == valueToSet) return;
            _isNew = valueToSet ;
            OnPropertyChanged("IsNew", notifyChanges, dirtyHandlerOn);
        }


        /// <summary>
        /// Gets or sets the flag that indicates whether this is a new object. An object is called NEW if 
        /// it hasn't been persisted to the database yet.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public virtual bool IsNew
        {
            get { return _isNew; }
            set 
            {
                // Bypasses SetIsNewValue: no PropertyChanged event and no dirty marking.
                _isNew = value; 
            }
        }

        /// <summary>
        /// This OnDeserializing method gets called before the deserializer deserializes this object. 
        /// This method sets the IsNew and IsDirty properties to FALSE as all the objects serialized will be already present in the database.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            // Runs before the JSON values are read, so flags absent from the JSON, omitted because
            // false, stay false. Setting IsDirty goes through SetIsDirtyValue and can raise
            // IsDirtyChanged, since new instances start dirty.
            this.IsNew = false;
            this.IsDirty = false;
        }

        /// <summary>
        /// Exposes a unique number that identifies this object within the currently open ObjectsDataSet. This 
        /// number is not database related, but wholly internal to the current session. It is independent of any external or physical 
        /// representation the object has within the current database.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public virtual int? InternalObjectId { get; set; }

        public virtual bool ShouldSerializeInternalObjectId()
        {
            return this.ObjectsDataSet != null && this.ObjectsDataSet.SerializeTechnicalProperties;
        }

        /// <summary>
        /// Determines whether the ORM Framework is enabled for lazy-loading of properties. This property 
        /// reads the setting configured under the key "LazyLoadingEnabled".
        /// </summary>
        public virtual bool LazyLoadingEnabled
        {
            // A null setting converts to false. The setter ignores its value.
            get { return Convert.ToBoolean(_settingsProvider["LazyLoadingEnabled"]); }
            set { }
        }

        public virtual void ClearLazyLoadFlags()
        {
        }

        /// <summary>
        /// Leaves _serviceProvider null; settings, logging and transaction lookups need the other
        /// constructor.
        /// </summary>
        public DataObject()
        {
        }

        /// <summary>
        /// Called before a relation field of the object is set. Does nothing by default.
        /// </summary>
        public virtual void OnBeforeSetRelationField(string relationName, IDataObject valueToSet)
        {
        }

        public virtual void CopyValuesFrom(IDataObject sourceObject)
        {
            this.CopyValuesFrom(sourceObject, true);
        }

        public virtual void NotifyPropertyChanged(string propertyName, SeenObjectCollection callers)
        {
            OnPropertyChanged(propertyName, true, true, callers);
        }

        protected virtual void OnPropertyChanged(string propertyName, SeenObjectCollection callers)
        {
            OnPropertyChanged(propertyName, true, true, callers);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName, true, true);
        }
        protected virtual void OnPropertyChanged(string propertyName , bool notifyChanges , bool dirtyHandlerOn)
        {
            // Each top-level change starts a fresh seen-set.
            OnPropertyChanged(propertyName, notifyChanges, dirtyHandlerOn, new SeenObjectCollection());
        }
        protected virtual void OnPropertyChanged(string propertyName , bool notifyChanges , bool dirtyHandlerOn, SeenObjectCollection callers)
        {
            // Each object handles a given notification once, which stops loops when notifications
            // pass through a cycle of objects.
            if (callers.GetSeenObject(this) != null) return;
            callers.AddSeenObject(this);

            // Every property other than IsDirty and IsMarkedForDeletion marks the object dirty
            // when dirtyHandlerOn, even when notifyChanges suppresses the event.
            if ((propertyName != "IsDirty" && propertyName != "IsMarkedForDeletion") && dirtyHandlerOn) this.IsDirty = true;
            if (!notifyChanges) return;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new SafePropertyChangedEventArgs(propertyName, callers));
            }
        }

        /// <summary>
        /// Queries the current calculations mode - overriden by a parameter set for this transaction.
        /// </summary>
        public virtual bool AreCalculationsEnabled
        {
            get
            {
                // Calculations are off only when the current transaction sets
                // "CalculatedFields.SkipCalculations"; with no transaction they are on.
                if (_parameterisedTransaction != null)
                    return !_parameterisedTransaction.IsTransactionParameterSet("CalculatedFields.SkipCalculations");
                return true;
            }
        }

        #region Rollback helpers

        public virtual void SaveDataObject(string name)
        {
            if (_savedDataObjects == null)
            {
                _savedDataObjects = new Dictionary<string, IDataObject>();
            }
            // A shallow clone, overwriting any earlier snapshot under the same name.
            _savedDataObjects[name] = Clone(false);
        }

        public virtual void RollbackDataObject(string name)
        {
            if (_savedDataObjects == null || !_savedDataObjects.ContainsKey(name))
            {
                throw new ArgumentException("No saved data object was found under the name '" + name + "'", "name");
            }

            // Restores without a deep copy and removes the snapshot, so each snapshot can be
            // rolled back once. Unknown names, and any name after DiscardSavedDataObjects, throw
            // ArgumentException.
            CopyValuesFrom(_savedDataObjects[name], false);
            _savedDataObjects.Remove(name);
        }

        public virtual void DiscardSavedDataObjects()
        {
            if (_savedDataObjects != null)
            {
                _savedDataObjects.Clear();
            }
            _savedDataObjects = null;
        }
        #endregion
        #endregion Data Accessors

        #region Implementation of IDisposable pattern
        protected bool _disposed = false;

        public void Dispose()
        {
            // SuppressFinalize matters only for subclasses with a finalizer; this class declares
            // none.
            Dispose(true);
            // Tell it to ignore finalizer
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (this.IsDirtyChanged != null)
                    {
                        // Copies the invocation list before unsubscribing, so every handler is
                        // removed and the object no longer references its subscribers.
                        foreach(EventHandler handler in this.IsDirtyChanged.GetInvocationList().ToArray())
                        {
                            this.IsDirtyChanged -= handler;
                        }
                    }

                    if (this.PropertyChanged != null)
                    {
                        foreach (PropertyChangedEventHandler handler in this.PropertyChanged.GetInvocationList().ToArray())
                        {
                            this.PropertyChanged -= handler;
                        }
                    }
                }

                // Set even when disposing is false; later calls do nothing.
                this._disposed = true;
            }
        }
        #endregion

        public override string ToString()
        {
            return StringifierHelper.Stringify(this, _serviceProvider);           
        }

        public virtual void Merge(IObjectsDataSet dataset)
        {
            if (dataset == null) return;  // Nothing to merge!
            if (dataset == this.ObjectsDataSet) return; // Same dataset, nothing to merge

            // The lock belongs to this instance. It serializes merges through this object, not
            // other access to the dataset.
            lock(_mergeLock)
            {
                EnsureDataSet();

                // The incoming dataset is initialized and indexed before it is merged into this
                // one.
                dataset.EnsureInitialized();
                dataset.ReconstructIndexes();

                // We can now do the merge...
                this.ObjectsDataSet.Merge(dataset);
            }
        }

        private void EnsureDataSet()
        {
            // If this object is not part of a DataSet, then create one. We 
            // assume that we want to work at least with this object.
            if (this.ObjectsDataSet == null)
            {
                this.ObjectsDataSet = _serviceProvider.GetRequiredService<IObjectsDataSet>();
                this.ObjectsDataSet.AddObject(this);
            }
        }

        private readonly object _mergeLock = new object();

        public virtual T AdoptReference<T>(T other, bool addFullGraph = false) where T : class, IDataObject
        {
            // Ensures a dataset first, so this works on an object not yet in one. addFullGraph
            // picks the graph variant over the single-object one.
            EnsureDataSet();

            T realInstance;
            var self = Dataset.Wrap(this.ObjectsDataSet);
            if (addFullGraph)
            {
                realInstance = self.AddGraphReference(other);
            }
            else
            {
                realInstance = self.AddSingleReference(other);
            }
            return realInstance;
        }

        public virtual T AddCopy<T>(T other, bool addFullGraph = false) where T : class, IDataObject
        {
            EnsureDataSet();

            T copy = null;
            var self = Dataset.Wrap(this.ObjectsDataSet);
            if (addFullGraph)
            {
                copy = self.AddGraphCopy(other);
            }
            else
            {
                copy = self.AddSingleCopy(other);
            }
            return copy;
        }

        public virtual string PrimaryKeyString
        {
            // Placeholder text naming the type; callers get no key unless a subclass overrides
            // this.
            get => "Unimplemented PrimaryKeyString on " + this.GetType().Name;
        }

        public virtual string NamePropertyValue
        {
            get => this.GetStringPropertyValue("Name");
        }

        public virtual string DisplayNamePropertyValue
        {
            get => this.GetStringPropertyValue("DisplayName");
        }

        public virtual string GetStringPropertyValue(string propertyName)
        {
            // Looks up a public property by name through reflection; missing or non-string
            // properties give null. GetProperty throws AmbiguousMatchException when more than one
            // property has that name, as with one hidden by new.
            var pi = this.GetType().GetProperty(propertyName);
            if (pi != null)
            {
                if (pi.PropertyType == typeof(string))
                {
                    return (string)pi.GetValue(this);
                }
            }
            return null;
        }

        /// <summary>
        /// Because the method is async, the exception is thrown when the returned task is awaited,
        /// not at the call.
        /// </summary>
        public virtual async Task<IEnumerable<IDataObject>> GetAllRelatedReferencingObjectsAsync()
        {
            throw new NotImplementedException("Implemented only in concrete DataObject class");
        }

        public virtual async Task<IEnumerable<IDataObject>> GetAllRelatedReferencedObjectsAsync()
        {
            throw new NotImplementedException("Implemented only in concrete DataObject class");
        }

        public virtual bool HasUpstreamReferenceTo(IDataObject other)
        {
            throw new NotImplementedException("HasUpstreamreferenceTo is implemented only in concrete DataObject class");
        }

        public virtual IORMEntity ToORMEntity()
        {
            return null;
        }

        public virtual void AssignPrimaryKey(object pk)
        {
            throw new NotImplementedException("AssignPrimaryKey is implemented only in concrete DataObject class");
        }
    }

}
