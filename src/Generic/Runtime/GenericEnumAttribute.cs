using System;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Specifies that an <see cref="Enum"/> should be exported as a class. This attribute is NOT inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class GenericEnumAttribute : Attribute
    {
        /// <summary>
        /// Basic constructor specifying the external code for the type.
        /// </summary>
        /// <param name="code">External code.</param>
        public GenericEnumAttribute(string code)
        {
            // Code is fixed at construction by its private setter. AttributeUsage allows this
            // attribute only on enum declarations.
            Code = code;
        }

        /// <summary>
        /// Attribute code.
        /// </summary>
        public string Code { get; private set; }
    }
}
