/*
 * Holds the name and description of a generic enum value in one culture, keyed by
 * GenericEnumValueId together with CultureId. The Culture reference and CultureId are kept
 * consistent in both directions. Setting Culture runs FixupCulture, which moves this row between
 * the old and new culture's GenericEnumValueLocalizeds collections, copies the culture's id into
 * CultureId and keeps the original value bookkeeping. Setting CultureId to a different id first
 * drops a Culture that no longer matches. Moving the tracker to Deleted clears Culture, and
 * HandleCascadeDelete marks the row deleted when the tracker that raised the event moves to
 * Deleted.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking name and description of a generic enum value in one culture.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(Culture))]
    public class GenericEnumValueLocalized: IObjectWithChangeTracker, INotifyPropertyChanged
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
                    // Both key parts may change only while tracking is off or the row is Added; a
                    // tracked row in state Modified throws on a new id, while a row that is still
                    // Added may be re-keyed.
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
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CultureId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    // Outside deserialization, a Culture with a different id is detached first: if
                    // Culture.CultureId is 3 and the new value is 5, Culture becomes null,
                    // FixupCulture takes this row out of that culture's collection, and only then
                    // does the field become 5.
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
    
        [DataMember]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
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

        #endregion

        #region Navigation Properties
    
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
                    // With tracking on and a state other than Added, only null or a Culture
                    // carrying the current CultureId passes; for example, CultureId 3 with a
                    // Culture whose id is 5 throws before any field changes.
                    if (ChangeTracker.ChangeTrackingEnabled &&
                        ChangeTracker.State != ObjectState.Added &&
                        value != null &&
                        CultureId != value.CultureId)
                    {
                        throw new InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                    }
                    // The previous culture is kept so the fixup can remove this row from its
                    // collection and use it in the original value bookkeeping.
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
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Name, Description and key changes mark the row Modified unless it is Added or
            // Deleted.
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
        /// Navigation changes notify but leave the state alone; FixupCulture does the tracking
        /// work.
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
                    // Subscribing at creation means a later move to Deleted clears Culture.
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
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        // This entity type is the dependent end in at least one association that performs cascade deletes.
        // This event handler will process notifications that occur when the principal end is deleted.
        internal void HandleCascadeDelete(object sender, ObjectStateChangingEventArgs e)
        {
            // Any new state other than Deleted is ignored.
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
            // Tracking starts once the object is fully read, after which key changes on a row that
            // is not Added throw.
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            // Setting Culture to null goes through the setter, so the row leaves the culture's
            // collection and the original value bookkeeping runs when tracking is on.
            Culture = null;
        }

        #endregion

        #region Association Fixup
    
        private void FixupCulture(Culture previousValue)
        {
            // Skipped while deserializing, so the serializer's assignments touch neither
            // collection nor the original values.
            if (IsDeserializing)
            {
                return;
            }
    
            // The Contains checks keep both ends free of duplicates: the row is removed from the
            // old culture only if present and added to the new one only if missing, so running the
            // fixup again changes nothing.
            if (previousValue != null && previousValue.GenericEnumValueLocalizeds.Contains(this))
            {
                previousValue.GenericEnumValueLocalizeds.Remove(this);
            }
    
            if (Culture != null)
            {
                if (!Culture.GenericEnumValueLocalizeds.Contains(this))
                {
                    Culture.GenericEnumValueLocalizeds.Add(this);
                }
                // CultureId follows the attached culture; a null culture leaves CultureId as it
                // was.
                CultureId = Culture.CultureId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Original values collapse when a change is undone: moving from culture A to B
                // records A, and moving back to A finds A stored and drops the entry, so the row
                // no longer carries a culture change.
                if (ChangeTracker.OriginalValues.ContainsKey("Culture")
                    && (ChangeTracker.OriginalValues["Culture"] == Culture))
                {
                    ChangeTracker.OriginalValues.Remove("Culture");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Culture", previousValue);
                }
                // A newly attached culture that is not tracked yet starts tracking along with this
                // row.
                if (Culture != null && !Culture.ChangeTracker.ChangeTrackingEnabled)
                {
                    Culture.StartTracking();
                }
            }
        }

        #endregion
    }
}
