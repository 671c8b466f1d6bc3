/*
 * Runs LINQ queries over generic objects that are stored as GenericTypeInstance rows, each holding
 * GenericAttributeValue rows for its attributes. CreateQuery wraps expressions in GenericQuery
 * objects that keep this provider, so chained operators return here. Execute rewrites the
 * expression with GenericVisitor over the instances of the provider's store and type code. It then
 * either returns a plain value or turns the resulting instance query into objects of the requested
 * type. That conversion builds, for each attribute descriptor, an expression reading the matching
 * attribute value's column, and binds these plus Id and dates into a new object inside one Select
 * projection.
 */
using Melreza.Common.Data.Entities;
using Melreza.Common.Data.Models;
using Melreza.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melreza.Common.Generic.Runtime
{
    /// <summary>
    /// Every query built from this provider describes one generic type in one store, both fixed at
    /// construction.
    /// </summary>
    public class GenericQueryProvider : IQueryProvider
    {
        /// <summary>
        /// The generic class that results are built as; Execute uses its parameterless constructor
        /// and its Id, CreationDate and LastModificationDate members.
        /// </summary>
        private Type _genericType;
        /// <summary>
        /// Selects the store whose type descriptors and instances Execute reads.
        /// </summary>
        private Guid _storeId;

        public GenericQueryProvider(Type genericType, Guid storeId)
        {
            // Only a direct subclass passes: a type deriving from GenericObject through an
            // intermediate class has a different BaseType and is rejected.
            if (genericType.BaseType == typeof(GenericObject))
            {
                this._storeId = storeId;
                this._genericType = genericType;
            }
            else
            {
                throw new Exception("you must provide a type which inherits GenericObject");
            }
        }

        IQueryable<T> IQueryProvider.CreateQuery<T>(Expression expression)
        {
            return new GenericQuery<T>(this, expression);
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            // For an expression of type IQueryable<Foo> the element type is Foo, so
            // GenericQuery<Foo> is created below.
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try
            {
                return
                    (IQueryable)
                    Activator.CreateInstance(typeof(GenericQuery<>).MakeGenericType(elementType), new object[] { this, expression });
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Activator wraps an exception thrown by the GenericQuery constructor; rethrowing
                // the inner one lets callers see the original exception type.
                throw e.InnerException;
            }
        }

        T IQueryProvider.Execute<T>(Expression expression)
        {
            // Casts the non-generic Execute's result, so T must match what that method returns: a
            // value, a single object, null or a query of projected objects.
            return (T)((IQueryProvider)this).Execute(expression);
        }

        object IQueryProvider.Execute(Expression expression)
        {
            GenericEntities ge = new GenericEntities();

            string code = GenericTypeManager.GetInstance(this._storeId).TypeDescriptors[this._genericType].Code;
            // Set when the query asks for one instance, so the projection is finished with First
            // instead of being returned as a query.
            bool returnUnique = false;

            // The visitor receives the instances of this store and type code; the node type of its
            // rewritten expression decides which branch below runs.
            GenericVisitor genericVisitor = new GenericVisitor(ge.GenericTypeInstances.Where(gti => gti.GenericType.StoreId == this._storeId && gti.GenericType.Code == code), this._storeId);
            Expression toExecute = genericVisitor.Visit(expression);

            object target = null;

            if (toExecute.NodeType == ExpressionType.Constant)
            {
                target = ((ConstantExpression)toExecute).Value;
                // A constant that is not a sequence of instances is already the answer; a constant
                // sequence of instances falls through to the projection.
                if (!typeof(IEnumerable<GenericTypeInstance>).IsAssignableFrom(target.GetType()))
                {
                    return target;
                }
            }

            if (toExecute.NodeType == ExpressionType.Call)
            {
                MethodCallExpression mce = (MethodCallExpression)toExecute;
                // A call yielding a query of instances is handed to the provider of a query over
                // instances with this type code, which builds the query from the rewritten call.
                if (typeof(IQueryable<GenericTypeInstance>).IsAssignableFrom(mce.Type))
                {
                    target = ge.GenericTypeInstances.Where(gti => gti.GenericType.Code == code).Provider.CreateQuery(mce);
                }
                else if (mce.Type == typeof(GenericTypeInstance))
                {
                    // A single instance is fetched once to learn its id, then queried again by
                    // that id, so the same projection code as for sequences runs on a one-element
                    // query.
                    returnUnique = true;
                    GenericTypeInstance uniqueInstance = (GenericTypeInstance)(ge.GenericTypeInstances.Where(gti => gti.GenericType.Code == code).Provider.Execute(mce));
                    // FirstOrDefault or SingleOrDefault found no instance: the default is the answer.
                    if (uniqueInstance == null)
                    {
                        return null;
                    }
                    Guid genericTypeInstanceId = uniqueInstance.GenericTypeInstanceId;
                    var instancesOfType = ge.GenericTypeInstances.Where(gti => gti.GenericType.Code == code);

                    target = instancesOfType.Where(gti => gti.GenericTypeInstanceId == genericTypeInstanceId);
                }
                else
                {
                    // Any other call, such as one producing a scalar, is compiled into a delegate
                    // and invoked, and its result is returned without projection.
                    return Expression.Lambda(mce).Compile().DynamicInvoke();
                }
            }

            if (typeof(IEnumerable<GenericTypeInstance>).IsAssignableFrom(target.GetType()))
            {
                // Maps a property's CLR type to the GenericAttributeValue column that holds it;
                // GenericObject stands for every reference to another generic object, which is
                // stored as an instance id.
                Dictionary<Type, PropertyInfo> dictColumns = new Dictionary<Type, PropertyInfo>();
                dictColumns.Add(typeof(int), typeof(GenericAttributeValue).GetProperty("IntValue"));
                dictColumns.Add(typeof(Decimal), typeof(GenericAttributeValue).GetProperty("DecimalValue"));
                dictColumns.Add(typeof(DateTime), typeof(GenericAttributeValue).GetProperty("DateTimeValue"));
                dictColumns.Add(typeof(bool), typeof(GenericAttributeValue).GetProperty("BitValue"));
                dictColumns.Add(typeof(string), typeof(GenericAttributeValue).GetProperty("StringValue"));
                dictColumns.Add(typeof(GenericObject), typeof(GenericAttributeValue).GetProperty("GenericTypeInstanceIdValue"));
                dictColumns.Add(typeof(Guid), typeof(GenericAttributeValue).GetProperty("UniqueIdentifierValue"));

                // Keyed by a collection property's type, these give the Select method and the
                // per-value selector used to read that collection; only IEnumerable<int> is added
                // below.
                Dictionary<Type, MethodInfo> dictFuncs = new Dictionary<Type, MethodInfo>();
                Dictionary<Type, Expression> dictFuncsExp = new Dictionary<Type, Expression>();

                Expression<Func<GenericAttributeValue, int>> expInt = gav => gav.IntValue.Value;
                ParameterExpression gavsParam = Expression.Parameter(typeof(IEnumerable<GenericAttributeValue>), "gavs");
                // Finds Enumerable.Select<TSource,TResult>(IEnumerable<TSource>,
                // Func<TSource,TResult>) by its shape, which excludes the overload whose selector
                // also takes an index; Single requires exactly one match, and the method is then
                // closed over GenericAttributeValue and int.
                var exp = Expression.Call(
                    null,
                    typeof(System.Linq.Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(m1 => m1.Name == "Select"
                        && m1.IsGenericMethodDefinition
                        && m1.IsStatic
                        && m1.GetGenericArguments().Count() == 2
                        && m1.GetParameters().Count() == 2
                        && m1.ReturnType == typeof(IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[1])
                        && m1.GetParameters().Select(p1 => p1.ParameterType).SequenceEqual(new Type[] { typeof(IEnumerable<>).MakeGenericType(m1.GetGenericArguments()[0]), typeof(Func<,>).MakeGenericType(m1.GetGenericArguments()[0], m1.GetGenericArguments()[1]) }))
                        .Single().MakeGenericMethod(typeof(GenericAttributeValue), typeof(int)), gavsParam, expInt);

                // The lambda exists only so the closed Select MethodInfo can be taken back out of
                // its body.
                Expression<Func<IEnumerable<GenericAttributeValue>, IEnumerable<int>>> select = Expression.Lambda<Func<IEnumerable<GenericAttributeValue>, IEnumerable<int>>>(exp, gavsParam);

                dictFuncs.Add(typeof(IEnumerable<int>), ((MethodCallExpression)select.Body).Method);
                dictFuncsExp.Add(typeof(IEnumerable<int>), expInt);

                Type tType = TypeSystem.GetElementType(expression.Type);
                // A query whose element type is the non-generic GenericQuery is projected as the
                // provider's own generic type.
                if (tType == typeof(GenericQuery))
                {
                    tType = this._genericType;
                }
                IQueryable<GenericTypeInstance> collGti = (IQueryable<GenericTypeInstance>)target;
                collGti.ToList();

                // The result type needs a public parameterless constructor, which the MemberInit
                // below calls.
                ConstructorInfo ctor = tType.GetConstructor(new Type[0]);

                ParameterExpression gtiParam = Expression.Parameter(typeof(GenericTypeInstance));
                ParameterExpression avParam = Expression.Parameter(typeof(GenericAttributeValue));

                // The sample lambdas are never run; they only yield the Enumerable FirstOrDefault
                // and Where overloads taking a predicate, so the "HQ" literal plays no part in any
                // query.
                MethodInfo firstOrDefaultMethod = ((MethodCallExpression)((Expression<Func<GenericTypeInstance, GenericAttributeValue>>)(gt => gt.AttributeValues.FirstOrDefault(av => av.GenericAttribute.Code == "HQ"))).Body).Method;

                MethodInfo whereMethod = ((MethodCallExpression)((Expression<Func<GenericTypeInstance, IEnumerable<GenericAttributeValue>>>)(gt => gt.AttributeValues.Where(av => av.GenericAttribute.Code == "HQ"))).Body).Method;

                List<MemberBinding> bindings = new List<MemberBinding>();

                TypeDescriptor td = new TypeDescriptor(tType);
                foreach (AttributeDescriptor ad in td.Attributes)
                {
                    // Single requires the property name to match exactly one member of the type.
                    MemberInfo mi = tType.GetMember(ad.PropertyInfo.Name).Single();

                    Expression msb;

                    if (ad.IsCollection)
                    {
                        var exp1 = Expression.Call(
                            null,
                            whereMethod,
                            Expression.Property(gtiParam, "AttributeValues"),
                            Expression.Lambda<Func<GenericAttributeValue, bool>>(
                                Expression.Equal(
                                    Expression.Property(Expression.Property(avParam, "GenericAttribute"), "Code"),
                                    Expression.Constant(ad.Code, typeof(string))
                                ), avParam
                            )
                        );

                        // A collection property becomes gti.AttributeValues.Where(av =>
                        // av.GenericAttribute.Code == code).Select(gav => gav.IntValue.Value), so
                        // each matching attribute value contributes one element.
                        msb = Expression.Call(
                            null,
                            dictFuncs[ad.PropertyType],
                            exp1,
                            dictFuncsExp[ad.PropertyType]
                        );
                    }
                    else
                    {
                        // A single-valued property reads the first attribute value with the
                        // descriptor's code; for code "Q" and type int the expression is
                        // gti.AttributeValues.FirstOrDefault(av => av.GenericAttribute.Code ==
                        // "Q").IntValue.
                        var exp1 = Expression.Call(
                            null,
                            firstOrDefaultMethod,
                            Expression.Property(gtiParam, "AttributeValues"),
                            Expression.Lambda<Func<GenericAttributeValue, bool>>(
                                Expression.Equal(
                                    Expression.Property(Expression.Property(avParam, "GenericAttribute"), "Code"),
                                    Expression.Constant(ad.Code, typeof(string))
                                ), avParam
                            )
                        );

                        // A reference to another generic object is read from the GenericObject column.
                        bool isReference = typeof(GenericObject).IsAssignableFrom(ad.PropertyType);
                        var exp2 = Expression.Property(exp1, dictColumns[isReference ? typeof(GenericObject) : ad.PropertyType].Name);
                        // A nullable column is unwrapped with Value so the expression matches a
                        // non-nullable property, for example int? IntValue becomes int.
                        if (exp2.Type.IsGenericType && exp2.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            msb = Expression.Property(exp2, "Value");
                        }
                        else
                        {
                            msb = exp2;
                        }
                        // The stored instance id becomes an object of the property's type with that Id,
                        // and a row without an id a null reference.
                        if (isReference)
                        {
                            // The null test reads exp2 while the Id binding reads msb, so for a
                            // nullable column Value is read only when an id is present.
                            msb = Expression.Condition(
                                Expression.Equal(exp2, Expression.Constant(null, exp2.Type)),
                                Expression.Constant(null, ad.PropertyType),
                                Expression.MemberInit(Expression.New(ad.PropertyType), Expression.Bind(ad.PropertyType.GetProperty("Id"), msb)));
                        }
                    }
                    MemberAssignment ma = Expression.Bind(mi, msb);
                    bindings.Add(ma);
                }

                // The instance's id and timestamps are copied into members that are looked up by
                // name on the constructed type.
                bindings.Add(Expression.Bind(ctor.DeclaringType.GetMember("Id").First(), Expression.Property(gtiParam, "GenericTypeInstanceId")));
                bindings.Add(Expression.Bind(ctor.DeclaringType.GetMember("CreationDate").First(), Expression.Property(gtiParam, "CreationDate")));
                bindings.Add(Expression.Bind(ctor.DeclaringType.GetMember("LastModificationDate").First(), Expression.Property(gtiParam, "LastModificationDate")));

                MemberInitExpression mie = Expression.MemberInit(Expression.New(ctor), bindings.ToArray());
                // Typed as returning GenericObject so one lambda shape fits every generic type;
                // the body still creates tType.
                Expression<Func<GenericTypeInstance, GenericObject>> projection = Expression.Lambda<Func<GenericTypeInstance, GenericObject>>(mie, gtiParam);

                if (returnUnique)
                {
                    // The instance query was filtered by a single id, so First returns the one
                    // projected object.
                    return collGti.Select(projection).First();
                }
                else
                {
                    // Otherwise the projection is returned as a query and runs when the caller
                    // enumerates it.
                    return collGti.Select(projection);
                }
            }

            throw new NotSupportedException();
        }
    }
}
