using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.Serialization;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Records what happened to one self-tracking entity while it was away from its context: its
    /// state, the original values of its keys and references, and the items added to or removed
    /// from its collections. It travels with the entity, so it is serialized with it.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ObjectChangeTracker
    {
        [DataMember(Name = "State")]
        private ObjectState _objectState = ObjectState.Added;
        [DataMember(Name = "OriginalValues")]
        private Dictionary<string, object> _originalValues;
        [DataMember(Name = "ExtendedProperties")]
        private Dictionary<string, object> _extendedProperties;
        [DataMember(Name = "ObjectsAddedToCollectionProperties")]
        private Dictionary<string, ObjectList> _objectsAddedToCollectionProperties;
        [DataMember(Name = "ObjectsRemovedFromCollectionProperties")]
        private Dictionary<string, ObjectList> _objectsRemovedFromCollectionProperties;

        /// <summary>
        /// Raised before the state changes, so that handlers can still see the entity as it was.
        /// </summary>
        public event EventHandler<ObjectStateChangingEventArgs> ObjectStateChanging;

        /// <summary>
        /// While this is off, state changes and original values are not recorded. It is not
        /// serialized: the entities switch it on once their graph has been read.
        /// </summary>
        public bool ChangeTrackingEnabled { get; set; }

        public ObjectState State
        {
            get { return _objectState; }
            set
            {
                if (ChangeTrackingEnabled)
                {
                    if (ObjectStateChanging != null)
                    {
                        ObjectStateChanging(this, new ObjectStateChangingEventArgs { NewState = value });
                    }
                    _objectState = value;
                }
            }
        }

        public Dictionary<string, object> OriginalValues
        {
            get { return _originalValues ?? (_originalValues = new Dictionary<string, object>()); }
        }

        /// <summary>
        /// Values that belong to the entity's store row but to none of its properties, such as the
        /// keys of references that were not loaded.
        /// </summary>
        public Dictionary<string, object> ExtendedProperties
        {
            get { return _extendedProperties ?? (_extendedProperties = new Dictionary<string, object>()); }
        }

        public Dictionary<string, ObjectList> ObjectsAddedToCollectionProperties
        {
            get { return _objectsAddedToCollectionProperties ?? (_objectsAddedToCollectionProperties = new Dictionary<string, ObjectList>()); }
        }

        public Dictionary<string, ObjectList> ObjectsRemovedFromCollectionProperties
        {
            get { return _objectsRemovedFromCollectionProperties ?? (_objectsRemovedFromCollectionProperties = new Dictionary<string, ObjectList>()); }
        }

        /// <summary>
        /// Keeps the first value seen for a property. Nothing is kept for an Added entity, which has
        /// no stored row to compare with, or while tracking is off.
        /// </summary>
        internal void RecordOriginalValue(string propertyName, object value)
        {
            if (ChangeTrackingEnabled && _objectState != ObjectState.Added && !OriginalValues.ContainsKey(propertyName))
            {
                OriginalValues[propertyName] = value;
            }
        }

        /// <summary>
        /// An item added back after its removal was recorded only cancels that removal.
        /// </summary>
        internal void RecordAdditionToCollectionProperties(string propertyName, object value)
        {
            if (ChangeTrackingEnabled)
            {
                if (!Cancel(ObjectsRemovedFromCollectionProperties, propertyName, value))
                {
                    Record(ObjectsAddedToCollectionProperties, propertyName, value);
                }
            }
        }

        /// <summary>
        /// An item removed after its addition was recorded only cancels that addition.
        /// </summary>
        internal void RecordRemovalFromCollectionProperties(string propertyName, object value)
        {
            if (ChangeTrackingEnabled)
            {
                if (!Cancel(ObjectsAddedToCollectionProperties, propertyName, value))
                {
                    Record(ObjectsRemovedFromCollectionProperties, propertyName, value);
                }
            }
        }

        private static bool Cancel(Dictionary<string, ObjectList> lists, string propertyName, object value)
        {
            ObjectList list;
            if (lists.TryGetValue(propertyName, out list) && list.Remove(value))
            {
                if (list.Count == 0)
                {
                    lists.Remove(propertyName);
                }
                return true;
            }
            return false;
        }

        private static void Record(Dictionary<string, ObjectList> lists, string propertyName, object value)
        {
            ObjectList list;
            if (!lists.TryGetValue(propertyName, out list))
            {
                list = new ObjectList();
                lists.Add(propertyName, list);
            }
            if (!list.Contains(value))
            {
                list.Add(value);
            }
        }
    }

    public class ObjectStateChangingEventArgs : EventArgs
    {
        public ObjectState NewState { get; set; }
    }

    /// <summary>
    /// The entities added to or removed from one collection property.
    /// </summary>
    [CollectionDataContract(IsReference = true)]
    public class ObjectList : List<object>
    {
    }

    /// <summary>
    /// Collection of a navigation property. Clear raises a removal for each item, so the fixups
    /// of the owning entity run for every item, where a plain ObservableCollection would only
    /// raise a reset.
    /// </summary>
    public class TrackableCollection<T> : ObservableCollection<T>
    {
        protected override void ClearItems()
        {
            new List<T>(this).ForEach(t => Remove(t));
        }
    }

    public static class ObjectWithChangeTrackerExtensions
    {
        public static T MarkAsDeleted<T>(this T trackingItem) where T : IObjectWithChangeTracker
        {
            trackingItem.ChangeTracker.ChangeTrackingEnabled = true;
            trackingItem.ChangeTracker.State = ObjectState.Deleted;
            return trackingItem;
        }

        /// <summary>
        /// Switches tracking on, then marks the entity as matching its stored row.
        /// </summary>
        public static T MarkAsUnchanged<T>(this T trackingItem) where T : IObjectWithChangeTracker
        {
            trackingItem.ChangeTracker.ChangeTrackingEnabled = true;
            trackingItem.ChangeTracker.State = ObjectState.Unchanged;
            return trackingItem;
        }

        public static void StartTracking(this IObjectWithChangeTracker trackingItem)
        {
            trackingItem.ChangeTracker.ChangeTrackingEnabled = true;
        }
    }
}
