/*
 * Holds one typed value, keyed by GenericAttributeValueId, GenericObjectId and CultureName, that
 * links a GenericObject to a GenericAttribute, with self-tracking state kept in an
 * ObjectChangeTracker. Scalar setters raise PropertyChanged and move the tracker to Modified.
 * Setting Attribute or Object runs a fixup step that moves this instance between the principals'
 * collections, copies the principal's key into the matching key property, and records the previous
 * reference as an original value. Key properties may only change while tracking is off or the
 * state is Added. Data contract deserialization sets IsDeserializing so relationship syncing is
 * skipped, then turns tracking on once loading ends.
 */
using System;
using System.ComponentModel;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;

namespace Melreza.Common.Obsolete.Data.Entities
{
    /// <summary>
    /// IsReference keeps object identity during serialization, so the back-references between this
    /// value and the Values or AttributeValues collections of its principals are written once
    /// instead of recursing; the KnownType entries let the serializer accept those navigation
    /// types.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericAttribute))]
    [KnownType(typeof(GenericObject))]
    public class GenericAttributeValue : IObjectWithChangeTracker, INotifyPropertyChanged
    {
        /// <summary>
        /// Picks the backing property that matches T and unboxes through object, e.g.
        /// GetValue&lt;int&gt;() with IntValue = 5 returns 5; no conversion is tried between types,
        /// so GetValue&lt;long&gt;() throws even when IntValue is set.
        /// </summary>
        public T GetValue<T>()
        {
            if (typeof(T) == typeof(int))
            {
                // Nullable.Value throws InvalidOperationException when IntValue is null; the bool,
                // decimal and DateTime branches behave the same way, while the string branch
                // simply returns null.
                return (T)(object)IntValue.Value;
            }
            else if (typeof(T) == typeof(string))
            {
                return (T)(object)StringValue;
            }
            else if (typeof(T) == typeof(bool))
            {
                return (T)(object)BooleanValue.Value;
            }
            else if (typeof(T) == typeof(decimal))
            {
                return (T)(object)DecimalValue.Value;
            }
            else if (typeof(T) == typeof(DateTime))
            {
                return (T)(object)DateTimeValue.Value;
            }
            else
            {
                // Any T not listed above lands here, including Guid even though GuidValue exists.
                throw new NotSupportedException();
            }
        }

        #region Primitive Properties
    
        [DataMember]
        public global::System.Guid GenericAttributeValueId
        {
            get
            {
                return _genericAttributeValueId;
            }
            set
            {
                if (_genericAttributeValueId != value)
                {
                    // Key values may only change while the entity is untracked or still Added, so
                    // a saved row's identity cannot be rewritten through a tracked instance.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericAttributeValueId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    // While deserializing, the navigation reference is left as read, so restoring
                    // the key does not drop a reference that was restored alongside it.
                    if (!IsDeserializing)
                    {
                        // The reference is dropped when this key no longer equals the attribute's
                        // GenericAttributeId, e.g. setting the key to a new Guid while Attribute
                        // points to a different attribute sets Attribute to null, which runs
                        // FixupAttribute and removes this value from that attribute's Values.
                        if (Attribute != null && Attribute.GenericAttributeId != value)
                        {
                            Attribute = null;
                        }
                    }
                    _genericAttributeValueId = value;
                    OnPropertyChanged("GenericAttributeValueId");
                }
            }
        }
        private global::System.Guid _genericAttributeValueId;
    
        [DataMember]
        public global::System.Guid GenericObjectId
        {
            get
            {
                return _genericObjectId;
            }
            set
            {
                if (_genericObjectId != value)
                {
                    // Same key rule as GenericAttributeValueId: reject the change unless tracking
                    // is off or the state is Added.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericObjectId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    if (!IsDeserializing)
                    {
                        // A loaded Object whose GenericObjectId no longer matches is detached, and
                        // its AttributeValues loses this instance through FixupObject.
                        if (Object != null && Object.GenericObjectId != value)
                        {
                            Object = null;
                        }
                    }
                    _genericObjectId = value;
                    OnPropertyChanged("GenericObjectId");
                }
            }
        }
        private global::System.Guid _genericObjectId;
    
