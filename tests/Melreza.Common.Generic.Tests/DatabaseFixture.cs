using System;
using System.Data.Entity;
using System.IO;
using Melreza.WebStore.Data.Entities;
using SqlServerStandIn;
using Xunit;

namespace Melreza.Common.Generic.Tests
{
    /// <summary>
    /// Registers the SQL Server stand-in, builds the schema from the model's script and adds one
    /// store, before anything starts GenericTypeManager.
    /// </summary>
    public class DatabaseFixture
    {
        public Guid StoreId { get; private set; }

        public DatabaseFixture()
        {
            DbConfiguration.SetConfiguration(new StandInConfiguration());
            StandInDatabase.Prepare("GenericEntities", Path.Combine(AppContext.BaseDirectory, "Data", "Models", "GenericModel.sql"));
            StoreId = Guid.NewGuid();
            using (var entities = new WebStoreEntities())
            {
                entities.Stores.AddObject(new Store { StoreId = StoreId });
                entities.SaveChanges();
            }
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
