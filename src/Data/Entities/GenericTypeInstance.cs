/*
 * Keeps a stored generic type instance and its links consistent while recording every change for a
 * later save. Setting a key or date raises OnPropertyChanged, which also marks the entity
 * Modified. Setting GenericType runs FixupGenericType, which copies the type's id into
 * GenericTypeId and records the previous reference. Adding items to or removing them from
 * AttributeValues runs FixupAttributeValues, which sets or clears each item's Instance and records
 * the addition or removal. While IsDeserializing is true both fixups do nothing, and tracking
 * starts once deserialization ends. A change to the Deleted state empties both navigation
 * properties.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking stored instance of a generic type; its attribute values hold its data.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericType))]
    [KnownType(typeof(GenericAttributeValue))]
    public class GenericTypeInstance: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        [DataMember]
        public Guid GenericTypeInstanceId
        {
            get
            {
                return _genericTypeInstanceId;
            }
            set
            {
                if (_genericTypeInstanceId != value)
                {
                    // The key may change only before tracking starts or while the entity is Added;
                    // a tracked Unchanged or Modified instance throws here.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericTypeInstanceId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericTypeInstanceId = value;
                    OnPropertyChanged("GenericTypeInstanceId");
                }
            }
        }
        private Guid _genericTypeInstanceId;
    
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
                    // Only the first old value is kept, so changing the id from A to B and then to
                    // C still leaves A as the original value.
                    ChangeTracker.RecordOriginalValue("GenericTypeId", _genericTypeId);
                    // During deserialization the id and the reference arrive separately, so they
                    // are not compared until both are set.
                    if (!IsDeserializing)
                    {
                        if (GenericType != null && GenericType.GenericTypeId != value)
                        {
                            // Dropping the reference keeps it from pointing at a type other than
                            // the id; the setter records the dropped reference as the original
                            // value.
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
        public DateTime CreationDate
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
        private DateTime _creationDate;
    
        [DataMember]
        public DateTime LastModificationDate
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
        private DateTime _lastModificationDate;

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
                // Assigning the same object again does nothing, so no fixup or notification runs.
                if (!ReferenceEquals(_genericType, value))
                {
                    var previousValue = _genericType;
                    _genericType = value;
                    // The fixup runs after the field is set, so inside it GenericType is already
                    // the new value.
                    FixupGenericType(previousValue);
                    OnNavigationPropertyChanged("GenericType");
                }
            }
        }
        private GenericType _genericType;
    
        [DataMember]
        public TrackableCollection<GenericAttributeValue> AttributeValues
        {
            get
            {
                // The handler is attached as the collection is created, so items added through
                // this getter also go through FixupAttributeValues.
                if (_attributeValues == null)
                {
                    _attributeValues = new TrackableCollection<GenericAttributeValue>();
                    _attributeValues.CollectionChanged += FixupAttributeValues;
                }
                return _attributeValues;
            }
            set
            {
                if (!ReferenceEquals(_attributeValues, value))
                {
                    // Swapping the collection would skip the fixups for its items, so it is
                    // allowed only while tracking is off.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_attributeValues != null)
                    {
                        _attributeValues.CollectionChanged -= FixupAttributeValues;
                    }
                    _attributeValues = value;
                    if (_attributeValues != null)
                    {
                        _attributeValues.CollectionChanged += FixupAttributeValues;
                    }
                    OnNavigationPropertyChanged("AttributeValues");
                }
            }
        }
        private TrackableCollection<GenericAttributeValue> _attributeValues;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // An Added or Deleted entity keeps its state, because Modified would hide an insert or
            // a delete. While tracking is off, the State setter ignores the assignment.
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        /// <summary>
        /// Navigation changes notify listeners but leave the state alone; the id they change marks
        /// the entity Modified through its own setter.
        /// </summary>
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
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    // The handler is hooked on the tracker that is created, so a later move to
                    // Deleted clears the links.
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // The old tracker is unhooked so that its state changes no longer clear this
                // entity.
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
            // The tracker raises this event before it stores the new state, so the links are
            // cleared while the entity still has its old state.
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
            IsDeserializing = false;
            // Each deserialized instance starts tracking at once, so changes made after it arrives
            // are recorded.
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            // Only the reference is cleared; FixupGenericType copies an id only from a non-null
            // type, so GenericTypeId keeps its value.
            GenericType = null;
            // TrackableCollection removes the items one by one, so FixupAttributeValues detaches
            // and records each of them.
            AttributeValues.Clear();
        }

        #endregion

        #region Association Fixup
    
        private void FixupGenericType(GenericType previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (GenericType != null)
            {
                // The GenericTypeId setter records the old id. The reference is kept because its
                // id now matches.
                GenericTypeId = GenericType.GenericTypeId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Going back to the original reference drops the record. For example, changing A
                // to B and back to A leaves no original value, as if nothing had changed. The ==
                // here compares references.
                if (ChangeTracker.OriginalValues.ContainsKey("GenericType")
                    && (ChangeTracker.OriginalValues["GenericType"] == GenericType))
                {
                    ChangeTracker.OriginalValues.Remove("GenericType");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("GenericType", previousValue);
                }
                // A referenced type that is not yet tracked starts tracking, so changes to it are
                // recorded too.
                if (GenericType != null && !GenericType.ChangeTracker.ChangeTrackingEnabled)
                {
                    GenericType.StartTracking();
                }
            }
        }
    
        private void FixupAttributeValues(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericAttributeValue item in e.NewItems)
                {
                    // Setting the back reference ties a newly added value to this instance.
                    item.Instance = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        // If a removal of the same item was recorded earlier, the tracker cancels
                        // that removal and records no addition.
                        ChangeTracker.RecordAdditionToCollectionProperties("AttributeValues", item);
                    }
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericAttributeValue item in e.OldItems)
                {
                    // The back reference is cleared only if it still points here, so a value
                    // already moved to another instance keeps its new owner.
                    if (ReferenceEquals(item.Instance, this))
                    {
                        item.Instance = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        // If an addition of this item was recorded earlier, the tracker cancels it
                        // and records no removal.
                        ChangeTracker.RecordRemovalFromCollectionProperties("AttributeValues", item);
                    }
                }
            }
        }

        #endregion
    }
}
