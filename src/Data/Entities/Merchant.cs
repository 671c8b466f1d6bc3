/*
 * A data-contract entity with a Guid key, text, date, nullable Guid and nullable flag fields,
 * which records its own changes. Each scalar setter ignores equal values and otherwise calls
 * OnPropertyChanged, which marks the lazily created ChangeTracker Modified unless it is Added or
 * Deleted, then raises PropertyChanged. GenericTypes is a many-to-many link. Its CollectionChanged
 * handler mirrors every add or removal into the item's Merchants collection and, while tracking is
 * on, records the change with the tracker. Deserialization turns that handler off until it
 * finishes, then switches tracking on, so received objects arrive already tracked.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// IsReference=true makes the data-contract serializer preserve object identity. A merchant and
    /// the GenericType items that list it back in their Merchants collections form cycles, and this
    /// lets them serialize as shared references. KnownType lets GenericType instances in the graph
    /// be resolved.
    /// </summary>
    [KnownType(typeof(GenericType))]
    [DataContract(IsReference=true)]
    public class Merchant: IObjectWithChangeTracker, INotifyPropertyChanged
    {
        #region Primitive Properties
    
        /// <summary>
        /// Key property. Once tracking is enabled, it may change only while the state is Added.
        /// Otherwise the setter throws before assigning, so neither the field nor the tracker state
        /// changes. Reading ChangeTracker here creates a tracker if none exists yet.
        /// </summary>
        [DataMember]
        public global::System.Guid CUS_OI_ID
        {
            get
            {
                return _cUS_OI_ID;
            }
            set
            {
                if (_cUS_OI_ID != value)
                {
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CUS_OI_ID' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _cUS_OI_ID = value;
                    OnPropertyChanged("CUS_OI_ID");
                }
            }
        }
        private global::System.Guid _cUS_OI_ID;
    
        /// <summary>
        /// Like every scalar setter below, an equal value is ignored, so no event is raised and the
        /// state does not change. String != compares content, so assigning an equal but distinct
        /// string instance is also a no-op.
        /// </summary>
        [DataMember]
        public global::System.String CUS_SL_NAME
        {
            get
            {
                return _cUS_SL_NAME;
            }
            set
            {
                if (_cUS_SL_NAME != value)
                {
                    _cUS_SL_NAME = value;
                    OnPropertyChanged("CUS_SL_NAME");
                }
            }
        }
        private global::System.String _cUS_SL_NAME;
    
        [DataMember]
        public global::System.String CUS_LL_NAME
        {
            get
            {
                return _cUS_LL_NAME;
            }
            set
            {
                if (_cUS_LL_NAME != value)
                {
                    _cUS_LL_NAME = value;
                    OnPropertyChanged("CUS_LL_NAME");
                }
            }
        }
        private global::System.String _cUS_LL_NAME;
    
        [DataMember]
        public global::System.String CUS_SL_ADDRESS
        {
            get
            {
                return _cUS_SL_ADDRESS;
            }
            set
            {
                if (_cUS_SL_ADDRESS != value)
                {
                    _cUS_SL_ADDRESS = value;
                    OnPropertyChanged("CUS_SL_ADDRESS");
                }
            }
        }
        private global::System.String _cUS_SL_ADDRESS;
    
        [DataMember]
        public global::System.String CUS_SL_OGONEPSPID
        {
            get
            {
                return _cUS_SL_OGONEPSPID;
            }
            set
            {
                if (_cUS_SL_OGONEPSPID != value)
                {
                    _cUS_SL_OGONEPSPID = value;
                    OnPropertyChanged("CUS_SL_OGONEPSPID");
                }
            }
        }
        private global::System.String _cUS_SL_OGONEPSPID;
    
        /// <summary>
        /// The lifted != on Nullable&lt;DateTime&gt; treats null and any date as different. Going
        /// from null to a date raises a change, while null to null does not.
        /// </summary>
        [DataMember]
        public Nullable<global::System.DateTime> CUS_DT_STARTSUBSCRIPTION
        {
            get
            {
                return _cUS_DT_STARTSUBSCRIPTION;
            }
            set
            {
                if (_cUS_DT_STARTSUBSCRIPTION != value)
                {
                    _cUS_DT_STARTSUBSCRIPTION = value;
                    OnPropertyChanged("CUS_DT_STARTSUBSCRIPTION");
                }
            }
        }
        private Nullable<global::System.DateTime> _cUS_DT_STARTSUBSCRIPTION;
    
        [DataMember]
        public Nullable<global::System.DateTime> CUS_DT_ENDSUBSCRIPTION
        {
            get
            {
                return _cUS_DT_ENDSUBSCRIPTION;
            }
            set
            {
                if (_cUS_DT_ENDSUBSCRIPTION != value)
                {
                    _cUS_DT_ENDSUBSCRIPTION = value;
                    OnPropertyChanged("CUS_DT_ENDSUBSCRIPTION");
                }
            }
        }
        private Nullable<global::System.DateTime> _cUS_DT_ENDSUBSCRIPTION;
    
        /// <summary>
        /// Unlike the key, this Guid has no tracking guard. It can change freely on a tracked
        /// object and simply marks it Modified.
        /// </summary>
        [DataMember]
        public Nullable<global::System.Guid> SEC_OI_ID
        {
            get
            {
                return _sEC_OI_ID;
            }
            set
            {
                if (_sEC_OI_ID != value)
                {
                    _sEC_OI_ID = value;
                    OnPropertyChanged("SEC_OI_ID");
                }
            }
        }
        private Nullable<global::System.Guid> _sEC_OI_ID;
    
        [DataMember]
        public global::System.String CUS_SL_SENDBATCHMODE
        {
            get
            {
                return _cUS_SL_SENDBATCHMODE;
            }
            set
            {
                if (_cUS_SL_SENDBATCHMODE != value)
                {
                    _cUS_SL_SENDBATCHMODE = value;
                    OnPropertyChanged("CUS_SL_SENDBATCHMODE");
                }
            }
        }
        private global::System.String _cUS_SL_SENDBATCHMODE;
    
        [DataMember]
        public global::System.String CUS_SL_DESTMAILBATCH
        {
            get
            {
                return _cUS_SL_DESTMAILBATCH;
            }
            set
            {
                if (_cUS_SL_DESTMAILBATCH != value)
                {
                    _cUS_SL_DESTMAILBATCH = value;
                    OnPropertyChanged("CUS_SL_DESTMAILBATCH");
                }
            }
        }
        private global::System.String _cUS_SL_DESTMAILBATCH;
    
        [DataMember]
        public global::System.String CUS_LL_CONFIRMORDERTEXT
        {
            get
            {
                return _cUS_LL_CONFIRMORDERTEXT;
            }
            set
            {
                if (_cUS_LL_CONFIRMORDERTEXT != value)
                {
                    _cUS_LL_CONFIRMORDERTEXT = value;
                    OnPropertyChanged("CUS_LL_CONFIRMORDERTEXT");
                }
            }
        }
        private global::System.String _cUS_LL_CONFIRMORDERTEXT;
    
        [DataMember]
        public global::System.String CUS_SL_LOGISTICS
        {
            get
            {
                return _cUS_SL_LOGISTICS;
            }
            set
            {
                if (_cUS_SL_LOGISTICS != value)
                {
                    _cUS_SL_LOGISTICS = value;
                    OnPropertyChanged("CUS_SL_LOGISTICS");
                }
            }
        }
        private global::System.String _cUS_SL_LOGISTICS;
    
        [DataMember]
        public global::System.String CUS_LL_ANALYTICS_ID
        {
            get
            {
                return _cUS_LL_ANALYTICS_ID;
            }
            set
            {
                if (_cUS_LL_ANALYTICS_ID != value)
                {
                    _cUS_LL_ANALYTICS_ID = value;
                    OnPropertyChanged("CUS_LL_ANALYTICS_ID");
                }
            }
        }
        private global::System.String _cUS_LL_ANALYTICS_ID;
    
        [DataMember]
        public global::System.String CUS_LL_SEARCHMARKETING_CODE
        {
            get
            {
                return _cUS_LL_SEARCHMARKETING_CODE;
            }
            set
            {
                if (_cUS_LL_SEARCHMARKETING_CODE != value)
                {
                    _cUS_LL_SEARCHMARKETING_CODE = value;
                    OnPropertyChanged("CUS_LL_SEARCHMARKETING_CODE");
                }
            }
        }
        private global::System.String _cUS_LL_SEARCHMARKETING_CODE;
    
        [DataMember]
        public global::System.String CUS_LL_WEBMASTERTOOLS_CODE
        {
            get
            {
                return _cUS_LL_WEBMASTERTOOLS_CODE;
            }
            set
            {
                if (_cUS_LL_WEBMASTERTOOLS_CODE != value)
                {
                    _cUS_LL_WEBMASTERTOOLS_CODE = value;
                    OnPropertyChanged("CUS_LL_WEBMASTERTOOLS_CODE");
                }
            }
        }
        private global::System.String _cUS_LL_WEBMASTERTOOLS_CODE;
    
        [DataMember]
        public global::System.String CUS_LL_MAPAPI_CODE
        {
            get
            {
                return _cUS_LL_MAPAPI_CODE;
            }
            set
            {
                if (_cUS_LL_MAPAPI_CODE != value)
                {
                    _cUS_LL_MAPAPI_CODE = value;
                    OnPropertyChanged("CUS_LL_MAPAPI_CODE");
                }
            }
        }
        private global::System.String _cUS_LL_MAPAPI_CODE;
    
        [DataMember]
        public Nullable<global::System.Guid> UNIT_OI_ID
        {
            get
            {
                return _uNIT_OI_ID;
            }
            set
            {
                if (_uNIT_OI_ID != value)
                {
                    _uNIT_OI_ID = value;
                    OnPropertyChanged("UNIT_OI_ID");
                }
            }
        }
        private Nullable<global::System.Guid> _uNIT_OI_ID;
    
        /// <summary>
        /// Three-valued flag: moving from null to false counts as a change and marks a tracked
        /// object Modified, just as true to false does.
        /// </summary>
        [DataMember]
        public Nullable<global::System.Boolean> CUS_BL_ISACTIVE
        {
            get
            {
                return _cUS_BL_ISACTIVE;
            }
            set
            {
                if (_cUS_BL_ISACTIVE != value)
                {
                    _cUS_BL_ISACTIVE = value;
                    OnPropertyChanged("CUS_BL_ISACTIVE");
                }
            }
        }
        private Nullable<global::System.Boolean> _cUS_BL_ISACTIVE;
    
        [DataMember]
        public Nullable<global::System.Boolean> CUS_BL_APPLY_TAX_ORIGIN
        {
            get
            {
                return _cUS_BL_APPLY_TAX_ORIGIN;
            }
            set
            {
                if (_cUS_BL_APPLY_TAX_ORIGIN != value)
                {
                    _cUS_BL_APPLY_TAX_ORIGIN = value;
                    OnPropertyChanged("CUS_BL_APPLY_TAX_ORIGIN");
                }
            }
        }
        private Nullable<global::System.Boolean> _cUS_BL_APPLY_TAX_ORIGIN;

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// Navigation collection for the many-to-many link. The getter creates an empty collection
        /// on first read and wires FixupGenericTypes to it, so reading alone allocates one.
        /// </summary>
        [DataMember]
        public TrackableCollection<GenericType> GenericTypes
        {
            get
            {
                if (_genericTypes == null)
                {
                    _genericTypes = new TrackableCollection<GenericType>();
                    _genericTypes.CollectionChanged += FixupGenericTypes;
                }
                return _genericTypes;
            }
            set
            {
                // Assigning the same instance is a no-op and needs no tracking check.
                if (!ReferenceEquals(_genericTypes, value))
                {
                    // Replacing the whole collection is refused while tracking is on. A wholesale
                    // swap would skip the per-item fixup and recording done in FixupGenericTypes.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    // The handler moves from the old collection to the new one, so only the
                    // current collection drives fixup. Assigning null leaves the field null until
                    // the next get creates a fresh empty collection.
                    if (_genericTypes != null)
                    {
                        _genericTypes.CollectionChanged -= FixupGenericTypes;
                    }
                    _genericTypes = value;
                    if (_genericTypes != null)
                    {
                        _genericTypes.CollectionChanged += FixupGenericTypes;
                    }
                    // Navigation changes notify listeners but leave the tracker state alone,
                    // unlike scalar changes.
                    OnNavigationPropertyChanged("GenericTypes");
                }
            }
        }
        private TrackableCollection<GenericType> _genericTypes;

        #endregion

        #region ChangeTracking
    
        /// <summary>
        /// State rule: Added stays Added and Deleted stays Deleted, so a new row is not demoted and
        /// a pending delete is not undone. Any other state becomes Modified. Example: an Unchanged
        /// merchant whose CUS_SL_NAME is set to a new value becomes Modified.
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
        /// Raises the event only and never touches ChangeTracker.State.
        /// </summary>
        protected virtual void OnNavigationPropertyChanged(String propertyName)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    
        #region INotifyPropertyChanged Members
    
        /// <summary>
        /// Implemented explicitly, so subscribers must go through the INotifyPropertyChanged
        /// interface. Handlers are stored in the private _propertyChanged event that both raise
        /// methods invoke.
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

        
        #endregion
    
        /// <summary>
        /// Marked DataMember so the tracker's state travels with the entity. The getter creates a
        /// tracker on first use and hooks HandleObjectStateChanging to it.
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
                // The handler is moved to the new tracker, so only the current tracker's
                // transitions can clear navigation properties. Assigning null means the next read
                // creates a fresh default tracker.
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

        #endregion
        #region ComplexTypes


        #endregion
    
        #region Methods
    
        /// <summary>
        /// When the tracker reports a move to Deleted, GenericTypes is emptied so a deleted
        /// merchant keeps no links. Other transitions are ignored.
        /// </summary>
        private void HandleObjectStateChanging(object sender, ObjectStateChangingEventArgs e)
        {
            if (e.NewState == ObjectState.Deleted)
            {
                ClearNavigationProperties();
            }
        }
    
        /// <summary>
        /// Set only by the two serialization callbacks. While true, FixupGenericTypes returns
        /// immediately.
        /// </summary>
        protected bool IsDeserializing { get; private set; }
    
        /// <summary>
        /// Runs before members are filled. While items are placed into GenericTypes, they are
        /// neither mirrored into their Merchants nor recorded as additions.
        /// </summary>
        [OnDeserializing()]
        public void OnDeserializingMethod(StreamingContext context)
        {
            IsDeserializing = true;
        }

        /// <summary>
        /// After the graph is complete, tracking is switched on. From then on, key changes outside
        /// Added throw, replacing GenericTypes throws, and collection edits are recorded.
        /// </summary>
        [OnDeserialized()]
        public void OnDeserializedMethod(StreamingContext context)
        {
            IsDeserializing = false;
            ChangeTracker.ChangeTrackingEnabled = true;
        }

        /// <summary>
        /// Virtual, so derived types can clear more on deletion. Reading GenericTypes here creates
        /// an empty collection if none existed.
        /// </summary>
        protected virtual void ClearNavigationProperties()
        {
            GenericTypes.Clear();
        }

        #endregion

        #region Association Fixup
    
        /// <summary>
        /// Keeps both ends of the many-to-many link in step. The Contains check before Add keeps
        /// this merchant listed at most once in item.Merchants. If the item already lists it,
        /// nothing is added there, but the addition is still recorded here when tracking is on.
        /// </summary>
        private void FixupGenericTypes(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDeserializing)
            {
                return;
            }
            
            if (e.NewItems != null)
            {
                foreach (GenericType item in e.NewItems)
                {
                    if (!item.Merchants.Contains(this))
                    {
                        item.Merchants.Add(this);
                    }
                    // Tracking is started on an untracked item before the addition is recorded, so
                    // both ends of a recorded link are tracked.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("GenericTypes", item);
                    }
                }
            }
            // Removals are mirrored only if the item still lists this merchant. The removal is
            // recorded either way while tracking is on.
            if (e.OldItems != null)
            {
                foreach (GenericType item in e.OldItems)
                {
                    if (item.Merchants.Contains(this))
                    {
                        item.Merchants.Remove(this);
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("GenericTypes", item);
                    }
                }
            }
        }

        #endregion
    }
}
