/*
 * Filter pairs a Column with a comparison Operator and an array of operand values. Each static
 * factory builds the filter for one operator: single-operand factories wrap their value in a
 * one-element array, and In/NotIn box every element of the given array. Values is set only in the
 * constructor and is never null. Nothing here checks that the column is non-null or that the value
 * count suits the operator.
 */
using System.Collections.Generic;
using System.Linq;

namespace CrossPlatformRuntime.DataStore
{
    public class Filter
    {
        public Filter(Column column, Operator @operator, object[] values)
        {
            Column = column;
            Operator = @operator;
            // A null values array is replaced with an empty one, so consumers can enumerate Values
            // without a null check.
            Values = values ?? new object[0];
        }

        public Column Column { get; private set; }
        public Operator Operator { get; private set; }
        public IEnumerable<object> Values { get; private set; }

        /// <summary>
        /// Equal(col, 5) gives Values of {5}; a null value still gives a one-element array holding
        /// null, not an empty one.
        /// </summary>
        public static Filter Equal<T>(Column column, T value)
        {
            return new Filter(column, Operator.Equal, new object[] { value });
        }

        public static Filter NotEqual<T>(Column column, T value)
        {
            return new Filter(column, Operator.NotEqual, new object[] { value });
        }

        public static Filter GreaterThan<T>(Column column, T value)
        {
            return new Filter(column, Operator.GreaterThan, new object[] { value });
        }

        public static Filter GreaterThanEqual<T>(Column column, T value)
        {
            return new Filter(column, Operator.GreaterThanEqual, new object[] { value });
        }

        public static Filter LessThan<T>(Column column, T value)
        {
            return new Filter(column, Operator.LessThan, new object[] { value });
        }

        public static Filter LessThanEqual<T>(Column column, T value)
        {
            return new Filter(column, Operator.LessThanEqual, new object[] { value });
        }

        /// <summary>
        /// Each element is boxed into a new object array, so In(col, new[] {1, 2, 3}) gives three
        /// values and an empty array gives none; a null array makes Cast throw
        /// ArgumentNullException before the constructor's null fallback is reached.
        /// </summary>
        public static Filter In<T>(Column column, T[] values)
        {
            return new Filter(column, Operator.In, values.Cast<object>().ToArray());
        }

        public static Filter NotIn<T>(Column column, T[] values)
        {
            return new Filter(column, Operator.NotIn, values.Cast<object>().ToArray());
        }

        /// <summary>
        /// The substring is the only value; case sensitivity and negation come solely from the
        /// operator chosen.
        /// </summary>
        public static Filter Contains(Column column, string value)
        {
            return new Filter(column, Operator.Contains, new object[] { value });
        }

        public static Filter ContainsIgnoreCase(Column column, string value)
        {
            return new Filter(column, Operator.ContainsIgnoreCase, new object[] { value });
        }

        public static Filter DoesNotContain(Column column, string value)
        {
            return new Filter(column, Operator.DoesNotContain, new object[] { value });
        }

        public static Filter DoesNotContainIgnoreCase(Column column, string value)
        {
            return new Filter(column, Operator.DoesNotContainIgnoreCase, new object[] { value });
        }
    }
}
