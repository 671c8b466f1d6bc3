using System;
using System.Diagnostics;
using System.Reflection;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Describes an attribute on a type.
    /// </summary>
    [DebuggerDisplay("Code = {Code}, PropertyInfo = {PropertyInfo}")]
    public class AttributeDescriptor
    {
        private TypeDescriptor _typeDescriptor;

        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="typeDescriptor">The <see cref="TypeDescriptor"/> of the type this attribute belongs to.</param>
        /// <param name="propertyInfo">Refeclection informations.</param>
        protected internal AttributeDescriptor(TypeDescriptor typeDescriptor, PropertyInfo propertyInfo)
        {
            _typeDescriptor = typeDescriptor;
            PropertyInfo = propertyInfo;
            // Analyze runs inside the constructor, so a descriptor is never created for a property
            // that fails its checks. For a property that is not read/write, or that carries more
            // than one GenericAttribute, the constructor throws NotSupportedException.
            Analyze();
        }

        /// <summary>
        /// Underlying reflection information.
        /// </summary>
        public PropertyInfo PropertyInfo { get; private set; }

        /// <summary>
        /// Type of the target propert.
        /// </summary>
        public Type PropertyType
        {
            get { return PropertyInfo.PropertyType; }
        }

        /// <summary>
        /// Attribute code.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Specifies whether the attribute should be ignored when exporting object.
        /// </summary>
        public bool Ignore { get; private set; }

        /// <summary>
        /// Minimum allowed number of items if attribute is a collection; <code>null</code> otherwise.
        /// </summary>
        public int? MinItemsInCollection { get; private set; }

        /// <summary>
        /// Maximum allowed number of items if attribute is a collection; <code>null</code> otherwise.
        /// </summary>
        public int? MaxItemsInCollection { get; private set; }

        /// <summary>
        /// Order for assigned attributes; <code>null</code> if attribute is not assigned.
        /// </summary>
        public int? Order { get; private set; }

        /// <summary>
        /// Specifies whether the attribute is a collection.
        /// </summary>
        public bool IsCollection { get; private set; }

        /// <summary>
        /// Specifies whether the attribute is required.
        /// </summary>
        public bool IsRequired { get; private set; }

        /// <summary>
        /// Specifies whether the attribute is an external id.
        /// </summary>
        public bool IsExternalId { get; private set; }

        /// <summary>
        /// Specifies whether the attribute is read only.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Specifies whether the attribute is a html attribute.
        /// </summary>
        public bool IsHTML { get; private set; }

        /// <summary>
        /// Code of the external attribute type.
        /// </summary>
        public string AttributeTypeCode { get; private set; }

        /// <summary>
        /// If the real object is null, ignore it.
        /// </summary>
        public bool IgnoreIfNull { get; set; }

        /// <summary>
        /// Attribute only contains a Date (exported as ?<datetime>2006-12-22T15:15:04.3672308+01:00</datetime>?<datetime>2006-12-22</datetime>?)
        /// </summary>
        public bool DateOnly { get; set; }

        /// <summary>
        /// A Regular Expresion to check String validity
        /// </summary>
        public string StringRegex { get; set; }

        private void Analyze()
        {
            // The read/write check runs before any metadata is read, so a property with a
            // GenericAttribute but without a getter or setter still throws.
            CheckNotSupported();

            var attr = PropertyInfo.GetCustomAttributes(typeof(GenericAttributeAttribute), false);
            // A second GenericAttribute on the same property is rejected instead of letting one of
            // them win.
            if (attr.Length > 1)
            {
                throw new NotSupportedException("a property can't have more than one GenericAttribute Attribute");
            }
            if (attr.Length == 0)
            {
                // Without the attribute, the code is the property name and every other value keeps
                // its default. Flags are false and Order and the item limits stay null, so the
                // property is exported.
                Code = PropertyInfo.Name;
            }
            else if (attr.Length == 1)
            {
                var genericAttributeAttribute = (GenericAttributeAttribute)attr[0];
                Code = genericAttributeAttribute.Code;
                Ignore = genericAttributeAttribute.Ignore;
                IsCollection = genericAttributeAttribute.IsCollection;
                MaxItemsInCollection = genericAttributeAttribute.MaxItemsInCollection;
                MinItemsInCollection = genericAttributeAttribute.MinItemsInCollection;
                // The attribute's plain int values become non-null here. An unset Order,
                // MinItemsInCollection or MaxItemsInCollection arrives as 0, e.g.
                // [GenericAttribute("X")] gives Order 0, Min 0, Max 0. Null therefore means only
                // that no attribute is present.
                Order = genericAttributeAttribute.Order;
                IsRequired = genericAttributeAttribute.IsRequired;
                IsExternalId = genericAttributeAttribute.IsExternalId;
                AttributeTypeCode = genericAttributeAttribute.AttributeTypeCode;
                IsReadOnly = genericAttributeAttribute.IsReadOnly;
                IsHTML = genericAttributeAttribute.IsHTML;
                // IgnoreIfNull and DateOnly keep public setters, so callers can change them after
                // analysis.
                IgnoreIfNull = genericAttributeAttribute.IgnoreIfNull;
                DateOnly = genericAttributeAttribute.DateOnly;
            }
        }

        private void CheckNotSupported()
        {
            // Both a getter and a setter must exist. CanRead and CanWrite also count non-public
            // accessors, so a private setter passes.
            if (!PropertyInfo.CanRead || !PropertyInfo.CanWrite)
            {
                throw new NotSupportedException("Property must be read/write");
            }
        }
    }
}
