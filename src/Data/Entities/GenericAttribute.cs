/*
 * Describes one attribute of a generic type as a self-tracking entity. It holds its code, whether
 * it is required or a collection with optional item bounds and order, the type it belongs to, the
 * type of its values, and the values stored for it. GenericAttributeId is the key. GenericTypeId
 * is an ordinary foreign key that follows the GenericType reference, while AttributeType has no id
 * property here. Scalar setters raise PropertyChanged and mark the tracker Modified, and
 * navigation setters run fixups that record original values. Changes to the Values collection link
 * each value back to this attribute, fixup pauses during data-contract deserialization, and a move
 * to Deleted clears all three navigation properties.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking attribute of a generic type: its code, the generic type of its values, and
    /// whether it is required or a collection.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericType))]
    [KnownType(typeof(GenericAttributeValue))]
    public class GenericAttribute: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        [DataMember]
        public Guid GenericAttributeId
        {
            get
            {
                return _genericAttributeId;
            }
            set
            {
                if (_genericAttributeId != value)
                {
                    // The key changes only while tracking is off or the entity is Added; otherwise
                    // this throws.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericAttributeId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericAttributeId = value;
                    OnPropertyChanged("GenericAttributeId");
                }
            }
        }
        private Guid _genericAttributeId;
    
        [DataMember]
        public Guid GenericTypeId
        {
            get
            {
                return _genericTypeId;
            }
            set
            {
                if (_genericTypeId != value)
                {
                    // Unlike a key, GenericTypeId may change in any state, and its previous value
                    // is passed to RecordOriginalValue before the change.
                    ChangeTracker.RecordOriginalValue("GenericTypeId", _genericTypeId);
                    if (!IsDeserializing)
                    {
                        // A reference with another id is dropped. For example, a GenericType with
                        // id A and a new value B leaves GenericType null and GenericTypeId B.
                        if (GenericType != null && GenericType.GenericTypeId != value)
                        {
                            GenericType = null;
                        }
                    }
                    _genericTypeId = value;
                    OnPropertyChanged("GenericTypeId");
                }
            }
        }
        private Guid _genericTypeId;
    
        [DataMember]
        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                // Strings compare by value, so setting the same code again raises nothing and
                // keeps the state.
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }
        private string _code;
    
        [DataMember]
        public bool IsCollection
        {
            get
            {
                return _isCollection;
            }
            set
            {
                if (_isCollection != value)
                {
                    _isCollection = value;
                    OnPropertyChanged("IsCollection");
                }
            }
        }
        private bool _isCollection;
    
        [DataMember]
        public bool IsRequired
        {
            get
            {
                return _isRequired;
            }
            set
            {
                if (_isRequired != value)
                {
                    _isRequired = value;
                    OnPropertyChanged("IsRequired");
                }
            }
        }
        private bool _isRequired;
    
        [DataMember]
        public Nullable<int> Order
        {
            get
            {
                return _order;
            }
            set
            {
                // Nullable comparison is lifted: null to 5 counts as a change, but null to null
                // does not, so clearing an empty Order raises nothing.
                if (_order != value)
                {
                    _order = value;
                    OnPropertyChanged("Order");
                }
            }
        }
        private Nullable<int> _order;
    
        [DataMember]
        public Nullable<int> MinItemsInCollection
        {
            get
            {
                return _minItemsInCollection;
            }
            set
            {
                // Same lifted comparison as Order; no check ties this bound to
                // MaxItemsInCollection or to IsCollection.
                if (_minItemsInCollection != value)
                {
                    _minItemsInCollection = value;
                    OnPropertyChanged("MinItemsInCollection");
                }
            }
        }
        private Nullable<int> _minItemsInCollection;
    
        [DataMember]
        public Nullable<int> MaxItemsInCollection
        {
            get
            {
                return _maxItemsInCollection;
            }
            set
            {
                if (_maxItemsInCollection != value)
                {
                    _maxItemsInCollection = value;
                    OnPropertyChanged("MaxItemsInCollection");
                }
            }
        }
        private Nullable<int> _maxItemsInCollection;

        #endregion

        #region Navigation Properties
    
        [DataMember]
        public GenericType GenericType
        {
            get
            {
                return _genericType;
            }
            set
            {
                // No identifying-relationship check is made here because GenericTypeId is not part
                // of the key, so any GenericType may be assigned in any state.
                if (!ReferenceEquals(_genericType, value))
                {
                    var previousValue = _genericType;
                    _genericType = value;
                    // FixupGenericType copies the new type's id into GenericTypeId. When the id
                    // differs, that setter records the old id and marks the entity Modified.
                    FixupGenericType(previousValue);
                    OnNavigationPropertyChanged("GenericType");
                }
            }
        }
        private GenericType _genericType;
    
        [DataMember]
        public GenericType AttributeType
        {
            get
            {
                return _attributeType;
            }
            set
            {
                // AttributeType has no id property or inverse collection here, so its fixup
                // handles only original values and tracking of the new type.
                if (!ReferenceEquals(_attributeType, value))
                {
                    var previousValue = _attributeType;
                    _attributeType = value;
                    FixupAttributeType(previousValue);
                    OnNavigationPropertyChanged("AttributeType");
                }
            }
        }
        private GenericType _attributeType;
    
        [DataMember]
        public TrackableCollection<GenericAttributeValue> Values
        {
            get
            {
                // The collection is created on first read and wired to FixupValues, so items added
                // through it are linked back unless deserializing.
                if (_values == null)
                {
                    _values = new TrackableCollection<GenericAttributeValue>();
                    _values.CollectionChanged += FixupValues;
                }
                return _values;
            }
            set
            {
                if (!ReferenceEquals(_values, value))
                {
                    // Swapping the whole collection raises no CollectionChanged, so no per-item
                    // addition or removal could be recorded; it is refused while tracking is on.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    // The handler moves from the old collection to the new one, so only the
                    // current collection drives fixup.
                    if (_values != null)
                    {
                        _values.CollectionChanged -= FixupValues;
                    }
                    _values = value;
                    if (_values != null)
                    {
                        _values.CollectionChanged += FixupValues;
                    }
                    OnNavigationPropertyChanged("Values");
                }
            }
        }
        private TrackableCollection<GenericAttributeValue> _values;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Any state other than Added or Deleted becomes Modified here.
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
    
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }
        private event PropertyChangedEventHandler _propertyChanged;
        private ObjectChangeTracker _changeTracker;
    
        [DataMember]
        public ObjectChangeTracker ChangeTracker
        {
            get
            {
                // The tracker is created on first read, so setters that read ChangeTracker work
                // before one is assigned.
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // Moving the subscription keeps deletes on a replaced tracker from clearing this
                // entity's references.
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
    
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e)
        {
            // Only a move to Deleted clears the references.
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        protected bool IsDeserializing { get; private set; }
    
        [OnDeserializing]
        public void OnDeserializingMethod(StreamingContext context)
        {
            IsDeserializing = true;
        }
    
        [OnDeserialized]
        public void OnDeserializedMethod(StreamingContext context)
        {
            // Tracking is switched on once every member has been read.
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            // Setting both references to null runs their fixups before Values is emptied.
            GenericType = null;
            AttributeType = null;
            Values.Clear();
        }

        #endregion

        #region Association Fixup
    
        private void FixupGenericType(GenericType previousValue)
        {
            // While deserializing, GenericTypeId and original values are left as read.
            if (IsDeserializing)
            {
                return;
            }
    
            // Only a non-null type updates GenericTypeId, so clearing the reference leaves the old
            // id in place.
            if (GenericType != null)
            {
                GenericTypeId = GenericType.GenericTypeId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Setting A then B records A. Setting back to A finds the stored A equal to the
                // current value and removes the entry, so nothing remains recorded.
                if (ChangeTracker.OriginalValues.ContainsKey("GenericType")
                    && (ChangeTracker.OriginalValues["GenericType"] == GenericType))
                {
                    ChangeTracker.OriginalValues.Remove("GenericType");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("GenericType", previousValue);
                }
                // An untracked type that is linked here starts tracking too.
                if (GenericType != null && !GenericType.ChangeTracker.ChangeTrackingEnabled)
                {
                    GenericType.StartTracking();
                }
            }
        }
    
        private void FixupAttributeType(GenericType previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            // With no id to copy and no inverse collection, only the original value and tracking
            // of the new type are handled.
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("AttributeType")
                    && (ChangeTracker.OriginalValues["AttributeType"] == AttributeType))
                {
                    ChangeTracker.OriginalValues.Remove("AttributeType");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("AttributeType", previousValue);
                }
                if (AttributeType != null && !AttributeType.ChangeTracker.ChangeTrackingEnabled)
                {
                    AttributeType.StartTracking();
                }
            }
        }
    
        private void FixupValues(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                // Each added value is pointed at this attribute. When tracking is on, it is
                // started if needed and recorded as an addition to Values.
                foreach (GenericAttributeValue item in e.NewItems)
                {
                    item.GenericAttribute = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Values", item);
                    }
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericAttributeValue item in e.OldItems)
                {
                    // The back-reference is cleared only if it still points here, so a value
                    // already moved to another attribute keeps its new owner.
                    if (ReferenceEquals(item.GenericAttribute, this))
                    {
                        item.GenericAttribute = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        // The removal is recorded even when the value already points elsewhere.
                        ChangeTracker.RecordRemovalFromCollectionProperties("Values", item);
                    }
                }
            }
        }

        #endregion
    }
}
