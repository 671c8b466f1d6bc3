/*
 * Provides the LINQ query roots for generic objects: a non-generic query whose element type is
 * chosen at runtime, and a typed GenericQuery<T>. Each holds a provider and an expression tree.
 * The root constructors make the expression a constant pointing at the query itself, which
 * GenericVisitor later swaps for the real source. Enumerating passes the stored expression to the
 * provider's Execute and enumerates whatever comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Melreza.Common.Generic.Runtime
{
    public class GenericQuery : IOrderedQueryable
    {

        IQueryProvider _provider;
        Expression _expression;
        Type _genericType { get; set; }
        /// <summary>
        /// The element type must have GenericObject as its direct base class; an indirect subclass
        /// is rejected with ArgumentException.
        /// </summary>
        public GenericQuery(IQueryProvider provider, Expression expression,Type genericType)
        {
            if (genericType.BaseType != typeof(GenericObject))
                throw new ArgumentException("genericType must inherit GenericObject");
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            _genericType = genericType;
            _provider = provider;
            _expression = expression;

        }

        public GenericQuery(IQueryProvider provider, Type genericType)
        {
            _genericType = genericType;
            if (genericType.BaseType != typeof(GenericObject))
                throw new ArgumentException("genericType must inherit GenericObject");

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            _provider = provider;

        
            // A root query's expression is a constant holding the query itself, so operators built
            // on top of it keep this object at the leaf of the tree.
            _expression = Expression.Constant(this);
        }

        Type IQueryable.ElementType
        {
            get { return _genericType; }
        }

        Expression IQueryable.Expression
        {
            get { return _expression; }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return _provider; }
        }

        /// <summary>
        /// Execute's result is cast to IQueryable before enumeration, so the provider must return a
        /// queryable here.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return ((IQueryable)_provider.Execute(_expression)).GetEnumerator();
        }
       

    }

    public class GenericQuery<T> : IOrderedQueryable<T>
    {
        IQueryProvider _provider;
        Expression _expression;

        /// <summary>
        /// This is the root constructor: as in the non-generic class, the expression is a constant
        /// wrapping this instance.
        /// </summary>
        public GenericQuery(IQueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            _provider = provider;
            _expression = Expression.Constant(this);
        }

        public GenericQuery(IQueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // A derived query's expression must produce something assignable to IQueryable<T>. A
            // Where call over IQueryable<T> passes this check, while a scalar result such as Count
            // does not.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            _provider = provider;
            _expression = expression;
        }

        Expression IQueryable.Expression
        {
            get { return _expression; }
        }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return _provider; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            var f = _provider.Execute(_expression);
            // When T derives directly from GenericObject, the provider's result is read as
            // GenericObject items and each one is cast to T through object. Otherwise the result
            // must already enumerate T.
            if (typeof(T).BaseType == typeof (GenericObject))
            {
                return ((IEnumerable<GenericObject>) f).Select<GenericObject, T>(genericObject => (T) (object) genericObject).GetEnumerator();

            }
            return ((IEnumerable<T>) f).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_provider.Execute(_expression)).GetEnumerator();
        }
    }

}
