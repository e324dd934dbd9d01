using System;

namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Use this attribute to declare the current schema version of a data object. Incrementing the version number will allow CrossPlatformRuntime
    /// to maintain current data across schema changes, even if the base Sqlite database doesn't support it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class SchemaVersionAttribute : Attribute
    {
        /// <summary>
        /// Defines a new schema version attribute. The schema version MUST be incremented by one
        /// with each change to the data column layout.
        /// </summary>
        /// <param name="version">The version of the current type's schema.</param>
        public SchemaVersionAttribute(uint version)
        {
            // Version is unsigned, so this check only rejects 0. With Inherited = false, each
            // derived data object class has to declare its own version.
            if (version < 1)
                throw new Exception("Version must start at 1");

            Version = version;
        }

        /// <summary>
        /// The version number for the current schema of a data object.
        /// </summary>
        public uint Version { get; private set; }
    }
}
