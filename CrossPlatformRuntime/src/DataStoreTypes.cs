using System;
using System.Collections.Generic;
using CrossPlatformRuntime.DataStore.Serialization;

namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Turns one row of an older table, keyed by column name, into an entity of the current schema.
    /// </summary>
    public delegate T UpgradeConverter<T>(Dictionary<string, object> values, TypeConverter typeConverter);

    public delegate object GetValueCallback<in T>(T obj);

    public delegate void SetValueCallback<in T>(T obj, object value);

    /// <summary>
    /// How a save finds the row it replaces: by the entity's ID, or by its logical key when it has
    /// no ID.
    /// </summary>
    public enum SaveIdentificationMethod
    {
        ID,
        LogicalKey
    }

    public enum Operator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanEqual,
        LessThan,
        LessThanEqual,
        In,
        NotIn,
        Contains,
        ContainsIgnoreCase,
        DoesNotContain,
        DoesNotContainIgnoreCase
    }

    public class UpdateFieldValue
    {
        public UpdateFieldValue(Column field, object value)
        {
            Field = field;
            Value = value;
        }

        public Column Field { get; private set; }
        public object Value { get; private set; }
    }

    public static class TypeHelper
    {
        public static bool IsNullable(Type type)
        {
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }
    }

    public static class Guard
    {
        public static void ArgumentNotNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    public static class ArrayExtensions
    {
        public static bool IsNullOrEmpty<T>(this T[] array)
        {
            return array == null || array.Length == 0;
        }
    }
}

namespace CrossPlatformRuntime.DataStore.Serialization
{
    /// <summary>
    /// Turns a raw value read from the store into the given CLR type.
    /// </summary>
    public delegate object TypeConverter(object value, Type targetType);
}
