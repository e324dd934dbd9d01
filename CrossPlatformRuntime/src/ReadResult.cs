namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// One page of entities and the total count of entities that match the filter.
    /// </summary>
    public class ReadResult<T>
    {
        public ReadResult(T[] results, int totalCount)
        {
            Results = results;
            TotalCount = totalCount;
        }

        public T[] Results { get; private set; }
        public int TotalCount { get; private set; }
    }
}
