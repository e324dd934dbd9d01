namespace CrossPlatformRuntime.DataStore.Sqlite
{
    /// <summary>
    /// Provides a SQLite backed DataService for typed DataObject through the underlying DataStore.
    /// </summary>
    /// <typeparam name="TObject">The type of data object stored by the service.</typeparam>
    public class BaseSQLiteDataService<TObject> : BaseDataService<TObject> where TObject : GeneratedObject, new()
    {
        /// <summary>
        /// Initializes the BaseSQLiteDataService with the file path for the database.
        /// </summary>
        /// <param name="databasePath">The path to the database in which the table will be stored.</param>
        public BaseSQLiteDataService(string databasePath)
            : this(databasePath, typeof(TObject).Name)
        {
        }

        /// <summary>
        /// Initializes the BaseSQLiteDataService with the file path for the database and the table name to override
        /// the defined table name in the attribute.
        /// </summary>
        /// <param name="databasePath">The path to the database in which the table will be stored.</param>
        /// <param name="tableName">The name of the table in the database.</param>
        public BaseSQLiteDataService(string databasePath, string tableName)
            : base(new SQLiteDataLayer<TObject>(databasePath), tableName)
        {
        }
    }
}
