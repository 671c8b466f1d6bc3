using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Describes a generic type: its code and an attribute for each of its own properties. The
    /// properties of GenericObject itself are stored on the instance, not as attributes.
    /// </summary>
    [DebuggerDisplay("Code = {Code}, Type = {Type}")]
    public class TypeDescriptor
    {
        protected internal TypeDescriptor(Type type)
        {
            this.Type = type;
            Analyze();
        }
        public GenericTypeAttribute GenericTypeAttribute { get; internal set; }
        public Type Type { get; internal set; }
        public String Code { get; internal set; }
        public ReadOnlyCollection<AttributeDescriptor> Attributes { get; internal set; }

        protected virtual void Analyze()
        {
            object[] obj = Type.GetCustomAttributes(typeof(GenericTypeAttribute), false);
            if (obj.Length == 0)
            {
                // Without the attribute the code falls back to the type name, and
                // GenericTypeAttribute stays null.
                Code = Type.Name;
            }
            else
            {
                GenericTypeAttribute = (GenericTypeAttribute)obj[0];
                Code = GenericTypeAttribute.Code;
            }
            Attributes = Type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Select(p => new AttributeDescriptor(this, p)).ToList().AsReadOnly();
        }
    }
}
