using System;

namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// The base of every data object type stored by a data service. A subclass adds its own
    /// columns to <see cref="Columns"/>.
    /// </summary>
    public abstract class GeneratedObject
    {
        public int ID { get; set; }

        public virtual Column[] Columns
        {
            get { return new Column[] { GeneratedObjectColumns.ID }; }
        }

        /// <summary>
        /// The version declared by T's <see cref="SchemaVersionAttribute"/>, or 1 without one.
        /// </summary>
        public static uint GetSchemaVersion<T>() where T : GeneratedObject
        {
            var attribute = (SchemaVersionAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(SchemaVersionAttribute));
            return attribute == null ? 1 : attribute.Version;
        }
    }

    public static class GeneratedObjectColumns
    {
        public static readonly Column<GeneratedObject> ID = new Column<GeneratedObject>(
            "ID", typeof(int), new Constraint(), o => o.ID, (o, value) => o.ID = (int)value);
    }
}