        [DataMember]
        public string CultureName
        {
            get
            {
                return _cultureName;
            }
            set
            {
                if (_cultureName != value)
                {
                    // CultureName is part of the key but has no navigation property, so only the
                    // tracking-state check applies here.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CultureName' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _cultureName = value;
                    OnPropertyChanged("CultureName");
                }
            }
        }
        private string _cultureName;
    
        [DataMember]
        public string StringValue
        {
            get
            {
                return _stringValue;
            }
            set
            {
                // The inequality guard means assigning the same value raises no event and leaves
                // the tracker state untouched.
                if (_stringValue != value)
                {
                    _stringValue = value;
                    OnPropertyChanged("StringValue");
                }
            }
        }
        private string _stringValue;
    
        [DataMember]
        public Nullable<decimal> DecimalValue
        {
            get
            {
                return _decimalValue;
            }
            set
            {
                if (_decimalValue != value)
                {
                    _decimalValue = value;
                    OnPropertyChanged("DecimalValue");
                }
            }
        }
        private Nullable<decimal> _decimalValue;
    
        [DataMember]
        public Nullable<global::System.DateTime> DateTimeValue
        {
            get
            {
                return _dateTimeValue;
            }
            set
            {
                if (_dateTimeValue != value)
                {
                    _dateTimeValue = value;
                    OnPropertyChanged("DateTimeValue");
                }
            }
        }
        private Nullable<global::System.DateTime> _dateTimeValue;
    
        [DataMember]
        public Nullable<int> IntValue
        {
            get
            {
                return _intValue;
            }
            set
            {
                if (_intValue != value)
                {
                    _intValue = value;
                    OnPropertyChanged("IntValue");
                }
            }
        }
        private Nullable<int> _intValue;
    
        [DataMember]
        public Nullable<bool> BooleanValue
        {
            get
            {
                return _booleanValue;
            }
            set
            {
                if (_booleanValue != value)
                {
                    _booleanValue = value;
                    OnPropertyChanged("BooleanValue");
                }
            }
        }
        private Nullable<bool> _booleanValue;
    
        [DataMember]
        public Nullable<global::System.Guid> GuidValue
        {
            get
            {
                return _guidValue;
            }
            set
            {
                if (_guidValue != value)
                {
                    _guidValue = value;
                    OnPropertyChanged("GuidValue");
                }
            }
        }
        private Nullable<global::System.Guid> _guidValue;

        #endregion

        #region Navigation Properties
    
        [DataMember]
        public GenericAttribute Attribute
        {
            get
            {
                return _attribute;
            }
            set
            {
                if (!ReferenceEquals(_attribute, value))
                {
                    // Under tracking, and outside the Added state, a non-null principal is
                    // accepted only if its key already equals this entity's key; assigning null
                    // skips this check.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added && value != null)
                    {
                        // This the dependent end of an identifying relationship, so the principal end cannot be changed if it is already set,
                        // otherwise it can only be set to an entity with a primary key that matches the dependent's foreign key.
            			if (GenericAttributeValueId != value.GenericAttributeId)
                        {
                            throw new InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                        }
                    }
                    // The old reference is kept so FixupAttribute can remove this instance from
                    // its Values collection and record it as the original value.
                    var previousValue = _attribute;
                    _attribute = value;
                    FixupAttribute(previousValue);
                    // Navigation changes raise the event through OnNavigationPropertyChanged,
                    // which leaves the tracker state alone; the key change made during fixup is
                    // what marks the entity Modified.
                    OnNavigationPropertyChanged("Attribute");
                }
            }
        }
        private GenericAttribute _attribute;
    
