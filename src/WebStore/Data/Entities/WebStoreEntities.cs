namespace Melreza.WebStore.Data.Entities
{
    #region Contexts
    
    using System.Data.Entity.Core.Objects;
    
    #endregion
    
    /// <summary>
    /// The web store's context, reduced to its stores. Its model is embedded beside the generic
    /// model (WebStore/Data/Models/WebStoreModel.*).
    /// </summary>
    public class WebStoreEntities : ObjectContext
    {
        public const string ConnectionString = "name=WebStoreEntities";
    
        public const string ContainerName = "WebStoreEntities";
    
        /// <summary>
        /// Initializes a new WebStoreEntities object using the connection string found in the 'WebStoreEntities' section of the application configuration file.
        /// </summary>
        public WebStoreEntities() : 
                base(ConnectionString, ContainerName)
        {
            this.ContextOptions.ProxyCreationEnabled = false;
        }
    
        public ObjectSet<Store> Stores
        {
            get { return _stores  ?? (_stores = CreateObjectSet<Store>("Stores")); }
        }
        private ObjectSet<Store> _stores;
    }
}
