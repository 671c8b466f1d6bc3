using System;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Specifies that a class should be exported as a generic type. This attribute is NOT inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GenericTypeAttribute : Attribute
    {
        /// <summary>
        /// Basic constructor specifying the external code for the type.
        /// </summary>
        /// <param name="code">External code.</param>
        public GenericTypeAttribute(string code)
        {
            // Code is fixed at construction by its private setter. AttributeUsage allows this
            // attribute only on class declarations, and it cannot be applied twice to one class.
            Code = code;
        }

        /// <summary>
        /// Attribute code.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Specifies whether the current class is a base class.
        /// </summary>
        public bool BaseType { get; private set; }

        /// <summary>
        /// Specifies whether the current class represents an enumeration.
        /// </summary>
        public bool Enum { get; private set; }
    }
}
