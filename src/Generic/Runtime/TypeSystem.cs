using System;
using System.Collections.Generic;
using System.Linq;

namespace Melreza.Common.Generic.Runtime
{
    internal static class TypeSystem
    {
        /// <summary>
        /// The T of the IEnumerable&lt;T&gt; that seqType is or implements; seqType itself when it
        /// is no such sequence.
        /// </summary>
        internal static Type GetElementType(Type seqType)
        {
            var enumerable = new[] { seqType }.Concat(seqType.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? seqType : enumerable.GetGenericArguments()[0];
        }
    }
}
