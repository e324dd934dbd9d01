namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Set the sorting columns for a query
    /// </summary>
    public class Sort
    {
        /// <summary>
        /// Initializes a sorting module for a query
        /// </summary>
        /// <param name="column">The column in which to sort</param>
        /// <param name="ascending">Pass 'true' if the column should be sorted ascending or false if it should be sorted descending</param>
        public Sort(Column column, bool ascending)
        {
            // One Sort covers a single column, so ordering by several columns takes several Sort
            // instances. The column is stored as given, with no null check.
            Column = column;
            IsAscending = ascending;
        }

        /// <summary>
        /// Specifies the column in which to sort
        /// </summary>
        public Column Column { get; private set; }

        /// <summary>
        /// Specifies the direction the column should be sorted:
        /// true for ascending, false for descending
        /// </summary>
        public bool IsAscending { get; private set; }
    }
}
