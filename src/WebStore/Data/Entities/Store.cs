using System;

namespace Melreza.WebStore.Data.Entities
{
    /// <summary>
    /// A web store; each one has its own GenericTypeManager.
    /// </summary>
    public class Store
    {
        public Guid StoreId { get; set; }
    }
}
