/*
 * Entity Framework ObjectContext for the generic-object model that exposes one lazily created
 * ObjectSet per entity type. Every constructor runs Initialize, which turns off proxy creation and
 * subscribes to ObjectMaterialized. Each entity loaded from the store that carries an
 * ObjectChangeTracker is marked Unchanged with its tracking flag preserved, and its reference key
 * values are then stored.
 */
using System;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Metadata.Edm;
using Melreza.Common.Obsolete.Data.Entities;

namespace Melreza.Common.Obsolete.Data.Models
{
    internal class GenericObsoleteEntities : ObjectContext
    {
        /// <summary>
        /// The "name=" form makes Entity Framework look up a connection string with this name in
        /// the application configuration.
        /// </summary>
        public const string ConnectionString = "name=GenericObsoleteEntities";
        public const string ContainerName = "GenericObsoleteEntities";

        #region Constructors
    
        public GenericObsoleteEntities()
            : base(ConnectionString, ContainerName)
        {
            Initialize();
        }
    
        public GenericObsoleteEntities(string connectionString)
            : base(connectionString, ContainerName)
        {
            Initialize();
        }
    
        public GenericObsoleteEntities(EntityConnection connection)
            : base(connection, ContainerName)
        {
            Initialize();
        }

        private void Initialize()
        {
            // With proxies off, queries materialize the plain entity classes, so the entities rely
            // on their own change trackers instead of generated proxy types.
            this.ContextOptions.ProxyCreationEnabled = false;
            ObjectMaterialized += HandleObjectMaterialized;
        }

        private void HandleObjectMaterialized(object sender, ObjectMaterializedEventArgs e)
        {
            // Entities without a change tracker pass through unchanged.
            var entity = e.Entity as IObjectWithChangeTracker;
            if (entity != null)
            {
                // The tracking flag read before MarkAsUnchanged is written back in the finally
                // block, whether or not that call throws, so loading leaves tracking as it was.
                var changeTracking = entity.ChangeTracker.ChangeTrackingEnabled;
                try
                {
                    entity.MarkAsUnchanged();
                }
                finally
                {
                    entity.ChangeTracker.ChangeTrackingEnabled = changeTracking;
                }

                // This runs after the state reset, on an entity that is now marked Unchanged.
                this.StoreReferenceKeyValues(entity);

            }
        }

        #endregion

        #region ObjectSet Properties
    
        public ObjectSet<GenericAttribute> GenericAttributes
        {
            get
            {
                // Each set is created on first access and cached in its field, so later reads
                // return the same ObjectSet instance.
                return _genericAttributes  ?? (_genericAttributes = CreateObjectSet<GenericAttribute>("GenericAttributes"));
            }
        }
        private ObjectSet<GenericAttribute> _genericAttributes;
    
        public ObjectSet<GenericAttributeValue> GenericAttributeValues
        {
            get
            {
                return _genericAttributeValues  ?? (_genericAttributeValues = CreateObjectSet<GenericAttributeValue>("GenericAttributeValues"));
            }
        }
        private ObjectSet<GenericAttributeValue> _genericAttributeValues;
    
        public ObjectSet<GenericObjectGroup> GenericObjectGroups1
        {
            get
            {
                return _genericObjectGroups1  ?? (_genericObjectGroups1 = CreateObjectSet<GenericObjectGroup>("GenericObjectGroups1"));
            }
        }
        private ObjectSet<GenericObjectGroup> _genericObjectGroups1;
    
        public ObjectSet<GenericObject> GenericObjects
        {
            get
            {
                return _genericObjects  ?? (_genericObjects = CreateObjectSet<GenericObject>("GenericObjects"));
            }
        }
        private ObjectSet<GenericObject> _genericObjects;
    
        public ObjectSet<GenericType> GenericTypes
        {
            get
            {
                return _genericTypes  ?? (_genericTypes = CreateObjectSet<GenericType>("GenericTypes"));
            }
        }
        private ObjectSet<GenericType> _genericTypes;

        #endregion
    }
}
