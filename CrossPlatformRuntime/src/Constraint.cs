namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Constraints allow you to assign certain restraints on a physical database column. You may want to use
    /// these if your column should not be edited after the first time it is inserted. Constraints serve
    /// as a typesafe metadata for your schema and can be used to tailor your user interface.
    /// </summary>
    public class Constraint
    {
        /// <summary>
        /// Only this assembly can create constraints. Immutable and ReadOnly start as false from
        /// the bool default, so a new constraint allows null values and allows merging.
        /// </summary>
        internal Constraint()
        {
            Required = false;
            MergeEditable = true;
        }

        /// <summary>
        /// This constraint indicates the column may not have a null value
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        /// This constraint indiciates the column should not be modifable when an object is updated in the data layer
        /// </summary>
        public bool Immutable { get; set; }

        /// <summary>
        /// This constraint indicates the column should be mergable; if this is set to false and a merge is
        /// attempted with a remote result, the conflict resolver will be used to determine how to resolve the
        /// conflict after the column has been reset to its remote value.
        /// </summary>
        public bool MergeEditable { get; set; }

        /// <summary>
        /// This constraint indicates the column should not be editable by any consumer of the API.
        /// </summary>
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// The bounds can only be set inside this assembly. A null bound means no limit in that
    /// direction.
    /// </summary>
    public sealed class StringConstraint : Constraint
    {
        /// <summary>
        /// The minimum character length of the string if set, null if not set.
        /// </summary>
        public int? MinLength { get; internal set; }
        /// <summary>
        /// The maximum character length of the string if set, null if not set.
        /// </summary>
        public int? MaxLength { get; internal set; }
    }
}
