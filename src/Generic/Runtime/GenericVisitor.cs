/*
 * Rewrites LINQ expression trees written against GenericObject subclasses into trees over
 * GenericTypeInstance rows. Every type in the tree passes through ConvertType. Lambda parameters
 * whose type changes are replaced once and remembered, so every use maps to the same new
 * parameter, and GenericQuery root constants become the original query. Member access on a generic
 * object becomes either a GenericTypeInstance column or a lookup in its AttributeValues by
 * attribute code, using the type descriptors GenericTypeManager holds for the store id. Lambdas
 * visit their parameters before their body, which lets member rewriting find the replacement
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Melreza.Common.Data.Entities;
using Melreza.Common.Managers;

namespace Melreza.Common.Generic.Runtime
{
    class GenericVisitor : ExpressionVisitor
    {
        private static MethodInfo firstOrDefaultMethodInfo;
        /// <summary>
        /// Maps a CLR property type to the GenericAttributeValue column that stores it; it is
        /// shared by all instances and filled once in the static constructor.
        /// </summary>
        private static Dictionary<Type, PropertyInfo> _types;

        private Guid _storeId;
        private TypeAnalyzer _typeAnalyzer;
        /// <summary>
        /// Source query of GenericTypeInstance that replaces every GenericQuery constant in the
        /// tree.
        /// </summary>
        private IQueryable<GenericTypeInstance> _originalQuery;
        /// <summary>
        /// Maps each original parameter to its replacement, keeping one new parameter per original
        /// so all references inside a lambda stay bound to the same parameter.
        /// </summary>
        private Dictionary<ParameterExpression, ParameterExpression> _replacedParameters;
        
        static GenericVisitor()
        {
            // FirstOrDefault(source, predicate), closed over GenericAttributeValue; used for every
            // attribute lookup. The predicate is the generic Func, not FirstOrDefault(source, defaultValue).
            firstOrDefaultMethodInfo = typeof(Enumerable).GetMethods().First(m => m.Name == "FirstOrDefault" && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType.IsGenericType);
            firstOrDefaultMethodInfo = firstOrDefaultMethodInfo.MakeGenericMethod(new[] { typeof(GenericAttributeValue) });
            // A property type outside these seven keys makes the indexer lookup in VisitMember
            // throw KeyNotFoundException.
            _types = new Dictionary<Type, PropertyInfo>();
            _types.Add(typeof(int), typeof(GenericAttributeValue).GetProperty("IntValue"));
            _types.Add(typeof(decimal), typeof(GenericAttributeValue).GetProperty("DecimalValue"));
            _types.Add(typeof(DateTime), typeof(GenericAttributeValue).GetProperty("DateTimeValue"));
            _types.Add(typeof(bool), typeof(GenericAttributeValue).GetProperty("BitValue"));
            _types.Add(typeof(string), typeof(GenericAttributeValue).GetProperty("StringValue"));
            _types.Add(typeof(GenericObject), typeof(GenericAttributeValue).GetProperty("GenericTypeInstanceIdValue"));
            _types.Add(typeof(Guid), typeof(GenericAttributeValue).GetProperty("UniqueIdentifierValue"));

        }

        public GenericVisitor(IQueryable<GenericTypeInstance> originalQuery,Guid storeId)
        {
            
            _originalQuery = originalQuery;
            _replacedParameters = new Dictionary<ParameterExpression, ParameterExpression>();
            _typeAnalyzer = new TypeAnalyzer();
            _storeId = storeId;
        }

        /// <summary>
        /// Parameters are visited first so their replacements are in _replacedParameters before the
        /// body's member accesses look them up. The lambda is rebuilt without the original delegate
        /// type, so a Func&lt;X,bool&gt; becomes Func&lt;GenericTypeInstance,bool&gt; from the new
        /// parameter and body types.
        /// </summary>
        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            var parameters = node.Parameters.Select(p => Visit(p)).Cast<ParameterExpression>().ToArray();
            var body = Visit(node.Body);

            return Expression.Lambda(body, parameters);
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            var type = ConvertType(node.Type);

            // Only parameters whose type changes are replaced; a second visit of the same
            // parameter returns the cached replacement instead of creating an unrelated one.
            if (type != node.Type)
            {
                ParameterExpression newParameter;
                if (_replacedParameters.TryGetValue(node, out newParameter))
                    return newParameter;
                else
                {
                    var newNode = Expression.Parameter(type);
                    newParameter = (ParameterExpression)base.VisitParameter(newNode);
                    _replacedParameters.Add(node, newParameter);
                    return newParameter;
                }
            }
            else
                return base.VisitParameter(node);

        }
        protected override Expression VisitConstant(ConstantExpression node)
        {
            Type constantType;
            constantType= node.Type;
            // Because && binds tighter than ||, this matches either any closed GenericQuery<T> or
            // the non-generic GenericQuery.
            if(constantType.IsGenericType && constantType.GetGenericTypeDefinition()==typeof(GenericQuery<>) || constantType==typeof(GenericQuery))
            {
               return Expression.Constant(_originalQuery);
            }
            else
                return base.VisitConstant(node);
        }
         protected override Expression VisitMethodCall(MethodCallExpression  node)
        {
            // Any method named Cast, whether from Queryable or Enumerable, is rejected before its
            // arguments are visited.
            if(node.Method.Name == "Cast")
            {
                throw new NotSupportedException("Cast is not supported");
            }
            else
            {
                Expression o = Visit(node.Object);
                var args = node.Arguments.Select((a => Visit(a))).ToArray();
                var method = node.Method;
                // Generic methods are rebuilt with converted type arguments so they match the
                // already converted arguments. For example, Queryable.Where<X>, where X is a
                // GenericObject subclass, becomes Where<GenericTypeInstance>.
                if (method.IsGenericMethod)
                {
                    var definition = method.GetGenericMethodDefinition();
                    var oldArgs = method.GetGenericArguments();
                    method = definition.MakeGenericMethod(oldArgs.Select(t => ConvertType(t)).ToArray());

                }
                var expression = Expression.Call(o, method, args);
                return expression;

            }

        }
        protected override Expression VisitMember(MemberExpression node)
        {
            
            // Member access on GenericObject :
            // Visit own property
            var objectType = node.Expression.Type;
            // This applies to GenericObject and any of its subclasses; all other member accesses
            // fall through to the default visit at the end.
            if (typeof(GenericObject).IsAssignableFrom(objectType))
            {
                if (node.Member.Name == "Id")
                {
                    // Id is renamed to GenericTypeInstanceId on the visited instance, while
                    // CreationDate and LastModificationDate below keep their names on
                    // GenericTypeInstance.
                    var expression = Expression.MakeMemberAccess(Visit(node.Expression), typeof(GenericTypeInstance).GetMember("GenericTypeInstanceId").Single());
                    return base.VisitMember(expression);
                }
                else if (node.Member.Name == "CreationDate" || node.Member.Name == "LastModificationDate")
                {
                    var expression = Expression.MakeMemberAccess(Visit(node.Expression), typeof(GenericTypeInstance).GetMember(node.Member.Name).Single());
                    return base.VisitMember(expression);
                }
                else
                {
                    // Every other property is stored as an attribute value. The object type must
                    // be registered for this store, otherwise NotSupportedException is thrown.
                    TypeDescriptor typeDescriptor = null;


                    // Check if GenericType is registred for the current DBStore
                    if (!GenericTypeManager.GetInstance(_storeId).TypeDescriptors.TryGetValue(objectType, out typeDescriptor))
                        throw new NotSupportedException(string.Format("elementType : {0} is not registered", objectType));

                    // The descriptor must hold exactly one attribute whose PropertyInfo equals the
                    // accessed member. Its PropertyType picks the value column and its Code
                    // identifies the attribute.
                    var descr = typeDescriptor.Attributes.Single(attribute => attribute.PropertyInfo == node.Member);

                    var propertyType = descr.PropertyType;
                    var attributeCode = descr.Code;
                    PropertyInfo property = _types[ propertyType];


                    // Create the expression :
                    // g.AttributeValues.FirstOrDefault(av => av.GenericAttribute.Code == attributeCode).StringValue


                    // We build the lambda
                        var p = _replacedParameters.Single(pair => pair.Key == node.Expression);
                    // The accessed object must be a lambda parameter already replaced by
                    // VisitParameter; an access on any other expression finds no entry and Single
                    // throws.
                    var sourceParameter = p.Value;

                    Expression q = Expression.Property(sourceParameter, typeof(GenericTypeInstance).GetMethod("get_AttributeValues", new Type[] { }));

                    // The lambda captures attributeCode, so each access compares against its own
                    // attribute's code.
                    Expression<Func<GenericAttributeValue, bool>> l = av => av.GenericAttribute.Code == attributeCode;
                   

                    Expression body;
                    // For a string attribute the StringValue column is returned as is. For other
                    // types the column's Value member is read, so an int property yields
                    // FirstOrDefault(...).IntValue.Value.
                    if (propertyType == typeof(string))
                    {
                        var s = Expression.Call(firstOrDefaultMethodInfo, q, l);
                        body = Expression.Property(s, property);

                    }
                    else
                    {
                        var s = Expression.Call(firstOrDefaultMethodInfo, q, l);
                        var p2 = Expression.Property(s, property);
                        body = Expression.Property(p2, "Value");
                    }
                    return body;
                }
            }

            return base.VisitMember(node);
        }

        private System.Type ConvertType(System.Type type)
        {
            if (!type.IsGenericType)
            {
                if (typeof (GenericObject).IsAssignableFrom(type))
                {
                    return typeof (GenericTypeInstance);
                }
                else
                {
                    return type;
                }
            }
            else
            {
                Type genericType = type.GetGenericTypeDefinition();
                return genericType.MakeGenericType(
                    type.GetGenericArguments().Select(ga => ConvertType(ga)).ToArray());
            }
           
        }

    }

    /// <summary>
    /// Reads generic type metadata through reflection from the codes on GenericTypeAttribute and
    /// GenericAttributeAttribute.
    /// </summary>
    class TypeAnalyzer
    {
        /// <summary>
        /// Returns the Code of the one GenericTypeAttribute declared directly on the type; if there
        /// are none or several, Single throws.
        /// </summary>
        public string GetTypeName(Type genericType)
        {
          return (from attribute in genericType.GetCustomAttributes(typeof(GenericTypeAttribute), false).Cast<GenericTypeAttribute>()
                 select attribute.Code).Single();
        }

        /// <summary>
        /// Finds the single property with that name and returns the Code of its one
        /// GenericAttributeAttribute. A missing property, or an attribute count other than one,
        /// throws.
        /// </summary>
        public string GetAttributeName(Type genericType, string property)
        {
            return (from attribute in genericType.GetProperties().Where(p => p.Name == property).Select(p => p.GetCustomAttributes(typeof(GenericAttributeAttribute), false)).Single().Cast<GenericAttributeAttribute>()
                     select attribute.Code).Single();
        }

        /// <summary>
        /// Returns the declared type of the single public property with that name.
        /// </summary>
        public Type GetPropertyType(Type genericType, string property)
        {
            return (from propertyType in genericType.GetProperties().Where(prop => prop.Name == property).Select(prop=>prop.PropertyType)
                     select propertyType).Single();
        }
    }
}
