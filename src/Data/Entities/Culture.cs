/*
 * Holds one culture record as a self-tracking entity that is serialized with data contracts and
 * keeps its keys, its references and its change tracker consistent. Scalar setters raise
 * PropertyChanged, and through OnPropertyChanged they move the tracker to Modified. The navigation
 * collections are created on first read and wired to Fixup handlers. When an item is added or
 * removed, those handlers set or clear the item's back-reference to this culture, start tracking
 * on the item, and record the change in the tracker. Culture2 and ParentCultureId mirror each
 * other, and FixupCulture2 keeps this culture listed in the referenced culture's Culture1. The
 * IsDeserializing flag, set by the serializer callbacks, stops all of this fixup until the graph
 * is rebuilt, and moving to the Deleted state clears every navigation property.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// The KnownType list lets DataContractSerializer recognise the related entity types when it
    /// meets them in a graph. IsReference=true keeps object identity, so each instance is written
    /// once. This is needed because the graph has cycles: Culture1 and Culture2 point into the same
    /// type, and child items point back here.
    /// </summary>
    [KnownType(typeof(CultureLocalized))]
    [KnownType(typeof(GenericAttributeValue))]
    [KnownType(typeof(GenericEnumValueLocalized))]
    [KnownType(typeof(GenericTypeLocalized))]
    [KnownType(typeof(GenericAttributeLocalized))]
    [KnownType(typeof(Culture))]
    [DataContract(IsReference=true)]
    public class Culture: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        /// <summary>
        /// CultureId is the entity key. The setter returns early when the value is unchanged, so
        /// assigning the same id never throws, even while the entity is tracked.
        /// </summary>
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
                    // A key may change only while tracking is off or the entity is still Added.
                    // For example, a deserialized entity has tracking turned on in
                    // OnDeserializedMethod, so setting its CultureId from 3 to 4 throws here.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CultureId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _cultureId = value;
                    // OnPropertyChanged also moves an Unchanged or Modified entity to Modified, so
                    // key edits on an Added entity leave it Added.
                    OnPropertyChanged("CultureId");
                }
            }
        }
        private int _cultureId;
    
        /// <summary>
        /// LanguageId and CountryId are plain nullable ids with no navigation property in this
        /// class. Setting them only notifies and marks the entity modified; no fixup runs.
        /// </summary>
        [DataMember]
        public Nullable<int> LanguageId
        {
            get
            {
                return _languageId;
            }
            set
            {
                // Lifted comparison on Nullable<int>: null against null counts as equal, so
                // clearing an already-null id raises nothing and leaves the state alone.
                if (_languageId != value)
                {
                    _languageId = value;
                    OnPropertyChanged("LanguageId");
                }
            }
        }
        private Nullable<int> _languageId;
    
        [DataMember]
        public Nullable<int> CountryId
        {
            get
            {
                return _countryId;
            }
            set
            {
                if (_countryId != value)
                {
                    _countryId = value;
                    OnPropertyChanged("CountryId");
                }
            }
        }
        private Nullable<int> _countryId;
    
        /// <summary>
        /// The string != operator compares content, so assigning an equal but separate string
        /// instance does not mark the entity Modified.
        /// </summary>
        [DataMember]
        public string ShortName
        {
            get
            {
                return _shortName;
            }
            set
            {
                if (_shortName != value)
                {
                    _shortName = value;
                    OnPropertyChanged("ShortName");
                }
            }
        }
        private string _shortName;
    
        /// <summary>
        /// ParentCultureId is the foreign key mirrored by the Culture2 reference. Any change to it
        /// is recorded as an original value. If Culture2 then disagrees with the new id, Culture2
        /// is dropped so that the key and the reference never contradict each other.
        /// </summary>
        [DataMember]
        public Nullable<int> ParentCultureId
        {
            get
            {
                return _parentCultureId;
            }
            set
            {
                if (_parentCultureId != value)
                {
                    // The old value is recorded before anything else runs, because clearing
                    // Culture2 below re-enters this setter through FixupCulture2.
                    ChangeTracker.RecordOriginalValue("ParentCultureId", _parentCultureId);
                    // During deserialization, Culture2 may not be populated yet or may arrive in
                    // any order, so the reference is left as the serializer restores it.
                    if (!IsDeserializing)
                    {
                        // The comparison lifts to int?, so a null value always differs from
                        // Culture2.CultureId and also drops the reference. Trace:
                        // Culture2.CultureId is 5 and ParentCultureId is set to 7. Culture2 = null
                        // runs FixupCulture2, which removes this culture from the old Culture1 and
                        // sets ParentCultureId to null through a nested call of this setter.
                        if (Culture2 != null && Culture2.CultureId != value)
                        {
                            Culture2 = null;
                        }
                    }
                    // The new value is stored only after the Culture2 clearing above, which has
                    // just written null through the nested setter call. Storing it here makes the
                    // caller's value, 7 in that trace, the final one.
                    _parentCultureId = value;
                    OnPropertyChanged("ParentCultureId");
                }
            }
        }
        private Nullable<int> _parentCultureId;

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// Culture1 lists the cultures whose Culture2 is this instance. The getter creates the
        /// collection and hooks FixupCulture1 on first use, so reads never return null. A null
        /// assigned through the setter is replaced by a fresh empty collection on the next read.
        /// </summary>
        [DataMember]
        public TrackableCollection<Culture> Culture1
        {
            get
            {
                if (_culture1 == null)
                {
                    _culture1 = new TrackableCollection<Culture>();
                    _culture1.CollectionChanged += FixupCulture1;
                }
                return _culture1;
            }
            set
            {
                if (!ReferenceEquals(_culture1, value))
                {
                    // Swapping a whole collection is allowed only while tracking is off, for
                    // example while the serializer populates the object. With tracking on, callers
                    // must use Add and Remove so that the fixups record each change.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_culture1 != null)
                    {
                        // The handler is moved from the old collection to the new one. Items
                        // already inside an assigned collection are not passed through
                        // FixupCulture1; only later Add and Remove calls on it are.
                        _culture1.CollectionChanged -= FixupCulture1;
                    }
                    _culture1 = value;
                    if (_culture1 != null)
                    {
                        _culture1.CollectionChanged += FixupCulture1;
                    }
                    OnNavigationPropertyChanged("Culture1");
                }
            }
        }
        private TrackableCollection<Culture> _culture1;
    
        /// <summary>
        /// Culture2 is the single culture referenced by ParentCultureId; this instance appears in
        /// that culture's Culture1. The reference is compared by identity, not by key.
        /// </summary>
        [DataMember]
        public Culture Culture2
        {
            get
            {
                return _culture2;
            }
            set
            {
                if (!ReferenceEquals(_culture2, value))
                {
                    var previousValue = _culture2;
                    // The field is assigned before FixupCulture2 runs. This is required: when the
                    // old culture's Culture1.Remove fires FixupCulture1 there, its ReferenceEquals
                    // test sees the new value and does not null the reference a second time.
                    _culture2 = value;
                    FixupCulture2(previousValue);
                    OnNavigationPropertyChanged("Culture2");
                }
            }
        }
        private Culture _culture2;
    
        /// <summary>
        /// CultureLocalizeds pairs with CultureLocalized.Culture. Besides moving the collection
        /// handler, the setter moves each item's HandleCascadeDelete subscription on this culture's
        /// tracker, so that the items in the collection currently held are the ones notified of
        /// state changes.
        /// </summary>
        [DataMember]
        public TrackableCollection<CultureLocalized> CultureLocalizeds
        {
            get
            {
                if (_cultureLocalizeds == null)
                {
                    _cultureLocalizeds = new TrackableCollection<CultureLocalized>();
                    _cultureLocalizeds.CollectionChanged += FixupCultureLocalizeds;
                }
                return _cultureLocalizeds;
            }
            set
            {
                if (!ReferenceEquals(_cultureLocalizeds, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_cultureLocalizeds != null)
                    {
                        _cultureLocalizeds.CollectionChanged -= FixupCultureLocalizeds;
                        foreach (var item in _cultureLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _cultureLocalizeds = value;
                    if (_cultureLocalizeds != null)
                    {
                        _cultureLocalizeds.CollectionChanged += FixupCultureLocalizeds;
                        foreach (var item in _cultureLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("CultureLocalizeds");
                }
            }
        }
        private TrackableCollection<CultureLocalized> _cultureLocalizeds;
    
        /// <summary>
        /// CultureLocalizeds1 works like CultureLocalizeds, but its fixup pairs with the item's
        /// Culture1 reference instead of Culture. A CultureLocalized can therefore sit in two
        /// different cultures' collections through its two references.
        /// </summary>
        [DataMember]
        public TrackableCollection<CultureLocalized> CultureLocalizeds1
        {
            get
            {
                if (_cultureLocalizeds1 == null)
                {
                    _cultureLocalizeds1 = new TrackableCollection<CultureLocalized>();
                    _cultureLocalizeds1.CollectionChanged += FixupCultureLocalizeds1;
                }
                return _cultureLocalizeds1;
            }
            set
            {
                if (!ReferenceEquals(_cultureLocalizeds1, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_cultureLocalizeds1 != null)
                    {
                        _cultureLocalizeds1.CollectionChanged -= FixupCultureLocalizeds1;
                        foreach (var item in _cultureLocalizeds1)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _cultureLocalizeds1 = value;
                    if (_cultureLocalizeds1 != null)
                    {
                        _cultureLocalizeds1.CollectionChanged += FixupCultureLocalizeds1;
                        foreach (var item in _cultureLocalizeds1)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("CultureLocalizeds1");
                }
            }
        }
        private TrackableCollection<CultureLocalized> _cultureLocalizeds1;
    
        /// <summary>
        /// GenericAttributeLocalizeds follows the same pattern: handler moved, and each item's
        /// HandleCascadeDelete subscription moved to follow the collection held.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericAttributeLocalized> GenericAttributeLocalizeds
        {
            get
            {
                if (_genericAttributeLocalizeds == null)
                {
                    _genericAttributeLocalizeds = new TrackableCollection<GenericAttributeLocalized>();
                    _genericAttributeLocalizeds.CollectionChanged += FixupGenericAttributeLocalizeds;
                }
                return _genericAttributeLocalizeds;
            }
            set
            {
                if (!ReferenceEquals(_genericAttributeLocalizeds, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_genericAttributeLocalizeds != null)
                    {
                        _genericAttributeLocalizeds.CollectionChanged -= FixupGenericAttributeLocalizeds;
                        foreach (var item in _genericAttributeLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _genericAttributeLocalizeds = value;
                    if (_genericAttributeLocalizeds != null)
                    {
                        _genericAttributeLocalizeds.CollectionChanged += FixupGenericAttributeLocalizeds;
                        foreach (var item in _genericAttributeLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("GenericAttributeLocalizeds");
                }
            }
        }
        private TrackableCollection<GenericAttributeLocalized> _genericAttributeLocalizeds;
    
        /// <summary>
        /// GenericAttributeValues only moves the collection handler. Its items get no
        /// HandleCascadeDelete subscription here, and FixupGenericAttributeValues subscribes none
        /// either.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericAttributeValue> GenericAttributeValues
        {
            get
            {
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
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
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
    
        /// <summary>
        /// GenericEnumValueLocalizeds follows the CultureLocalizeds pattern, including moving each
        /// item's HandleCascadeDelete subscription.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericEnumValueLocalized> GenericEnumValueLocalizeds
        {
            get
            {
                if (_genericEnumValueLocalizeds == null)
                {
                    _genericEnumValueLocalizeds = new TrackableCollection<GenericEnumValueLocalized>();
                    _genericEnumValueLocalizeds.CollectionChanged += FixupGenericEnumValueLocalizeds;
                }
                return _genericEnumValueLocalizeds;
            }
            set
            {
                if (!ReferenceEquals(_genericEnumValueLocalizeds, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_genericEnumValueLocalizeds != null)
                    {
                        _genericEnumValueLocalizeds.CollectionChanged -= FixupGenericEnumValueLocalizeds;
                        foreach (var item in _genericEnumValueLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _genericEnumValueLocalizeds = value;
                    if (_genericEnumValueLocalizeds != null)
                    {
                        _genericEnumValueLocalizeds.CollectionChanged += FixupGenericEnumValueLocalizeds;
                        foreach (var item in _genericEnumValueLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("GenericEnumValueLocalizeds");
                }
            }
        }
        private TrackableCollection<GenericEnumValueLocalized> _genericEnumValueLocalizeds;
    
        /// <summary>
        /// GenericTypeLocalizeds follows the same pattern, including moving each item's
        /// HandleCascadeDelete subscription.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericTypeLocalized> GenericTypeLocalizeds
        {
            get
            {
                if (_genericTypeLocalizeds == null)
                {
                    _genericTypeLocalizeds = new TrackableCollection<GenericTypeLocalized>();
                    _genericTypeLocalizeds.CollectionChanged += FixupGenericTypeLocalizeds;
                }
                return _genericTypeLocalizeds;
            }
            set
            {
                if (!ReferenceEquals(_genericTypeLocalizeds, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_genericTypeLocalizeds != null)
                    {
                        _genericTypeLocalizeds.CollectionChanged -= FixupGenericTypeLocalizeds;
                        foreach (var item in _genericTypeLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _genericTypeLocalizeds = value;
                    if (_genericTypeLocalizeds != null)
                    {
                        _genericTypeLocalizeds.CollectionChanged += FixupGenericTypeLocalizeds;
                        foreach (var item in _genericTypeLocalizeds)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("GenericTypeLocalizeds");
                }
            }
        }
        private TrackableCollection<GenericTypeLocalized> _genericTypeLocalizeds;

        #endregion

        #region ChangeTracking
    
        /// <summary>
        /// State rule for scalar edits: Unchanged and Modified become Modified, while Added and
        /// Deleted are kept. This way a new entity is still inserted and a deleted one is still
        /// removed. The event is raised after the state change, so handlers see the new state.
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
        
        /// <summary>
        /// Navigation changes raise the notification without touching the tracker state. Reference
        /// and collection changes are captured by the Fixup methods through original values and
        /// collection records instead.
        /// </summary>
        protected virtual void OnNavigationPropertyChanged(String propertyName)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged
        
        /// <summary>
        /// The backing event is private and exposed only through the explicit
        /// INotifyPropertyChanged implementation. Code must cast to that interface to subscribe;
        /// both notification methods raise this field.
        /// </summary>
        private event PropertyChangedEventHandler _propertyChanged;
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

        #endregion
    
        /// <summary>
        /// The tracker is a data member, so its state travels with the entity. It is created on
        /// first read, which means every ChangeTracker access in this class, including those in
        /// setters run by the serializer, yields an instance.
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
                // Replacing the tracker moves this entity's HandleObjectStateChanging subscription
                // to the new instance, so deletion still clears the navigation properties.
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
        
        /// <summary>
        /// Only a transition to Deleted is acted on. Other state changes, such as Unchanged to
        /// Modified, leave the navigation properties in place.
        /// </summary>
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e) 
        { 
            if (e.NewState == ObjectState.Deleted) 
            { 
                ClearNavigationProperties(); 
            } 
        }
        
        /// <summary>
        /// Set by OnDeserializingMethod before member setters run and reset in
        /// OnDeserializedMethod. While it is true, every Fixup method and the Culture2 check in the
        /// ParentCultureId setter return early, so values the serializer writes are not rewritten.
        /// </summary>
        protected bool IsDeserializing { get; private set; }
        
        [OnDeserializing]
        public void OnDeserializingMethod(StreamingContext context)
        {
            IsDeserializing = true;
        }
    
        /// <summary>
        /// Tracking is turned on unconditionally after deserialization. From then on, key changes
        /// throw, whole-collection assignment throws, and later edits are recorded.
        /// </summary>
        [OnDeserialized]
        public void OnDeserializedMethod(StreamingContext context)
        {
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }
        
        /// <summary>
        /// Runs when the entity moves to Deleted. Setting Culture2 to null runs FixupCulture2,
        /// which removes this instance from the referenced culture's Culture1 and sets
        /// ParentCultureId to null. Clearing the collections goes through each collection's change
        /// handler.
        /// </summary>
        protected virtual void ClearNavigationProperties()
        {
            Culture1.Clear();
            Culture2 = null;
            CultureLocalizeds.Clear();
            CultureLocalizeds1.Clear();
            GenericAttributeLocalizeds.Clear();
            GenericAttributeValues.Clear();
            GenericEnumValueLocalizeds.Clear();
            GenericTypeLocalizeds.Clear();
        }
    
        #endregion
    
        #region Association Fixup
    
        /// <summary>
        /// Keeps both ends of the Culture2/Culture1 link and the ParentCultureId key in step, then
        /// updates the original-value record. When skipKeys is true and Culture2 is null,
        /// ParentCultureId is left as it is. The Culture2 setter calls this with the default false.
        /// </summary>
        private void FixupCulture2(Culture previousValue, bool skipKeys = false)
        {
            if (IsDeserializing)
            {
                // This method will be called on each related entity after the entire graph
                // has been deserialized. We don't want to overwrite foreign keys that were
                // correctly sent across the wire with the related primary keys that were
                // double-serialized, so skip the key management when we're in this state.
                return;
            }
    
            // Contains guards Remove because the previous culture may already have dropped this
            // item, for example when the removal from that culture's Culture1 started this change.
            if (previousValue != null && previousValue.Culture1.Contains(this))
            {
                previousValue.Culture1.Remove(this);
            }
    
            if (Culture2 != null)
            {
                // The Add fires the new culture's FixupCulture1, which sets item.Culture2 to that
                // same culture. The setter's ReferenceEquals check makes that a no-op, so there is
                // no recursion, and Contains stops a second copy.
                if (!Culture2.Culture1.Contains(this))
                {
                    Culture2.Culture1.Add(this);
                }
                // The ParentCultureId setter then sees Culture2.CultureId equal to the new value
                // and keeps the reference. For example, a referenced culture with CultureId 5
                // leaves ParentCultureId at 5.
                ParentCultureId = Culture2.CultureId;
            }
            else if (!skipKeys)
            {
                ParentCultureId = null;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Assigning back the value first recorded cancels the record. For example, A to B
                // records A; then B to A finds A stored, equal to the current Culture2, and
                // removes the entry, leaving no recorded reference change.
                if (ChangeTracker.OriginalValues.ContainsKey("Culture2")
                    && (ChangeTracker.OriginalValues["Culture2"] == Culture2))
                {
                    ChangeTracker.OriginalValues.Remove("Culture2");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Culture2", previousValue);
                }
                // A newly referenced culture starts tracking when this one tracks, so the whole
                // linked graph is tracked together.
                if (Culture2 != null && !Culture2.ChangeTracker.ChangeTrackingEnabled)
                {
                    Culture2.StartTracking();
                }
            }
        }
        
        /// <summary>
        /// Handles changes to Culture1. Setting item.Culture2 runs the item's FixupCulture2. That
        /// removes the item from its former culture's Culture1, skips the add because this
        /// collection already contains it, and sets the item's ParentCultureId to this CultureId.
        /// </summary>
        private void FixupCulture1(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (Culture item in e.NewItems)
                {
                    item.Culture2 = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Culture1", item);
                    }
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (Culture item in e.OldItems)
                {
                    // The item's reference is cleared only if it still points here. When the item
                    // was moved to another culture, its Culture2 already names that culture and
                    // must not be nulled. Removed items are not marked deleted.
                    if (ReferenceEquals(item.Culture2, this))
                    {
                        item.Culture2 = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("Culture1", item);
                    }
                }
            }
        }
    
        /// <summary>
        /// Handles changes to CultureLocalizeds. An added item gets Culture set to this instance
        /// and starts tracking when this culture tracks, and its HandleCascadeDelete is attached to
        /// this tracker. The attachment is made whether or not tracking is on.
        /// </summary>
        private void FixupCultureLocalizeds(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (CultureLocalized item in e.NewItems)
                {
                    item.Culture = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("CultureLocalizeds", item);
                    }
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (CultureLocalized item in e.OldItems)
                {
                    // Same guard as in FixupCulture1: an item already moved to another culture
                    // keeps its new reference.
                    if (ReferenceEquals(item.Culture, this))
                    {
                        item.Culture = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("CultureLocalizeds", item);
                        // While tracking, a removed item that is not Added is marked deleted, so
                        // taking it out of the collection deletes it. An item still Added is only
                        // detached.
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    // The cascade subscription is detached for every removed item, tracked or not,
                    // matching the unconditional attach above.
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }
    
        /// <summary>
        /// Same behaviour as FixupCultureLocalizeds, but it drives the item's Culture1 reference.
        /// An item removed here while tracking and not Added is marked deleted, even if it is still
        /// linked to a culture through its other reference.
        /// </summary>
        private void FixupCultureLocalizeds1(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (CultureLocalized item in e.NewItems)
                {
                    item.Culture1 = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("CultureLocalizeds1", item);
                    }
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (CultureLocalized item in e.OldItems)
                {
                    if (ReferenceEquals(item.Culture1, this))
                    {
                        item.Culture1 = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("CultureLocalizeds1", item);
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }
    
        /// <summary>
        /// Same behaviour as FixupCultureLocalizeds for GenericAttributeLocalized items:
        /// back-reference set or cleared, tracking started, removal marks non-Added items deleted,
        /// and the cascade subscription follows membership.
        /// </summary>
        private void FixupGenericAttributeLocalizeds(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericAttributeLocalized item in e.NewItems)
                {
                    item.Culture = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("GenericAttributeLocalizeds", item);
                    }
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericAttributeLocalized item in e.OldItems)
                {
                    if (ReferenceEquals(item.Culture, this))
                    {
                        item.Culture = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericAttributeLocalizeds", item);
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }
    
        /// <summary>
        /// GenericAttributeValue items are handled more lightly: removal only clears the
        /// back-reference and records the removal. Items are never marked deleted here and get no
        /// HandleCascadeDelete subscription.
        /// </summary>
        private void FixupGenericAttributeValues(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericAttributeValue item in e.NewItems)
                {
                    item.Culture = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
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
                    if (ReferenceEquals(item.Culture, this))
                    {
                        item.Culture = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericAttributeValues", item);
                    }
                }
            }
        }
    
        /// <summary>
        /// Same behaviour as FixupCultureLocalizeds for GenericEnumValueLocalized items, including
        /// marking removed non-Added items deleted while tracking.
        /// </summary>
        private void FixupGenericEnumValueLocalizeds(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericEnumValueLocalized item in e.NewItems)
                {
                    item.Culture = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("GenericEnumValueLocalizeds", item);
                    }
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericEnumValueLocalized item in e.OldItems)
                {
                    if (ReferenceEquals(item.Culture, this))
                    {
                        item.Culture = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericEnumValueLocalizeds", item);
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }
    
        /// <summary>
        /// Same behaviour as FixupCultureLocalizeds for GenericTypeLocalized items, including
        /// marking removed non-Added items deleted and detaching the cascade subscription.
        /// </summary>
        private void FixupGenericTypeLocalizeds(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericTypeLocalized item in e.NewItems)
                {
                    item.Culture = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("GenericTypeLocalizeds", item);
                    }
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericTypeLocalized item in e.OldItems)
                {
                    if (ReferenceEquals(item.Culture, this))
                    {
                        item.Culture = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericTypeLocalizeds", item);
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }

        #endregion
    }
}
