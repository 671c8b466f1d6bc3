/*
 * Holds one localized name and description of a generic type in one culture, keyed by the pair
 * GenericTypeId and CultureId, and tracks its own changes. Key setters refuse changes once
 * tracking is on, and they drop a navigation reference whose key no longer matches. Navigation
 * setters call the Fixup methods, which keep the parent's collection, the foreign key and the
 * tracker's recorded original values in step. A flag set around data-contract deserialization
 * suspends these fixups.
 */
namespace Melreza.Common.Data.Entities
{
    #region Contexts
    
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    
    #endregion
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [DataContract(IsReference=true)]
    [KnownType(typeof(Culture))]
    [KnownType(typeof(GenericType))]
    public class GenericTypeLocalized: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        [DataMember]
        public System.Guid GenericTypeId
        {
            get
            {
                return _genericTypeId;
            }
            set
            {
                if (_genericTypeId != value)
                {
                    // Part of the key: under tracking only an Added entity may change it, so an
                    // Unchanged entity throws here while a new one can still be rekeyed.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new System.InvalidOperationException("The property 'GenericTypeId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    if (!IsDeserializing)
                    {
                        // A GenericType with a different id is dropped, which also takes this
                        // entity out of that parent's Localizations through FixupGenericType, so
                        // the key and the reference never disagree.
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
        private System.Guid _genericTypeId;
    
        [DataMember]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Plain scalar: any new value, null included, is stored and reported, and
                // assigning the same value does nothing.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        private string _name;
    
        [DataMember]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }
        private string _description;
    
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
                    // Same key guard and reference check as GenericTypeId, applied to the culture
                    // half of the key.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new System.InvalidOperationException("The property 'CultureId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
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
        private int _cultureId;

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
                if (!ReferenceEquals(_genericType, value))
                {
                    // Under tracking, a non-Added entity may only point at a parent whose id
                    // equals its current GenericTypeId; null always passes, which lets
                    // ClearNavigationProperties work on a tracked entity.
                    if (ChangeTracker.ChangeTrackingEnabled &&
                        ChangeTracker.State != ObjectState.Added &&
                        value != null &&
                        GenericTypeId != value.GenericTypeId)
                    {
                        throw new System.InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                    }
                    var previousValue = _genericType;
                    _genericType = value;
                    FixupGenericType(previousValue);
                    // Replacing a reference alone does not mark the entity Modified; a changed key
                    // still does, through the GenericTypeId setter that the fixup calls.
                    OnNavigationPropertyChanged("GenericType");
                }
            }
        }
        private GenericType _genericType;
    
        [DataMember]
        public Culture Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                if (!ReferenceEquals(_culture, value))
                {
                    if (ChangeTracker.ChangeTrackingEnabled &&
                        ChangeTracker.State != ObjectState.Added &&
                        value != null &&
                        CultureId != value.CultureId)
                    {
                        throw new System.InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                    }
                    var previousValue = _culture;
                    _culture = value;
                    FixupCulture(previousValue);
                    OnNavigationPropertyChanged("Culture");
                }
            }
        }
        private Culture _culture;

        #endregion
        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Scalar edits turn Unchanged into Modified even when tracking is off, while Added and
            // Deleted are kept as they are.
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
    
        /// <summary>
        /// Implemented explicitly, so handlers subscribe through the INotifyPropertyChanged
        /// interface; both On methods raise the private delegate.
        /// </summary>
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
                // Created on first access, which every setter triggers, and hooked to
                // HandleObjectStateChanging at once.
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // The subscription moves with the tracker, so only the current tracker's state
                // changes clear references; after null is assigned, the getter creates a fresh
                // tracker.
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
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        // This entity type is the dependent end in at least one association that performs cascade deletes.
        // This event handler will process notifications that occur when the principal end is deleted.
        internal void HandleCascadeDelete(object sender, ObjectStateChangingEventArgs e)
        {
            if (e.NewState == ObjectState.Deleted)
            {
                // Whenever the principal that raises the event is about to become Deleted, this
                // dependent is marked deleted too.
                this.MarkAsDeleted();
            }
        }
    
        /// <summary>
        /// True only between the two serialization callbacks; the key setters and both fixups check
        /// it.
        /// </summary>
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
            ChangeTracker.ChangeTrackingEnabled = true;
        }

        #endregion
        #region ComplexProperties
        #endregion

        #region Methods
    
        /// <summary>
        /// Null passes both setter guards, and the fixups then update the parent collections and
        /// the recorded originals as they would for any other change.
        /// </summary>
        protected virtual void ClearNavigationProperties()
        {
            GenericType = null;
            Culture = null;
        }
    
        // Fixes up navigation properties when changed across both sides of the relationship.
        private void FixupGenericType(GenericType previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            // Because of the Contains checks, a second run of the fixup neither removes a missing
            // item nor adds a duplicate.
            if (previousValue != null && previousValue.Localizations.Contains(this))
            {
                previousValue.Localizations.Remove(this);
            }
    
            if (GenericType != null)
            {
                if (!GenericType.Localizations.Contains(this))
                {
                    GenericType.Localizations.Add(this);
                }
                // Under tracking, a non-Added entity reaches this line only with matching ids, so
                // the key guard does not throw.
                GenericTypeId = GenericType.GenericTypeId;
            }

            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // The comparison is by reference. Example: moving from A to B hands A to
                // RecordOriginalValue; if A was stored there, a later move from B back to A finds
                // it and removes the entry, so the relationship no longer counts as changed.
                if (ChangeTracker.OriginalValues.ContainsKey("GenericType")
                    && (ChangeTracker.OriginalValues["GenericType"] == GenericType))
                {
                    ChangeTracker.OriginalValues.Remove("GenericType");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("GenericType", previousValue);
                }
                // A tracked entity also starts tracking on a newly attached parent that is not yet
                // tracked.
                if (GenericType != null && !GenericType.ChangeTracker.ChangeTrackingEnabled)
                {
                    GenericType.StartTracking();
                }
            }

        }
    
        // Fixes up navigation properties when changed across both sides of the relationship.
        private void FixupCulture(Culture previousValue)
        {
            // Same steps as FixupGenericType, keeping Culture.GenericTypeLocalizeds and CultureId
            // in step.
            if (IsDeserializing)
            {
                return;
            }
    
            if (previousValue != null && previousValue.GenericTypeLocalizeds.Contains(this))
            {
                previousValue.GenericTypeLocalizeds.Remove(this);
            }
    
            if (Culture != null)
            {
                if (!Culture.GenericTypeLocalizeds.Contains(this))
                {
                    Culture.GenericTypeLocalizeds.Add(this);
                }
                CultureId = Culture.CultureId;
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
                    Culture.StartTracking();
                }
            }

        }

        #endregion

    }
}
