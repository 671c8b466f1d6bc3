/*
 * Describes a generic type by key, code, flags for base and enum types and an optional owning
 * store, with its localizations as a child collection. Primitive setters go through
 * OnPropertyChanged for the state update and notification. The Localizations collection is created
 * lazily and wired to FixupLocalizations. That handler sets each item's GenericType back
 * reference, records additions and removals, and hooks or unhooks each item's HandleCascadeDelete
 * on this type's tracker. Removing a localization while tracking is on also marks it deleted
 * unless it is still Added. Deserialization suspends the fixup and switches tracking on at the
 * end.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking generic type entity: a base type (string, int, ...), an enum or a type
    /// registered by a store.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(GenericTypeLocalized))]
    public class GenericType: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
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
                    // The key may change only while tracking is off or the type is still Added; a
                    // tracked type in state Modified throws on a new Guid.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericTypeId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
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
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }
        private string _code;
    
        [DataMember]
        public bool IsBaseType
        {
            get
            {
                return _isBaseType;
            }
            set
            {
                // Equal assignments do nothing; flipping IsBaseType from false to true on a
                // tracked Modified type raises a notification and keeps it Modified.
                if (_isBaseType != value)
                {
                    _isBaseType = value;
                    OnPropertyChanged("IsBaseType");
                }
            }
        }
        private bool _isBaseType;
    
        [DataMember]
        public bool IsEnum
        {
            get
            {
                return _isEnum;
            }
            set
            {
                if (_isEnum != value)
                {
                    _isEnum = value;
                    OnPropertyChanged("IsEnum");
                }
            }
        }
        private bool _isEnum;
    
        /// <summary>
        /// The store that registered the type; null for the base types, which every store shares.
        /// </summary>
        [DataMember]
        public Nullable<Guid> StoreId
        {
            get
            {
                return _storeId;
            }
            set
            {
                // Nullable comparison treats two nulls as equal and null against any Guid as
                // different, so both clearing and setting the store count as changes.
                if (_storeId != value)
                {
                    _storeId = value;
                    OnPropertyChanged("StoreId");
                }
            }
        }
        private Nullable<Guid> _storeId;

        #endregion

        #region Navigation Properties
    
        [DataMember]
        public TrackableCollection<GenericTypeLocalized> Localizations
        {
            get
            {
                // Created on first read and hooked to the fixup handler, so items added through
                // any later read are fixed up.
                if (_localizations == null)
                {
                    _localizations = new TrackableCollection<GenericTypeLocalized>();
                    _localizations.CollectionChanged += FixupLocalizations;
                }
                return _localizations;
            }
            set
            {
                if (!ReferenceEquals(_localizations, value))
                {
                    // Replacing the collection is refused while tracking is on, because the swap
                    // records no additions or removals.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    if (_localizations != null)
                    {
                        _localizations.CollectionChanged -= FixupLocalizations;
                        // Cascade subscriptions move with the collection: each item of the old
                        // collection is unhooked from this tracker and each item of the new one is
                        // hooked. The swap raises no CollectionChanged, so items of the new
                        // collection get no back reference or tracking record here.
                        foreach (var item in _localizations)
                        {
                            ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                        }
                    }
                    _localizations = value;
                    if (_localizations != null)
                    {
                        _localizations.CollectionChanged += FixupLocalizations;
                        foreach (var item in _localizations)
                        {
                            ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                        }
                    }
                    OnNavigationPropertyChanged("Localizations");
                }
            }
        }
        private TrackableCollection<GenericTypeLocalized> _localizations;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // A primitive change marks the type Modified unless it is Added or Deleted.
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
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    // Subscribing at creation means a later move to Deleted empties Localizations.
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
    
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e)
        {
            // Only a move to Deleted reacts here, by clearing the localization collection.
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
            // Deserialized types come back tracked, so key changes and collection replacement
            // throw from then on.
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            Localizations.Clear();
        }

        #endregion

        #region Association Fixup
    
        /// <summary>
        /// Localized rows cannot exist without their type: one removed while tracking is on is
        /// marked deleted, unless it was never saved.
        /// </summary>
        private void FixupLocalizations(object sender, NotifyCollectionChangedEventArgs e)
        {
            // While the serializer fills the collection, no back references, records or cascade
            // subscriptions are added.
            if (IsDeserializing)
            {
                return;
            }
    
            if (e.NewItems != null)
            {
                foreach (GenericTypeLocalized item in e.NewItems)
                {
                    // Each added localization is pointed back at this type before any tracking
                    // work.
                    item.GenericType = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            // An untracked localization starts tracking before its addition is
                            // recorded.
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Localizations", item);
                    }
                    // The cascade subscription is added whether or not tracking is on, so a
                    // localization follows this type's state changes from the moment it joins the
                    // collection.
                    ChangeTracker.ObjectStateChanging += item.HandleCascadeDelete;
                }
            }
    
            if (e.OldItems != null)
            {
                foreach (GenericTypeLocalized item in e.OldItems)
                {
                    // The back reference is cleared only if it still points here, so a
                    // localization already moved to another type keeps its new owner.
                    if (ReferenceEquals(item.GenericType, this))
                    {
                        item.GenericType = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("Localizations", item);
                        // For example, a localization created in this session and still Added just
                        // leaves the collection, while one in any other state, such as Modified,
                        // is passed to MarkAsDeleted.
                        if (item.ChangeTracker.State != ObjectState.Added)
                        {
                            item.MarkAsDeleted();
                        }
                    }
                    // Unhooking stops a removed localization from reacting to this type's later
                    // state changes.
                    ChangeTracker.ObjectStateChanging -= item.HandleCascadeDelete;
                }
            }
        }

        #endregion
    }
}
