/*
 * Holds one value of a generic enum type: its own Guid key, the key of its type, a code, a numeric
 * value, and a collection of attribute values that point back to it. Each primitive setter ignores
 * equal assignments and otherwise goes through OnPropertyChanged for the state update and
 * notification. The attribute value collection is created lazily and wired to
 * FixupGenericAttributeValues. That handler keeps each item's GenericEnumValue reference and the
 * tracker's collection records in step with additions and removals. Deserialization suspends the
 * fixup and ends by switching change tracking on.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking value of a generic enum type.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericAttributeValue))]
    public class GenericEnumValue: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        [DataMember]
        public Guid GenericEnumValueId
        {
            get
            {
                return _genericEnumValueId;
            }
            set
            {
                if (_genericEnumValueId != value)
                {
                    // The key may change only while tracking is off or the entity is still Added;
                    // for example, a tracked entity in state Modified throws here on any different
                    // Guid before its field or state is touched, while an equal Guid is skipped by
                    // the check above.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericEnumValueId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericEnumValueId = value;
                    OnPropertyChanged("GenericEnumValueId");
                }
            }
        }
        private Guid _genericEnumValueId;
    
        [DataMember]
        public Guid GenericTypeId
        {
            get
            {
                return _genericTypeId;
            }
            set
            {
                // GenericTypeId has no navigation property in this class, so a change only updates
                // the field and runs the usual state and notification step.
                if (_genericTypeId != value)
                {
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
                // String inequality compares text, so reassigning equal text raises no
                // notification and leaves the state as it was; going from null to an empty string
                // does count as a change.
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }
        private string _code;
    
        [DataMember]
        public long Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }
        private long _value;

        #endregion

        #region Navigation Properties
    
        [DataMember]
        public TrackableCollection<GenericAttributeValue> GenericAttributeValues
        {
            get
            {
                // Created on first read and hooked to the fixup handler at once, so items added
                // through any later read are fixed up.
                if (_genericAttributeValues == null)
                {
                    _genericAttributeValues = new TrackableCollection<GenericAttributeValue>();
                    _genericAttributeValues.CollectionChanged += FixupGenericAttributeValues;
                }
                return _genericAttributeValues;
            }
            set
            {
                if (!ReferenceEquals(_genericAttributeValues, value))
                {
                    // The whole collection may be replaced only while tracking is off, because the
                    // swap raises no CollectionChanged and so records no additions or removals.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    // The handler moves from the old collection to the new one, so later edits to
                    // the discarded collection no longer touch this entity; assigning null leaves
                    // the field null until the next read builds a fresh collection.
                    if (_genericAttributeValues != null)
                    {
                        _genericAttributeValues.CollectionChanged -= FixupGenericAttributeValues;
                    }
                    _genericAttributeValues = value;
                    if (_genericAttributeValues != null)
                    {
                        _genericAttributeValues.CollectionChanged += FixupGenericAttributeValues;
                    }
                    OnNavigationPropertyChanged("GenericAttributeValues");
                }
            }
        }
        private TrackableCollection<GenericAttributeValue> _genericAttributeValues;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // A primitive change marks the entity Modified unless it is Added or Deleted, so a new
            // entity stays Added and a deleted one stays Deleted.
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
        /// Navigation changes only notify listeners; the entity state is left alone.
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
                // The tracker is subscribed as soon as it is created, so the handling of the
                // Deleted state is in place from the first access.
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // Swapping the tracker moves the state-change subscription with it; after
                // assigning null, the next read creates a new tracker.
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
            // Only a move to Deleted reacts here, by emptying the attribute value collection
            // through ClearNavigationProperties.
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
            // Deserialized entities come back with tracking on, so key changes and collection
            // replacement throw on them from then on.
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            GenericAttributeValues.Clear();
        }

        #endregion

        #region Association Fixup
    
        private void FixupGenericAttributeValues(object sender, NotifyCollectionChangedEventArgs e)
        {
            // While the serializer fills the collection, no back references are set and no
            // additions are recorded.
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericAttributeValue item in e.NewItems)
                {
                    item.GenericEnumValue = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        // An item that is not tracked yet starts tracking before its addition is
                        // recorded.
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("GenericAttributeValues", item);
                    }
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericAttributeValue item in e.OldItems)
                {
                    // The back reference is cleared only if it still points here, so an item
                    // already moved to another enum value keeps its new owner.
                    if (ReferenceEquals(item.GenericEnumValue, this))
                    {
                        item.GenericEnumValue = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        // Removals are recorded only while tracking is on; removals made without
                        // tracking leave no entry in the tracker.
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericAttributeValues", item);
                    }
                }
            }
        }

        #endregion
    }
}
