/*
 * Sorts objects of one runtime type by a property chosen by name, wherever a non-generic IComparer
 * is accepted. The constructor fixes the type and builds the first sort through SetSort. Each
 * later SetSort call replaces the compiled delegate, and Compare only invokes it. GenerateCompare
 * builds an expression tree that casts both arguments to the type, reads the property from each
 * and calls the property type's own CompareTo (for a nullable one, that of its value); a null
 * sorts before any value. It compiles that tree once, so sorting does no per-call reflection.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;

namespace BraneTro.Utils
{
    /// <summary>
    /// The expression comparer.
    /// </summary>
    public class ExpressionComparer : IComparer
    {
        /// <summary>
        /// The m_type.
        /// </summary>
        private readonly Type m_type;

        /// <summary>
        /// The m_compare func.
        /// </summary>
        private Func<object, object, int> m_compareFunc;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionComparer"/> class.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="defPropertyName">
        /// The def property name.
        /// </param>
        /// <param name="direction">
        /// The direction.
        /// </param>
        public ExpressionComparer(Type type, string defPropertyName, ListSortDirection? direction)
        {
            // m_type is assigned before SetSort because GenerateCompare casts both arguments to
            // it, and Expression.Convert rejects a null type.
            m_type = type;
            SetSort(defPropertyName, direction);
        }

        /// <summary>
        /// The set sort.
        /// </summary>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="direction">
        /// The direction.
        /// </param>
        public void SetSort(string propertyName, ListSortDirection? direction)
        {
            // The field changes only after GenerateCompare returns, so a name that fails to
            // resolve throws here and leaves the previous sort in effect.
            m_compareFunc = GenerateCompare(propertyName, direction);
        }

        /// <summary>
        /// The generate compare.
        /// </summary>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="direction">
        /// The direction.
        /// </param>
        /// <returns>
        /// The System.Func`3[T -> System.Object,T -> System.Object,T -> System.Int32].
        /// </returns>
        private Func<object, object, int> GenerateCompare(string propertyName, ListSortDirection? direction)
        {
            ParameterExpression parameterExpressionX = Expression.Parameter(typeof(object), "x");
            ParameterExpression parameterExpressionY = Expression.Parameter(typeof(object), "y");

            // At compare time an argument of an unrelated type throws InvalidCastException. A null
            // argument fails when its property is read or when it is unboxed to a value type.
            UnaryExpression parameterCastX = Expression.Convert(parameterExpressionX, m_type);
            UnaryExpression parameterCastY = Expression.Convert(parameterExpressionY, m_type);

            // Expression.Property throws ArgumentException when m_type has no property of this
            // name, so a misspelled name fails when the sort is set rather than during sorting.
            MemberExpression propX = Expression.Property(parameterCastX, propertyName);
            MemberExpression propY = Expression.Property(parameterCastY, propertyName);

            Type propertyType = propX.Type;
            // A nullable property has no CompareTo of its own, so its Value is compared.
            Expression keyX = IsNullable(propertyType) ? Expression.Property(propX, "Value") : (Expression)propX;
            Expression keyY = IsNullable(propertyType) ? Expression.Property(propY, "Value") : (Expression)propY;
            // Picks the CompareTo overload that takes the key's own type, e.g.
            // int.CompareTo(int) for an int or int? property, which avoids boxing. If no such
            // overload exists, this is null and Expression.Call throws.
            var compare = keyX.Type.GetMethod("CompareTo", new[] { keyX.Type });
            // Only Ascending keeps x as the receiver; Descending and a null direction both swap
            // the operands. So comparing 3 with 5 gives -1 for ascending and 1 otherwise.
            Expression value = direction == ListSortDirection.Ascending
                                   ? Expression.Call(keyX, compare, keyY)
                                   : Expression.Call(keyY, compare, keyX);
            if (IsNullable(propertyType) || !propertyType.IsValueType)
            {
                // A nullable's HasValue, for a reference type a non-null value; CompareTo is
                // called only when both sides have one.
                Expression hasValueX = IsNullable(propertyType) ? Expression.Property(propX, "HasValue") : (Expression)Expression.ReferenceNotEqual(propX, Expression.Constant(null));
                Expression hasValueY = IsNullable(propertyType) ? Expression.Property(propY, "HasValue") : (Expression)Expression.ReferenceNotEqual(propY, Expression.Constant(null));
                BinaryExpression bothHasValue = Expression.And(hasValueX, hasValueY);

                // Otherwise the two flags are compared in the same direction, so a null sorts
                // before any value when ascending, and two nulls are equal.
                var compareFlags = typeof(bool).GetMethod("CompareTo", new[] { typeof(bool) });
                Expression nullOrder = direction == ListSortDirection.Ascending
                                           ? Expression.Call(hasValueX, compareFlags, hasValueY)
                                           : Expression.Call(hasValueY, compareFlags, hasValueX);
                value = Expression.Condition(bothHasValue, value, nullOrder);
            }
            Expression<Func<object, object, int>> func =
                Expression.Lambda<Func<object, object, int>>(value, parameterExpressionX, parameterExpressionY);
            return func.Compile();
        }

        /// <summary>
        /// The is nullable.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private bool IsNullable(Type type)
        {
            // True only for a closed Nullable<T> such as int?, never for a reference type like
            // string.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        #region IComparer Members

        /// <summary>
        /// The compare.
        /// </summary>
        /// <param name="x">
        /// The x.
        /// </param>
        /// <param name="y">
        /// The y.
        /// </param>
        /// <returns>
        /// The System.Int32.
        /// </returns>
        public int Compare(object x, object y)
        {
            return m_compareFunc(x, y);
        }

        #endregion
    }
}
