/*
 * Describes a kind of external object by a Guid key and a code, with change tracking and property
 * notification but no relationships to other entities. Its tracker is created without a
 * state-change subscription, and the class has no navigation properties to clear on delete.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Self-tracking kind of external object (product, user, ...) that an external id refers to.
    /// </summary>
    [DataContract(IsReference = true)]
    public class GenericExternalObjectType: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        [DataMember]
        public Guid GenericExternalObjectTypeId
        {
            get
            {
                return _genericExternalObjectTypeId;
            }
            set
            {
                if (_genericExternalObjectTypeId != value)
                {
                    // The key may change only while tracking is off or the entity is Added; an
                    // equal value is skipped before this check.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'GenericExternalObjectTypeId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _genericExternalObjectTypeId = value;
                    OnPropertyChanged("GenericExternalObjectTypeId");
                }
            }
        }
        private Guid _genericExternalObjectTypeId;
    
        [DataMember]
        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                // Only different text counts as a change; equal text neither notifies nor marks
                // the entity Modified.
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }
        private string _code;

        #endregion

        #region ChangeTracking
    
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // A code or key change moves the entity to Modified unless it is Added or Deleted.
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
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
            // Created on first read; the setter only replaces the reference, and a null tracker is
            // replaced by a new one on the next read.
            get { return _changeTracker ?? (_changeTracker = new ObjectChangeTracker()); }
            set { _changeTracker = value; }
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
            // After deserialization tracking is on, so from then on the key is fixed unless the
            // state is Added.
            ChangeTracker.ChangeTrackingEnabled = true;
        }

        #endregion
    }
}
