/*
 * Holds one culture's name as written in another culture, as a self-tracking entity whose key is
 * the pair CultureId and CultureId1. Each key part matches a Culture reference: Culture for
 * CultureId, Culture1 for CultureId1. Scalar setters raise PropertyChanged and move the tracker to
 * Modified. The two navigation setters keep the key, the inverse collections CultureLocalizeds and
 * CultureLocalizeds1 on Culture, and the tracker's original values in step. A flag set during
 * data-contract deserialization suspends that fixup, and a tracker, created on first use, clears
 * both references when the entity moves to Deleted.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking name of the culture Culture written in the culture Culture1.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(Culture))]
    public class CultureLocalized: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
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
                    // Once tracking is enabled, CultureId can change only while the entity is
                    // Added; any other state throws here, while an untracked entity passes.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CultureId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    // A Culture whose id no longer matches is dropped. For example, with
                    // Culture.CultureId 3, setting 5 sets Culture to null, which removes this
                    // entity from that Culture's CultureLocalizeds before 5 is stored. During
                    // deserialization the reference is left as it is.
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
        public int CultureId1
        {
            get
            {
                return _cultureId1;
            }
            set
            {
                if (_cultureId1 != value)
                {
                    // Same key rule as CultureId, applied to the second key part.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CultureId1' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    if (!IsDeserializing)
                    {
                        // A mismatched Culture1 is dropped, which removes this entity from its
                        // CultureLocalizeds1 collection.
                        if (Culture1 != null && Culture1.CultureId != value)
                        {
                            Culture1 = null;
                        }
                    }
                    _cultureId1 = value;
                    OnPropertyChanged("CultureId1");
                }
            }
        }
        private int _cultureId1;
    
        [DataMember]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Strings compare by value, so assigning equal text raises no event and leaves the
                // state unchanged.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        private string _name;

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
                    // For a tracked entity that is not Added, the new Culture must carry the id
                    // already in CultureId, since replacing it would change the key. Null never
                    // throws here, which lets ClearNavigationProperties run in any state.
                    if (ChangeTracker.ChangeTrackingEnabled &&
                        ChangeTracker.State != ObjectState.Added &&
                        value != null &&
                        CultureId != value.CultureId)
                    {
                        throw new InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                    }
                    // The old reference goes to FixupCulture, which removes this entity from its
                    // collection and records it as the original value.
                    var previousValue = _culture;
                    _culture = value;
                    FixupCulture(previousValue);
                    // A navigation change notifies listeners but does not set Modified itself;
                    // only a key change made by the fixup does.
                    OnNavigationPropertyChanged("Culture");
                }
            }
        }
        private Culture _culture;
    
        [DataMember]
        public Culture Culture1
        {
            get
            {
                return _culture1;
            }
            set
            {
                if (!ReferenceEquals(_culture1, value))
                {
                    // Same check as Culture, made against CultureId1.
                    if (ChangeTracker.ChangeTrackingEnabled &&
                        ChangeTracker.State != ObjectState.Added &&
                        value != null &&
                        CultureId1 != value.CultureId)
                    {
                        throw new InvalidOperationException("The principal end of an identifying relationship can only be changed when the dependent end is in the Added state.");
                    }
                    var previousValue = _culture1;
                    _culture1 = value;
                    FixupCulture1(previousValue);
                    OnNavigationPropertyChanged("Culture1");
                }
            }
        }
        private Culture _culture1;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Added and Deleted entities keep their state when a property changes; any other state
            // becomes Modified.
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
        /// Unlike OnPropertyChanged, this leaves the tracker state as it is.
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
                // The tracker is created on first read and subscribed to its state changes, so any
                // setter that reads ChangeTracker gets one.
                if (_changeTracker == null)
                {
                    _changeTracker = new ObjectChangeTracker();
                    _changeTracker.ObjectStateChanging += HandleObjectStateChanging;
                }
                return _changeTracker;
            }
            set
            {
                // The subscription moves from the old tracker to the new one, so only the current
                // tracker can clear navigation properties. Assigning null leaves no tracker until
                // the getter creates a fresh one.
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
            // Only a move to Deleted clears the references; other state changes are ignored.
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        // This entity type is the dependent end in at least one association that performs cascade deletes.
        // This event handler will process notifications that occur when the principal end is deleted.
        internal void HandleCascadeDelete(object sender, ObjectStateChangingEventArgs e)
        {
            // Other transitions of the principal leave this entity's state alone.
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
            // Tracking is switched on only after every member has been read, so a deserialized
            // entity comes out tracked.
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }
    
        protected virtual void ClearNavigationProperties()
        {
            // Setting each reference to null runs its fixup, which removes this entity from that
            // Culture's inverse collection.
            Culture = null;
            Culture1 = null;
        }

        #endregion

        #region Association Fixup
    
        private void FixupCulture(Culture previousValue)
        {
            // While deserializing, inverse collections, the key and original values are left
            // untouched.
            if (IsDeserializing)
            {
                return;
            }
    
            // The Contains check skips a collection that no longer holds this entity.
            if (previousValue != null && previousValue.CultureLocalizeds.Contains(this))
            {
                previousValue.CultureLocalizeds.Remove(this);
            }
    
            if (Culture != null)
            {
                // The Contains check keeps this entity from being added twice to
                // CultureLocalizeds.
                if (!Culture.CultureLocalizeds.Contains(this))
                {
                    Culture.CultureLocalizeds.Add(this);
                }
                // This keeps the key equal to the reference. When the setter's check has passed on
                // a tracked, non-Added entity, the ids are already equal and this assignment
                // changes nothing.
                CultureId = Culture.CultureId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // Setting A then B records A through RecordOriginalValue. Setting A again finds
                // the stored A equal to the current value and removes the entry, so no change
                // remains recorded.
                if (ChangeTracker.OriginalValues.ContainsKey("Culture")
                    && (ChangeTracker.OriginalValues["Culture"] == Culture))
                {
                    ChangeTracker.OriginalValues.Remove("Culture");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Culture", previousValue);
                }
                // A newly linked Culture that is not tracked is started, so both ends of the link
                // are tracked.
                if (Culture != null && !Culture.ChangeTracker.ChangeTrackingEnabled)
                {
                    Culture.StartTracking();
                }
            }
        }
    
        private void FixupCulture1(Culture previousValue)
        {
            if (IsDeserializing)
            {
                return;
            }
    
            // Same steps as FixupCulture, applied to Culture1, CultureLocalizeds1 and CultureId1.
            if (previousValue != null && previousValue.CultureLocalizeds1.Contains(this))
            {
                previousValue.CultureLocalizeds1.Remove(this);
            }
    
            if (Culture1 != null)
            {
                if (!Culture1.CultureLocalizeds1.Contains(this))
                {
                    Culture1.CultureLocalizeds1.Add(this);
                }
                CultureId1 = Culture1.CultureId;
            }
    
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                if (ChangeTracker.OriginalValues.ContainsKey("Culture1")
                    && (ChangeTracker.OriginalValues["Culture1"] == Culture1))
                {
                    ChangeTracker.OriginalValues.Remove("Culture1");
                }
                else
                {
                    ChangeTracker.RecordOriginalValue("Culture1", previousValue);
                }
                if (Culture1 != null && !Culture1.ChangeTracker.ChangeTrackingEnabled)
                {
                    Culture1.StartTracking();
                }
            }
        }

        #endregion
    }
}