        [DataMember]
        public GenericObject Object
        {
            get
            {
                return _object;
            }
            set
            {
                if (!ReferenceEquals(_object, value))
                {
                    // Same principal rule as Attribute: a tracked, non-Added value only accepts an
                    // Object whose GenericObjectId equals its own.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added && value != null)
                    {
                        // This the dependent end of an identifying relationship, so the principal end cannot be changed if it is already set,
                        // otherwise it can only be set to an entity with a primary key that matches the dependent's foreign key.
            			if (GenericObjectId != value.GenericObjectId)
                        {
                            throw new InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                        }
                    }
                    var previousValue = _object;
                    _object = value;
                    FixupObject(previousValue);
                    OnNavigationPropertyChanged("Object");
                }
            }
        }
        private GenericObject _object;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Added and Deleted win over Modified, so a new entity stays Added and a deleted one
            // stays Deleted after later edits.
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        protected virtual void OnNavigationPropertyChanged(string propertyName)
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
                // The tracker is created on first access and subscribed at once, so every path
                // that reads ChangeTracker also gets delete handling.
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // The handler is moved from the old tracker to the new one, so a replaced tracker
                // no longer clears this entity's references.
                if (_changeTracker != null)
                {
                    _changeTracker.ObjectStateChanging -= HandleObjectStateChanging;
                }
                _changeTracker = value;
                if (_changeTracker != null)
                {
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
            }
        }
    
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e)
        {
            // When this entity becomes Deleted its references are cleared, which through the
            // setters also removes it from its principals' collections.
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        /// <summary>
        /// When the sender's state moves to Deleted, this entity is marked deleted as well, so it
        /// follows its principal.
        /// </summary>
        internal void HandleCascadeDelete(object sender, ObjectStateChangingEventArgs e)
        {
            if (e.NewState == ObjectState.Deleted)
            {
                this.MarkAsDeleted();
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
            // Tracking is switched on only after every member has been read, so assigning members
            // during deserialization records no changes.
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            // Each null assignment goes through the property setter, so fixup runs for both
            // references.
            Attribute = null;
            Object = null;
        }

        #endregion

        #region Fixup Navigation Properties
    
        private void FixupAttribute(GenericAttribute previousValue)
        {
            // Collections and keys are left as deserialized; syncing them here would touch
            // principals that may not be fully read yet.
            if (IsDeserializing)
            {
                return;
            }
    
            // The Contains checks make the collection updates idempotent, so a collection that
            // already added or removed this instance is not changed twice.
            if (previousValue != null && previousValue.Values.Contains(this))
            {
                previousValue.Values.Remove(this);
            }
    
            if (Attribute != null)
            {
                if (!Attribute.Values.Contains(this))
                {
                    Attribute.Values.Add(this);
                }
                // Copying the principal key keeps the key and reference consistent; the setter
                // then finds the keys equal and keeps Attribute in place.
                GenericAttributeValueId = Attribute.GenericAttributeId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // If the new reference equals the stored original, the change is undone and the
                // entry is removed; otherwise the previous reference is recorded as the original.
                if (ChangeTracker.OriginalValues.ContainsKey("Attribute")
                    && ChangeTracker.OriginalValues["Attribute"] == Attribute)
                {
                    ChangeTracker.OriginalValues.Remove("Attribute");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Attribute", previousValue);
                }
                // A principal reached through this reference is brought under tracking along with
                // this entity.
                if (Attribute != null && !Attribute.ChangeTracker.ChangeTrackingEnabled)
                {
                    Attribute.StartTracking();
                }
            }
        }
    
        private void FixupObject(GenericObject previousValue)
        {
            // As in FixupAttribute, deserialization leaves the relationship untouched.
            if (IsDeserializing)
            {
                return;
            }
    
            if (previousValue != null && previousValue.AttributeValues.Contains(this))
            {
                previousValue.AttributeValues.Remove(this);
            }
    
            if (Object != null)
            {
                if (!Object.AttributeValues.Contains(this))
                {
                    Object.AttributeValues.Add(this);
                }
                // Assigning the principal's key goes through the GenericObjectId setter, where the
                // keys now match, so Object is kept.
                GenericObjectId = Object.GenericObjectId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Assigning back the originally loaded Object removes its original-value entry, so
                // the reference no longer counts as changed.
                if (ChangeTracker.OriginalValues.ContainsKey("Object")
                    && ChangeTracker.OriginalValues["Object"] == Object)
                {
                    ChangeTracker.OriginalValues.Remove("Object");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Object", previousValue);
                }
                if (Object != null && !Object.ChangeTracker.ChangeTrackingEnabled)
                {
                    Object.StartTracking();
                }
            }
        }

        #endregion
    }
}
