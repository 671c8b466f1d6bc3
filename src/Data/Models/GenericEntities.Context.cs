/*
 * An Entity Framework ObjectContext over the generic type and culture model. Every constructor
 * passes a connection and the container name to the base class and then calls Initialize, which
 * turns off proxy creation and hooks materialization. Each loaded entity that implements
 * IObjectWithChangeTracker is marked Unchanged with its tracking flag kept, and then its reference
 * key values are stored. Entity sets are exposed as ObjectSet properties that are created on first
 * use and then cached.
 */
namespace Melreza.Common.Data.Models
{
    #region Contexts
    
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using Melreza.Common.Data.Entities;
    
    #endregion
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    internal class GenericEntities : ObjectContext
    {
        #region Constructors
    
        public const string ConnectionString = "name=GenericEntities";
    
        /// <summary>
        /// Must match the entity container name in the model, because every constructor passes it
        /// and the ObjectSet names are resolved against it.
        /// </summary>
        public const string ContainerName = "GenericEntities";
    
        /// <summary>
        /// Initializes a new GenericEntities object using the connection string found in the 'GenericEntities' section of the application configuration file.
        /// </summary>
        public GenericEntities() : 
                base(ConnectionString, ContainerName)
        {
            Initialize();
        }
    
        /// <summary>
        /// Initialize a new GenericEntities object.
        /// </summary>
        public GenericEntities(string connectionString) : 
                base(connectionString, ContainerName)
        {
            Initialize();
        }
    
        /// <summary>
        /// Initialize a new GenericEntities object.
        /// </summary>
        public GenericEntities(EntityConnection connection) : 
                base(connection, ContainerName)
        {
            Initialize();
        }
        /// <summary>
        /// Builds a full entity connection string from the model metadata in embedded resources and
        /// the SqlClient provider, plus the store connection string taken from the
        /// "MelrezaWebStore" entry of the configuration's connectionStrings section.
        /// </summary>
        private static string CreateConnectionString()
        {
            var builder = new EntityConnectionStringBuilder("metadata=res://Melreza.Common.Generic/Data.Models.GenericModel.csdl|res://Melreza.Common.Generic/Data.Models.GenericModel.ssdl|res://Melreza.Common.Generic/Data.Models.GenericModel.msl;provider=System.Data.SqlClient;");
            var settings = System.Configuration.ConfigurationManager.ConnectionStrings["MelrezaWebStore"];
            // A non-empty ProviderName in that entry replaces SqlClient, and an empty one leaves
            // SqlClient in place.
            if (!string.IsNullOrEmpty(settings.ProviderName))
            {
                builder.Provider = settings.ProviderName;
            }
            var sqlBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(settings.ConnectionString);
            // Turns on MultipleActiveResultSets, so more than one data reader can be open on the
            // connection at a time, whatever the configured string said.
            sqlBuilder.Add("MultipleActiveResultSets", "true");
            builder.ProviderConnectionString = sqlBuilder.ConnectionString;
            return builder.ConnectionString;
        }
    
        private void Initialize()
        {
            // With proxy creation off, queries return instances of the entity classes themselves
            // rather than runtime-generated subclasses.
            this.ContextOptions.ProxyCreationEnabled = false;
            // Registered by every constructor, so each entity this context loads passes through
            // HandleObjectMaterialized.
            ObjectMaterialized += HandleObjectMaterialized;
        }
    
        private void HandleObjectMaterialized(object sender, ObjectMaterializedEventArgs e)
        {
            // Entities without a change tracker are left exactly as they were materialized.
            var entity = e.Entity as IObjectWithChangeTracker;
            if (entity != null)
            {
                // The flag is read before MarkAsUnchanged and restored in finally, so loading
                // leaves it unchanged even if MarkAsUnchanged alters it or throws.
                var changeTrackingEnabled = entity.ChangeTracker.ChangeTrackingEnabled;
                try
                {
                    entity.MarkAsUnchanged();
                }
                finally
                {
                    entity.ChangeTracker.ChangeTrackingEnabled = changeTrackingEnabled;
                }
                // Runs only after MarkAsUnchanged has returned normally; if that call throws, this
                // step is skipped and the exception leaves the handler.
                this.StoreReferenceKeyValues(entity);
            }
        }
        #endregion
    
        #region ObjectSet Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericAttribute> GenericAttributes
        {
            // Created on first read by CreateObjectSet with the entity set name and reused for the
            // life of the context; the string must match a set name in the container.
            get { return _genericAttributes  ?? (_genericAttributes = CreateObjectSet<GenericAttribute>("GenericAttributes")); }
        }
        private ObjectSet<GenericAttribute> _genericAttributes;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericAttributeLocalized> GenericAttributeLocalizeds
        {
            get { return _genericAttributeLocalizeds  ?? (_genericAttributeLocalizeds = CreateObjectSet<GenericAttributeLocalized>("GenericAttributeLocalizeds")); }
        }
        private ObjectSet<GenericAttributeLocalized> _genericAttributeLocalizeds;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericAttributeValue> GenericAttributeValues
        {
            get { return _genericAttributeValues  ?? (_genericAttributeValues = CreateObjectSet<GenericAttributeValue>("GenericAttributeValues")); }
        }
        private ObjectSet<GenericAttributeValue> _genericAttributeValues;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericEnumValue> GenericEnumValues
        {
            get { return _genericEnumValues  ?? (_genericEnumValues = CreateObjectSet<GenericEnumValue>("GenericEnumValues")); }
        }
        private ObjectSet<GenericEnumValue> _genericEnumValues;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericEnumValueLocalized> GenericEnumValueLocalizeds
        {
            get { return _genericEnumValueLocalizeds  ?? (_genericEnumValueLocalizeds = CreateObjectSet<GenericEnumValueLocalized>("GenericEnumValueLocalizeds")); }
        }
        private ObjectSet<GenericEnumValueLocalized> _genericEnumValueLocalizeds;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericType> GenericTypes
        {
            get { return _genericTypes  ?? (_genericTypes = CreateObjectSet<GenericType>("GenericTypes")); }
        }
        private ObjectSet<GenericType> _genericTypes;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericTypeInstance> GenericTypeInstances
        {
            get { return _genericTypeInstances  ?? (_genericTypeInstances = CreateObjectSet<GenericTypeInstance>("GenericTypeInstances")); }
        }
        private ObjectSet<GenericTypeInstance> _genericTypeInstances;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericTypeLocalized> GenericTypeLocalizeds
        {
            get { return _genericTypeLocalizeds  ?? (_genericTypeLocalizeds = CreateObjectSet<GenericTypeLocalized>("GenericTypeLocalizeds")); }
        }
        private ObjectSet<GenericTypeLocalized> _genericTypeLocalizeds;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<GenericExternalObjectType> GenericExternalObjectTypes
        {
            get { return _genericExternalObjectTypes  ?? (_genericExternalObjectTypes = CreateObjectSet<GenericExternalObjectType>("GenericExternalObjectTypes")); }
        }
        private ObjectSet<GenericExternalObjectType> _genericExternalObjectTypes;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Culture> Cultures
        {
            get { return _cultures  ?? (_cultures = CreateObjectSet<Culture>("Cultures")); }
        }
        private ObjectSet<Culture> _cultures;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<CultureLocalized> CultureLocalizeds
        {
            // Like every set here, the cache field belongs to the instance, so each context has
            // its own ObjectSet objects.
            get { return _cultureLocalizeds  ?? (_cultureLocalizeds = CreateObjectSet<CultureLocalized>("CultureLocalizeds")); }
        }
        private ObjectSet<CultureLocalized> _cultureLocalizeds;

        #endregion
    }
}
