/*
 * Defines the public operations for one entity type: paged reads, saves by ID or logical key,
 * filtered updates and deletes that return counts, and upgrades from an older table or schema
 * version.
 */
using System.Threading.Tasks;

namespace CrossPlatformRuntime.DataStore
{
    public interface IDataService<TObject> where TObject : GeneratedObject, new()
    {
        Task UpgradeAsync(TableData oldTableName, UpgradeConverter<TObject> converter);
        Task UpgradeAsync(uint fromVersion, UpgradeConverter<TObject> converter);
        Task<int> DeleteAsync(Filter[] filter);
        Task<ReadResult<TObject>> ReadAsync(Column[] fields, Filter[] filter, Sort[] sort, int pageNumber, int pageSize);
        Task SaveAsync(TObject[] entities, SaveIdentificationMethod method);
        Task<int> UpdateAsync(Filter[] filter, UpdateFieldValue[] updateFieldValues);
    }
}
