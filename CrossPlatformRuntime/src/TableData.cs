namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// Names a table: its name and schema version, or a store name that overrides both.
    /// </summary>
    public class TableData
    {
        public TableData(string name, uint version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }
        public uint Version { get; private set; }
        public string StoreNameOverride { get; set; }
    }
}
