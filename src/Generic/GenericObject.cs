using System;

namespace Melreza.Common.Generic
{
    /// <summary>
    /// Base class of the generic types: a class that derives from it directly, marked with
    /// <see cref="Runtime.GenericTypeAttribute"/>, is stored as a generic type instance whose
    /// properties are its attribute values.
    /// </summary>
    public abstract class GenericObject
    {
        /// <summary>
        /// Id of the stored instance; <see cref="Guid.Empty"/> until the object is added.
        /// </summary>
        public Guid Id { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime LastModificationDate { get; set; }
    }
}
