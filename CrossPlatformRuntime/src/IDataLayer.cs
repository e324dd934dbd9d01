/*
 * Sets out the internal storage contract. A data layer opens a transaction for a table, and that
 * transaction reads pages, counts, inserts or replaces, updates and deletes entities of the table
 * until CommitAsync is called. The entity methods take the filters, sorts and columns used by the
 * public data service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore.Serialization;

namespace CrossPlatformRuntime.DataStore
{
    internal interface IDataLayer : IDisposable
    {
        Task<IDataLayerTransaction> BeginTransactionAsync(TableData tableName);
    }

    internal interface IDataLayerTransaction : IDisposable
    {
        Task DeleteTableAsync(TableData tableInfo);
        /// <summary>
        /// Returns raw rows keyed by column name, together with a converter, which is the shape an
        /// UpgradeConverter takes.
        /// </summary>
        Task<Tuple<Dictionary<string, object>[], TypeConverter>> ReadDynamicPageAsync(TableData tableInfo, int pageNumber, int pageSize);
        Task<T[]> ReadPageAsync<T>(TableData tableInfo, Column[] fields, Filter[] filter, Sort[] sort, int pageNumber, int pageSize) where T : GeneratedObject, new();
        Task<int> GetCountAsync<T>(TableData tableInfo, Filter[] filter) where T : GeneratedObject, new();
        Task InsertReplaceAsync<T>(TableData tableInfo, T[] entities) where T : GeneratedObject, new();
        Task<int> UpdateAsync<T>(TableData tableInfo, UpdateFieldValue[] updates, Filter[] filter) where T : GeneratedObject, new();
        Task<int> DeleteAsync<T>(TableData tableInfo, Filter[] filter) where T : GeneratedObject, new();
        Task CommitAsync();
    }
}
