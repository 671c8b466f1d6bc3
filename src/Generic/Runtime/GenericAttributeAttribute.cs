using System;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Specifies that a property is a generic attribute. This attribute is NOT inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GenericAttributeAttribute : Attribute
    {
        /// <summary>
        /// Basic constructor specifying the external code for the attribute.
        /// </summary>
        /// <param name="code">External code</param>
        public GenericAttributeAttribute(string code)
        {
            // Code has a private setter, so it is fixed once the attribute is applied, and a null
            // code is passed on as is. The int members default to 0 when not named in the usage.
            // AttributeDescriptor copies them into nullable values, so 0 is read back as a real
            // order or minimum, not as unset; a maximum of 0 sets no limit.
            Code = code;
        }

        /// <summary>
        /// External attribute type code.
        /// </summary>
        public string AttributeTypeCode { get; set; }

        /// <summary>
        /// Specifies whether to ignore the property when exporting the type.
        /// </summary>
        public bool Ignore { get; set; }

        /// <summary>
        /// Attribute code.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Specifies whether this attribute is an external id.
        /// </summary>
        public bool IsExternalId { get; set; }

        /// <summary>
        /// Specifies the types of external attribute that can be mapped, in order of preference.
        /// </summary>
        public ExternalAttributeType ExternalAttributeType { get; set; }

        /// <summary>
        /// Specifies whether the attribute is required.
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Order of assigned attributes.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Specifies whether this attribute is a collection.
        /// </summary>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Minimum allowed number of items if attribute is a collection.
        /// </summary>
        public int MinItemsInCollection { get; set; }

        /// <summary>
        /// Maximum allowed number of items if attribute is a collection.
        /// </summary>
        public int MaxItemsInCollection { get; set; }

        /// <summary>
        /// Specifies whether the attribute is read only.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Specifies whether the attribute is a html text.
        /// </summary>
        public bool IsHTML { get; set; }

        /// <summary>
        /// If the real object is null, ignore it.
        /// </summary>
        public bool IgnoreIfNull { get; set; }

        /// <summary>
        /// Attribute contains only a date (exported as ?<datetime>2006-12-22T15:15:04.3672308+01:00</datetime>?<datetime>2006-12-22</datetime>?)
        /// </summary>
        public bool DateOnly { get; set; }
    }
}
