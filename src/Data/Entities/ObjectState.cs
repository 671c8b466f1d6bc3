using System;

namespace Melreza.Common.Data.Entities
{
    /// <summary>
    /// Types des états de suivi d'une entité
    /// </summary>
    [Flags]
    public enum ObjectState
    {
        /// <summary>
        /// Powers of two allow bitwise combination; no member equals zero, so default(ObjectState)
        /// matches no named state.
        /// </summary>
        Unchanged = 1,
        //
        // Résumé :
        //     The entity has been added to the context, but it does not exist in the data
        //     source. It will be inserted in the data source when the System.Data.Objects.ObjectContext.SaveChanges
        //     method is called.
        Added = 2,
        Modified = 4,
        Deleted = 8,
    }
}
