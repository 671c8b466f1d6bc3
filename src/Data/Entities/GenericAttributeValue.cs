/*
 * A self-tracking entity that stores one attribute value for a generic type instance in a given
 * culture, with several nullable typed slots (int, decimal, date/time, bit, enum-value key,
 * string, instance key, guid). Scalar setters raise change notifications that move the tracker to
 * Modified. Foreign-key setters first record the old key, then drop a navigation reference whose
 * key no longer matches. Navigation setters call a fixup method that keeps the related side's
 * collection and the foreign key in step and records original references. An IsDeserializing flag
 * suppresses fixup while the serializer fills the object, and a tracker state change to Deleted
 * clears every navigation property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// IsReference = true makes the data contract serializer keep object identity, so a cycle such
    /// as this value sitting in its GenericAttribute's Values while pointing back at it serializes
    /// once instead of recursing; the KnownType entries let those related types appear in the
    /// graph.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericTypeInstance))]
    [KnownType(typeof(Culture))]
    [KnownType(typeof(GenericEnumValue))]
    [KnownType(typeof(GenericAttribute))]
    public class GenericAttributeValue: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        /// <summary>
        /// Primary key; its setter refuses changes once the object is tracked and no longer in the
        /// Added state.
        /// </summary>
        private System.Guid _genericAttributeValueId;
        private System.Guid _genericAttributeId;
        private System.Guid _genericTypeInstanceId;
        /// <summary>
        /// The typed value slots are independent fields; nothing in this class clears one slot when
        /// another is set.
        /// </summary>
        private Nullable<int> _intValue;
        private Nullable<decimal> _decimalValue;
        private Nullable<System.DateTime> _dateTimeValue;
        private Nullable<bool> _bitValue;
        private Nullable<System.Guid> _genericEnumValueIdValue;
        private string _stringValue;
        private Nullable<System.Guid> _genericTypeInstanceIdValue;
        private Nullable<System.Guid> _uniqueIdentifierValue;
        /// <summary>
        /// Non-nullable, unlike the other reference keys, so clearing Culture leaves the last
        /// culture id in place.
        /// </summary>
        private int _cultureId;
    
        #region Primitive Properties
    
        [DataMember]
        public System.Guid GenericAttributeValueId
        {
            get
            {
                return _genericAttributeValueId;
            }
            set
            {
                if (_genericAttributeValueId != value)
                {
                    // A key change is allowed only while tracking is off or the state is Added;
                    // for example, a tracked Unchanged or Modified object throws here and keeps
                    // its old key.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericAttributeValueId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericAttributeValueId = value;
                    OnPropertyChanged("GenericAttributeValueId");
                }
            }
        }
    
        [DataMember]
        public System.Guid GenericAttributeId
        {
            get
            {
                return _genericAttributeId;
            }
            set
            {
                if (_genericAttributeId != value)
                {
                    // The old key goes to the tracker before the field is overwritten, so the
                    // original can still be read after the change.
                    ChangeTracker.RecordOriginalValue("GenericAttributeId", _genericAttributeId);
                    // While deserializing, members arrive in serializer order, so a key read after
                    // its reference must not wipe that reference out.
                    if (!IsDeserializing)
                    {
                        // If the loaded GenericAttribute carries a different id, the reference is
                        // dropped so key and reference never disagree; setting it to null runs
                        // FixupGenericAttribute, which removes this value from that attribute's
                        // Values.
                        if (GenericAttribute != null && GenericAttribute.GenericAttributeId != value)
                        {
                            GenericAttribute = null;
                        }
                    }
                    _genericAttributeId = value;
                    OnPropertyChanged("GenericAttributeId");
                }
            }
        }
    
        [DataMember]
        public System.Guid GenericTypeInstanceId
        {
            get
            {
                return _genericTypeInstanceId;
            }
            set
            {
                if (_genericTypeInstanceId != value)
                {
                    ChangeTracker.RecordOriginalValue("GenericTypeInstanceId", _genericTypeInstanceId);
                    if (!IsDeserializing)
                    {
                        if (Instance != null && Instance.GenericTypeInstanceId != value)
                        {
                            // Same rule as for GenericAttributeId: a mismatching Instance is
                            // detached, which also removes this value from its AttributeValues.
                            Instance = null;
                        }
                    }
                    _genericTypeInstanceId = value;
                    OnPropertyChanged("GenericTypeInstanceId");
                }
            }
        }
    
        /// <summary>
        /// Plain scalar slots record no original value; OnPropertyChanged alone marks the object
        /// Modified.
        /// </summary>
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
    
        [DataMember]
        public Nullable<System.DateTime> DateTimeValue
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
    
        [DataMember]
        public Nullable<bool> BitValue
        {
            get
            {
                return _bitValue;
            }
            set
            {
                if (_bitValue != value)
                {
                    _bitValue = value;
                    OnPropertyChanged("BitValue");
                }
            }
        }
    
        [DataMember]
        public Nullable<System.Guid> GenericEnumValueIdValue
        {
            get
            {
                return _genericEnumValueIdValue;
            }
            set
            {
                if (_genericEnumValueIdValue != value)
                {
                    // The Guid is compared with a nullable value, so setting null while a
                    // GenericEnumValue is loaded always counts as a mismatch and detaches it.
                    ChangeTracker.RecordOriginalValue("GenericEnumValueIdValue", _genericEnumValueIdValue);
                    if (!IsDeserializing)
                    {
                        if (GenericEnumValue != null && GenericEnumValue.GenericEnumValueId != value)
                        {
                            GenericEnumValue = null;
                        }
                    }
                    _genericEnumValueIdValue = value;
                    OnPropertyChanged("GenericEnumValueIdValue");
                }
            }
        }
    
        [DataMember]
        public string StringValue
        {
            get
            {
                return _stringValue;
            }
            set
            {
                if (_stringValue != value)
                {
                    _stringValue = value;
                    OnPropertyChanged("StringValue");
                }
            }
        }
    
        [DataMember]
        public Nullable<System.Guid> GenericTypeInstanceIdValue
        {
            get
            {
                return _genericTypeInstanceIdValue;
            }
            set
            {
                if (_genericTypeInstanceIdValue != value)
                {
                    ChangeTracker.RecordOriginalValue("GenericTypeInstanceIdValue", _genericTypeInstanceIdValue);
                    if (!IsDeserializing)
                    {
                        // AssociatedInstance is dropped when its id differs from the new nullable
                        // key; with null as the new key, any loaded instance is dropped.
                        if (AssociatedInstance != null && AssociatedInstance.GenericTypeInstanceId != value)
                        {
                            AssociatedInstance = null;
                        }
                    }
                    _genericTypeInstanceIdValue = value;
                    OnPropertyChanged("GenericTypeInstanceIdValue");
                }
            }
        }
    
        [DataMember]
        public Nullable<System.Guid> UniqueIdentifierValue
        {
            get
            {
                return _uniqueIdentifierValue;
            }
            set
            {
                if (_uniqueIdentifierValue != value)
                {
                    _uniqueIdentifierValue = value;
                    OnPropertyChanged("UniqueIdentifierValue");
                }
            }
        }
    
        [DataMember]
        public int CultureId
        {
            get
            {
                return _cultureId;
            }
            set
            {
                if (_cultureId != value)
                {
                    ChangeTracker.RecordOriginalValue("CultureId", _cultureId);
                    // The int key is compared with the loaded Culture's id; a mismatch detaches
                    // the Culture.
                    if (!IsDeserializing)
                    {
                        if (Culture != null && Culture.CultureId != value)
                        {
                            Culture = null;
                        }
                    }
                    _cultureId = value;
                    OnPropertyChanged("CultureId");
                }
            }
        }
    
        #endregion
        #region Navigation Properties
    
        private GenericAttribute _genericAttribute;
        [DataMember]
        public GenericAttribute GenericAttribute
        {
            get
            {
                return _genericAttribute;
            }
            set
            {
                // Reference equality, not Equals, decides whether anything changed, so assigning a
                // different but equal object still runs fixup.
                if (!object.ReferenceEquals(_genericAttribute, value))
                {
                    // The old reference is kept because the field is overwritten before fixup, and
                    // fixup needs it to detach from the previous side.
                    var previousValue = _genericAttribute;
                    _genericAttribute = value;
                    // Fixup runs before the notification, so handlers already see the synced key
                    // and collections.
                    FixupGenericAttribute(previousValue);
                    // This notification does not change the tracker state; the foreign-key setter
                    // reached through fixup is what marks the object Modified.
                    OnNavigationPropertyChanged("GenericAttribute");
                }
            }
        }
    
        private GenericTypeInstance _instance;
        [DataMember]
        public GenericTypeInstance Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                if (!object.ReferenceEquals(_instance, value))
                {
                    var previousValue = _instance;
                    _instance = value;
                    FixupInstance(previousValue);
                    OnNavigationPropertyChanged("Instance");
                }
            }
        }
    
        private GenericTypeInstance _associatedInstance;
        [DataMember]
        public GenericTypeInstance AssociatedInstance
        {
            get
            {
                return _associatedInstance;
            }
            set
            {
                if (!object.ReferenceEquals(_associatedInstance, value))
                {
                    var previousValue = _associatedInstance;
                    _associatedInstance = value;
                    FixupAssociatedInstance(previousValue);
                    OnNavigationPropertyChanged("AssociatedInstance");
                }
            }
        }
    
        private GenericEnumValue _genericEnumValue;
        [DataMember]
        public GenericEnumValue GenericEnumValue
        {
            get
            {
                return _genericEnumValue;
            }
            set
            {
                if (!object.ReferenceEquals(_genericEnumValue, value))
                {
                    var previousValue = _genericEnumValue;
                    _genericEnumValue = value;
                    FixupGenericEnumValue(previousValue);
                    OnNavigationPropertyChanged("GenericEnumValue");
                }
            }
        }
    
        private Culture _culture;
        [DataMember]
        public Culture Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                if (!object.ReferenceEquals(_culture, value))
                {
                    var previousValue = _culture;
                    _culture = value;
                    FixupCulture(previousValue);
                    OnNavigationPropertyChanged("Culture");
                }
            }
        }
    
        #endregion
        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Added and Deleted are kept as they are, so editing a new or deleted object does not
            // turn it into Modified; any other state becomes Modified.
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
    
        /// <summary>
        /// Explicit interface implementation: subscribers must go through INotifyPropertyChanged to
        /// attach handlers.
        /// </summary>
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
    
        private ObjectChangeTracker _changeTracker;
    
        [DataMember]
        public ObjectChangeTracker ChangeTracker
        {
            // The tracker is created lazily on first access and subscribed to state changes at
            // once, so deletion handling works even if no tracker was ever assigned.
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
                // The handler moves from the old tracker to the new one so an old tracker can no
                // longer clear this object's references; assigning null is allowed, and the next
                // read of the getter creates a fresh tracker.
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
            // Only the transition to Deleted matters; clearing the references detaches this value
            // from every related collection.
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        /// <summary>
        /// True only between the OnDeserializing and OnDeserialized callbacks; every fixup method
        /// and key setter checks it.
        /// </summary>
        protected bool IsDeserializing { get; private set; }

        [System.Runtime.Serialization.OnDeserializing]
        public void OnDeserializingMethod(StreamingContext context)
        {
            // Set before any member is read, so navigation setters called by the serializer skip
            // fixup and key setters keep their references.
            IsDeserializing = true;
        }

        [System.Runtime.Serialization.OnDeserialized]
        public void OnDeserializedMethod(StreamingContext context)
        {
            // Tracking is switched on only after the whole object is filled, so the serializer's
            // own assignments are not recorded as changes.
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        /// <summary>
        /// Each assignment goes through its setter and fixup. Non-nullable keys keep their last
        /// values because fixup copies a key only from a non-null reference, while
        /// GenericEnumValueIdValue and GenericTypeInstanceIdValue are set to null since skipKeys
        /// defaults to false.
        /// </summary>
        protected virtual void ClearNavigationProperties()
        {
            GenericAttribute = null;
            Instance = null;
            AssociatedInstance = null;
            GenericEnumValue = null;
            Culture = null;
        }
    
        #endregion
        #region Association Fixup
    
        /// <summary>
        /// Keeps both ends of the GenericAttribute link consistent: it leaves the old attribute's
        /// Values, joins the new one, copies the key and updates the tracker's original reference.
        /// </summary>
        private void FixupGenericAttribute(GenericAttribute previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            // The Contains check stops a second removal when the collection side started the
            // change.
            if (previousValue != null && previousValue.Values.Contains(this))
            {
                previousValue.Values.Remove(this);
            }
    
            if (GenericAttribute != null)
            {
                // The Contains check stops a duplicate entry, since the collection side may
                // already have added this value.
                if (!GenericAttribute.Values.Contains(this))
                {
                    GenericAttribute.Values.Add(this);
                }
                if (GenericAttributeId != GenericAttribute.GenericAttributeId)
                {
                    // Copying the key runs the GenericAttributeId setter, which records the old
                    // key and marks Modified; its own mismatch check does not fire because the ids
                    // now match.
                    GenericAttributeId = GenericAttribute.GenericAttributeId;
                }
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // If the new reference equals the recorded original, the change has been undone
                // and the entry is removed; otherwise the previous reference is recorded. For
                // example, A to B records A, and going back from B to A finds A stored and removes
                // it.
                if (ChangeTracker.OriginalValues.ContainsKey("GenericAttribute")
                    && (ChangeTracker.OriginalValues["GenericAttribute"] == GenericAttribute))
                {
                    ChangeTracker.OriginalValues.Remove("GenericAttribute");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("GenericAttribute", previousValue);
                }
                // A newly attached, untracked attribute starts tracking so that changes on it are
                // recorded as well.
                if (GenericAttribute != null && !GenericAttribute.ChangeTracker.ChangeTrackingEnabled)
                {
                    GenericAttribute.StartTracking();
                }
            }
        }
    
        /// <summary>
        /// Same steps as FixupGenericAttribute, using Instance, its AttributeValues collection and
        /// GenericTypeInstanceId.
        /// </summary>
        private void FixupInstance(GenericTypeInstance previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (previousValue != null && previousValue.AttributeValues.Contains(this))
            {
                previousValue.AttributeValues.Remove(this);
            }
    
            if (Instance != null)
            {
                if (!Instance.AttributeValues.Contains(this))
                {
                    Instance.AttributeValues.Add(this);
                }
                if (GenericTypeInstanceId != Instance.GenericTypeInstanceId)
                {
                    GenericTypeInstanceId = Instance.GenericTypeInstanceId;
                }
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("Instance")
                    && (ChangeTracker.OriginalValues["Instance"] == Instance))
                {
                    ChangeTracker.OriginalValues.Remove("Instance");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Instance", previousValue);
                }
                if (Instance != null && !Instance.ChangeTracker.ChangeTrackingEnabled)
                {
                    Instance.StartTracking();
                }
            }
        }
    
        /// <summary>
        /// AssociatedInstance has no collection on the instance side, so only the nullable key and
        /// the tracker are updated; skipKeys lets a caller keep the key when the reference is
        /// cleared, and every call in this class passes the default false.
        /// </summary>
        private void FixupAssociatedInstance(GenericTypeInstance previousValue, bool skipKeys = false)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (AssociatedInstance != null)
            {
                // Assigned without a comparison; the key setter ignores an equal value, so no
                // notification is raised in that case.
                GenericTypeInstanceIdValue = AssociatedInstance.GenericTypeInstanceId;
            }
            else if(!skipKeys)
            {
                // Clearing the reference also clears the key, so a null AssociatedInstance leaves
                // GenericTypeInstanceIdValue null.
                GenericTypeInstanceIdValue = null;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("AssociatedInstance")
                    && (ChangeTracker.OriginalValues["AssociatedInstance"] == AssociatedInstance))
                {
                    ChangeTracker.OriginalValues.Remove("AssociatedInstance");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("AssociatedInstance", previousValue);
                }
                if (AssociatedInstance != null && !AssociatedInstance.ChangeTracker.ChangeTrackingEnabled)
                {
                    AssociatedInstance.StartTracking();
                }
            }
        }
    
        /// <summary>
        /// Like FixupAssociatedInstance for the key, but it also keeps the GenericEnumValue's
        /// GenericAttributeValues collection in step.
        /// </summary>
        private void FixupGenericEnumValue(GenericEnumValue previousValue, bool skipKeys = false)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (previousValue != null && previousValue.GenericAttributeValues.Contains(this))
            {
                previousValue.GenericAttributeValues.Remove(this);
            }
    
            if (GenericEnumValue != null)
            {
                if (!GenericEnumValue.GenericAttributeValues.Contains(this))
                {
                    GenericEnumValue.GenericAttributeValues.Add(this);
                }
                // A key equal to the current one is ignored by the setter, so this unconditional
                // assignment records nothing when nothing changed.
                GenericEnumValueIdValue = GenericEnumValue.GenericEnumValueId;
            }
            else if(!skipKeys)
            {
                // Detaching the enum value also nulls the key, so GenericEnumValueIdValue never
                // points at an enum value that is no longer referenced.
                GenericEnumValueIdValue = null;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("GenericEnumValue")
                    && (ChangeTracker.OriginalValues["GenericEnumValue"] == GenericEnumValue))
                {
                    ChangeTracker.OriginalValues.Remove("GenericEnumValue");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("GenericEnumValue", previousValue);
                }
                if (GenericEnumValue != null && !GenericEnumValue.ChangeTracker.ChangeTrackingEnabled)
                {
                    GenericEnumValue.StartTracking();
                }
            }
        }
    
        /// <summary>
        /// Same steps as FixupGenericAttribute, using Culture's GenericAttributeValues and
        /// CultureId; because CultureId is an int, clearing Culture leaves the old id in place.
        /// </summary>
        private void FixupCulture(Culture previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (previousValue != null && previousValue.GenericAttributeValues.Contains(this))
            {
                previousValue.GenericAttributeValues.Remove(this);
            }
    
            if (Culture != null)
            {
                if (!Culture.GenericAttributeValues.Contains(this))
                {
                    Culture.GenericAttributeValues.Add(this);
                }
                if (CultureId != Culture.CultureId)
                {
                    // Goes through the CultureId setter, so the old culture id is recorded and the
                    // object is marked Modified.
                    CultureId = Culture.CultureId;
                }
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("Culture")
                    && (ChangeTracker.OriginalValues["Culture"] == Culture))
                {
                    ChangeTracker.OriginalValues.Remove("Culture");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Culture", previousValue);
                }
                if (Culture != null && !Culture.ChangeTracker.ChangeTrackingEnabled)
                {
                    // Starts tracking on a newly attached Culture, as the other fixups do for
                    // their related entities.
                    Culture.StartTracking();
                }
            }
        }

        #endregion
    }
}
