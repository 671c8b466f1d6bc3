/*
 * Describes an enum type for the generic runtime. The constructor stores the type and runs Analyze
 * at once, which rejects types that are not enums and takes Code from a single
 * GenericEnumAttribute, or from the type's name when there is none.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Diagnostics;

namespace Melreza.Common.Generic.Runtime
{
    [DebuggerDisplay("Code = {Code}, Type = {GenericType}")]
    public class EnumDescriptor
    {
        protected internal EnumDescriptor(Type enumType)
        {
            this.EnumType = enumType;
            Analyze();
        }
        public GenericEnumAttribute GenericEnumAttribute { get; internal set; }
        public Type EnumType { get; internal set; }
        public String Code { get; internal set; }
        public ReadOnlyCollection<AttributeDescriptor> Attributes { get; set; }

        protected virtual void Analyze()
        {
            // Unsupported Enum Type
            if (!EnumType.IsEnum) throw new Exception("must be an enumerated type");
            // Only attributes declared directly on the type are read, and two or more throw
            // NotSupportedException. Example: an enum Color with no attribute gets Code "Color".
            object[] obj = EnumType.GetCustomAttributes(typeof(GenericEnumAttribute), false);
            // Error
            if (obj.Length > 1) throw new NotSupportedException("a type can't have more than one GenericEnum Attribute");
            // No attribute
            if (obj.Length == 0)
            {
                Code = EnumType.Name;
                return;
            }
            if (obj.Length == 1)
            {
                GenericEnumAttribute = (GenericEnumAttribute)obj[0];
                Code = GenericEnumAttribute.Code;
                return;
            }
        }

        private void AnalyzeCode()
        {
            Code = EnumType.Name;
        }
    }
}
