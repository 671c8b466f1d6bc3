/*
 * A data-contract entity with a Guid key, code, display name, two timestamps and a flag, which
 * records its own changes and owns two one-to-many collections, Attributes and Objects. Scalar
 * setters ignore equal values and otherwise mark the lazily built ChangeTracker Modified unless it
 * is Added or Deleted. Each collection's CollectionChanged handler points an added item's Type at
 * this object and clears Type on removal only if it still points here, recording the change while
 * tracking is on. Deserialization suppresses the handlers, then enables tracking, and a move to
 * Deleted empties both collections.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Melreza.Common.Obsolete.Data.Entities
{
    /// <summary>
    /// IsReference=true preserves identity across the cycles formed by items whose Type points back
    /// here. The two KnownType entries let attribute and object items in the graph be resolved.
    /// </summary>
    [KnownType(typeof(GenericObject))]
    [DataContract(IsReference=true)]
    [KnownType(typeof(GenericAttribute))]
    public class GenericType: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        /// <summary>
        /// Key property. Once tracked, it may change only in the Added state, and the setter
        /// otherwise throws before assigning.
        /// </summary>
        [DataMember]
        public global::System.Guid GenericTypeId
        {
            get
            {
                return _genericTypeId;
            }
            set
            {
                if (_genericTypeId != value)
                {
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericTypeId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericTypeId = value;
                    OnPropertyChanged("GenericTypeId");
                }
            }
        }
        private global::System.Guid _genericTypeId;
    
        [DataMember]
        public global::System.String Code
        {
            get
            {
                return _code;
            }
            set
            {
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }
        private global::System.String _code;
    
        [DataMember]
        public global::System.String DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }
        private global::System.String _displayName;
    
        /// <summary>
        /// Non-nullable, so a new instance holds default(DateTime) until set. Assigning an equal
        /// DateTime raises nothing.
        /// </summary>
        [DataMember]
        public global::System.DateTime CreationDate
        {
            get
            {
                return _creationDate;
            }
            set
            {
                if (_creationDate != value)
                {
                    _creationDate = value;
                    OnPropertyChanged("CreationDate");
                }
            }
        }
        private global::System.DateTime _creationDate;
    
        [DataMember]
        public global::System.DateTime LastModificationDate
        {
            get
            {
                return _lastModificationDate;
            }
            set
            {
                if (_lastModificationDate != value)
                {
                    _lastModificationDate = value;
                    OnPropertyChanged("LastModificationDate");
                }
            }
        }
        private global::System.DateTime _lastModificationDate;
    
        /// <summary>
        /// Plain bool with no tracking guard. Flipping it marks a tracked object Modified unless it
        /// is Added or Deleted.
        /// </summary>
        [DataMember]
        public global::System.Boolean Old_IsBaseType
        {
            get
            {
                return _old_IsBaseType;
            }
            set
            {
                if (_old_IsBaseType != value)
                {
                    _old_IsBaseType = value;
                    OnPropertyChanged("Old_IsBaseType");
                }
            }
        }
        private global::System.Boolean _old_IsBaseType;

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// The getter creates an empty collection on first read and wires FixupAttributes to it.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericAttribute> Attributes
        {
            get
            {
                if (_attributes == null)
                {
                    _attributes = new TrackableCollection<GenericAttribute>();
                    _attributes.CollectionChanged += FixupAttributes;
                }
                return _attributes;
            }
            set
            {
                if (!ReferenceEquals(_attributes, value))
                {
                    // Whole-collection replacement is refused while tracking is on, because it
                    // would bypass the per-item recording in FixupAttributes.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    // The handler moves to the new collection. Null leaves the field empty until
                    // the next get recreates it.
                    if (_attributes != null)
                    {
                        _attributes.CollectionChanged -= FixupAttributes;
                    }
                    _attributes = value;
                    if (_attributes != null)
                    {
                        _attributes.CollectionChanged += FixupAttributes;
                    }
                    OnNavigationPropertyChanged("Attributes");
                }
            }
        }
        private TrackableCollection<GenericAttribute> _attributes;
    
        /// <summary>
        /// Same lazy creation and replacement rules as Attributes, with FixupObjects as the
        /// handler.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericObject> Objects
        {
            get
            {
                if (_objects == null)
                {
                    _objects = new TrackableCollection<GenericObject>();
                    _objects.CollectionChanged += FixupObjects;
                }
                return _objects;
            }
            set
            {
                if (!ReferenceEquals(_objects, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_objects != null)
                    {
                        _objects.CollectionChanged -= FixupObjects;
                    }
                    _objects = value;
                    if (_objects != null)
                    {
                        _objects.CollectionChanged += FixupObjects;
                    }
                    OnNavigationPropertyChanged("Objects");
                }
            }
        }
        private TrackableCollection<GenericObject> _objects;

        #endregion

        #region ChangeTracking
    
        /// <summary>
        /// Added and Deleted states are kept. Any other state becomes Modified before listeners are
        /// told.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        protected virtual void OnNavigationPropertyChanged(String propertyName)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        #region INotifyPropertyChanged Members
    
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }
        private event PropertyChangedEventHandler _propertyChanged;

        
        #endregion
    
        /// <summary>
        /// The tracker is serialized with the entity. Its setter moves HandleObjectStateChanging to
        /// the new tracker, and null makes the next read create a fresh one.
        /// </summary>
        [DataMember]
        public ObjectChangeTracker ChangeTracker
        {
            get
            {
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                if(_changeTracker != null)
                {
                    _changeTracker.ObjectStateChanging -= HandleObjectStateChanging;
                }
                _changeTracker = value;
                if(_changeTracker != null)
                {
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
            }
        }
        private ObjectChangeTracker _changeTracker;

        #endregion
        #region ComplexTypes


        #endregion
    
        #region Methods
    
        /// <summary>
        /// On a move to Deleted, both owned collections are emptied. Other transitions are ignored.
        /// </summary>
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e)
        {
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        protected bool IsDeserializing { get; private set; }
    
        [OnDeserializing()]
        public void OnDeserializingMethod(StreamingContext context)
        {
            IsDeserializing = true;
        }

        /// <summary>
        /// Tracking turns on only after the whole graph is built. Edits made from then on are
        /// recorded and key changes are guarded.
        /// </summary>
        [OnDeserialized()]
        public void OnDeserializedMethod(StreamingContext context)
        {
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }

        /// <summary>
        /// Attributes is cleared before Objects. Reading either property creates an empty
        /// collection if none existed.
        /// </summary>
        protected virtual void ClearNavigationProperties()
        {
            Attributes.Clear();
            Objects.Clear();
        }

        #endregion

        #region Association Fixup
    
        /// <summary>
        /// Sets item.Type on every added attribute, even if it pointed at another GenericType
        /// before. Untracked items start tracking before the addition is recorded under
        /// "Attributes".
        /// </summary>
        private void FixupAttributes(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
            
            if (e.NewItems != null)
            {
                foreach (GenericAttribute item in e.NewItems)
                {
                    item.Type = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Attributes", item);
                    }
                }
            }
            // The ReferenceEquals guard leaves Type alone if the attribute already points
            // elsewhere. Example: an attribute moved to type B and then removed from this type's
            // Attributes keeps Type == B.
            if (e.OldItems != null)
            {
                foreach (GenericAttribute item in e.OldItems)
                {
                    if (ReferenceEquals(item.Type, this))
                    {
                        item.Type = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("Attributes", item);
                    }
                }
            }
        }
    
        /// <summary>
        /// Mirrors FixupAttributes for GenericObject items: Type is set on add, cleared on removal
        /// only if it still points here, and changes are recorded under "Objects" while tracking is
        /// on.
        /// </summary>
        private void FixupObjects(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
            
            if (e.NewItems != null)
            {
                foreach (GenericObject item in e.NewItems)
                {
                    item.Type = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Objects", item);
                    }
                }
            }
            if (e.OldItems != null)
            {
                foreach (GenericObject item in e.OldItems)
                {
                    if (ReferenceEquals(item.Type, this))
                    {
                        item.Type = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("Objects", item);
                    }
                }
            }
        }

        #endregion
    }
}
