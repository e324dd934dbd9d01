using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrossPlatformRuntime.DataStore
{
    /// <summary>
    /// The default service class for fetching data from the database.
    /// </summary>
    /// <typeparam name="TObject">The type of the object.</typeparam>
    public abstract class BaseDataService<TObject> : IDataService<TObject>, IDisposable
    where TObject : GeneratedObject, new()
    {
        internal readonly IDataLayer dataLayer;
        protected readonly TableData tableData;

        internal BaseDataService(IDataLayer dataLayer, string tableName)
        {
            // The schema version of TObject selects the current table that this service reads and
            // writes.
            var schemaVersion = GeneratedObject.GetSchemaVersion<TObject>();
            this.dataLayer = dataLayer;
            this.tableData = new TableData(tableName, schemaVersion);
        }

        public void Dispose()
        {
            // The service owns the data layer it was given, and disposing the service disposes
            // that layer.
            dataLayer.Dispose();
        }

        /// <summary>
        /// Performs an upgrade from an old database version to the current version
        /// of the entity stored in this repository.
        /// </summary>
        /// <param name="oldTableName">The name of the table to upgrade.</param>
        /// <param name="converter">A function which converts an entity from an old
        /// schema to the latest schema.</param>
        /// <returns>A task which completes when the upgrade is done.</returns>
        public async Task UpgradeAsync(TableData oldTableName, UpgradeConverter<TObject> converter)
        {
            // Each page is converted and saved before the next is read, so at most this many old
            // and converted entities are held in memory at once.
            const int entitiesPerPage = 5000; // keep this as the max number managed for memory
            const int readPageSize = entitiesPerPage;
            int pageNumber = 1;

            // copy everything to the current active table
            using (var transaction = await GetTransaction())
            {
                var morePages = true;
                while (morePages)
                {
                    var entities = new List<TObject>();
                    var page = await transaction
                        .ReadDynamicPageAsync(oldTableName, pageNumber, readPageSize);
                    var results = page.Item1;
                    var typeConverter = page.Item2;
                    foreach (var value in results)
                    {
                        entities.Add(converter(value, typeConverter));
                    }

                    // LogicalKey makes an entity without an ID update the current-table row that
                    // has the same logical key, instead of adding a second row.
                    await SaveInTransactionAsync(transaction, entities.ToArray(), SaveIdentificationMethod.LogicalKey);

                    // A page shorter than the page size ends the loop. When the old table holds an
                    // exact multiple of 5000 rows, one more empty page is read and an empty array
                    // is saved.
                    if (page.Item1.Count() < entitiesPerPage)
                        morePages = false;

                    pageNumber++;
                }

                // There is a single commit after all pages, so every page is copied in one
                // transaction.
                await transaction.CommitAsync();
            }

            // drop the old table
            using (var transaction = await GetTransaction())
            {
                await transaction.DeleteTableAsync(oldTableName);
                await transaction.CommitAsync();
            }
        }
        
        /// <summary>
        /// Performs an upgrade from an old database version to the current version
        /// of the entity stored in this repository.
        /// </summary>
        /// <param name="fromVersion">The old version from which to migrate.</param>
        /// <param name="converter">A function which converts an entity from an old
        /// schema to the latest schema.</param>
        /// <returns>A task which completes when the upgrade is done.</returns>
        public Task UpgradeAsync(uint fromVersion, UpgradeConverter<TObject> converter)
        {
            // The old table has the same name but carries the older schema version.
            return UpgradeAsync(new TableData(tableData.Name, fromVersion), converter);
        }

        /// <summary>
        /// Deletes entities from the database.
        /// </summary>
        /// <param name="filter">A filter specifying which entities to delete.</param>
        public async Task<int> DeleteAsync(Filter[] filter)
        {
            using (var transaction = await GetTransaction())
            {
                var res = await transaction.DeleteAsync<TObject>(tableData, filter);
                await transaction.CommitAsync();
                return res;
            }
        }

        /// <summary>
        /// Reads entities from the database page by page.
        /// </summary>
        /// <param name="fields">The columns to read from the entity. Only these columns are guaranteed to be read.</param>
        /// <param name="filter">Indicates which entities to read.</param>
        /// <param name="sort">Indicates how to sort the entities from the database.</param>
        /// <param name="pageNumber">The page number to read, starting from 1.</param>
        /// <param name="pageSize">The size of each page.</param>
        /// <returns>An array of entities as specified by the pageNumber and pageSize.</returns>
        public async Task<ReadResult<TObject>> ReadAsync(Column[] fields, Filter[] filter, Sort[] sort, int pageNumber, int pageSize)
        {
            // The transaction is started here so that opening it overlaps with preparing the
            // columns.
            var transactionTask = GetTransaction();

            filter = filter ?? new Filter[0];
            filter = filter.Where(f => SupportsColumn(f.Column)).ToArray();

            // With no sort given, rows are ordered by ID so that paging is deterministic.
            if (sort.IsNullOrEmpty())
            {
                sort = new[] { new Sort(GeneratedObjectColumns.ID, true) };
            }

            sort = sort.Where(s => SupportsColumn(s.Column)).ToArray();

            var colList = new List<Column>(fields ?? new Column[0]);
            colList = colList.Where(c => SupportsColumn(c))
                .Distinct(new Column.Comparer())
                .ToList();

            // If none of the requested fields apply to TObject, every column is read.
            if (colList.Count == 0)
            {
                colList.AddRange(Column.GetColumns<TObject>());
            }
            else
            {
                // Non-nullable columns are always added, so they are filled even when not
                // requested.
                colList.AddRange(Column.GetColumns<TObject>().Where(column => !TypeHelper.IsNullable(column.DataType)));
            }

            // The appended columns can repeat requested ones, so the list is filtered and
            // de-duplicated again.
            fields = colList.Where(c => SupportsColumn(c))
                            .Distinct(new Column.Comparer())
                            .ToArray();

            using (var transaction = await transactionTask)
            {
                var results = await transaction.ReadPageAsync<TObject>(tableData, fields, filter, sort, pageNumber, pageSize);
                // The count uses the same filter but no paging, so it is the total number of
                // matches, not the page length.
                var count = await transaction.GetCountAsync<TObject>(tableData, filter);

                return new ReadResult<TObject>(results, count);
            }
        }

        public async Task SaveAsync(TObject[] entities, SaveIdentificationMethod method)
        {
            // A null array, or any null element, makes the call save nothing.
            if (entities != null && entities.All(x => x != null))
            {
                using (var transaction = await GetTransaction())
                {
                    await SaveInTransactionAsync(transaction, entities, method);
                    await transaction.CommitAsync();
                }
            }
        }

        private async Task SaveInTransactionAsync(IDataLayerTransaction transaction, TObject[] entities, SaveIdentificationMethod method)
        {
            foreach (var entity in entities)
            {
                Guard.ArgumentNotNull(entity, "entity");
                var id = (method == SaveIdentificationMethod.LogicalKey) ? (await GetEntityLocalIdByLogicalKey(transaction, entity)) : entity.ID;

                // Only a positive ID counts as an existing row. Zero or a negative ID inserts.
                var existing = id > 0;

                if (existing)
                {
                    // must update all columns because it could be coming from replication sync
                    await transaction.UpdateAsync<TObject>(tableData, entity.Columns.Where(c => !c.PseudoEquals(GeneratedObjectColumns.ID)).Select(c => new UpdateFieldValue(c, c.GetValue(entity))).ToArray(), new[] { new Filter(GeneratedObjectColumns.ID, Operator.Equal, new object[] { id }) });
                }
                else
                {
                    await transaction.InsertReplaceAsync(tableData, new[] { entity });
                    id = entity.ID;
                }

                // The hook runs inside the transaction, before the caller commits.
                OnItemSaved(entity, !existing);
            }
        }

        public async Task<int> UpdateAsync(Filter[] filter, UpdateFieldValue[] updateFieldValues)
        {
            // Unsupported fields are dropped. Two values for the same column make ToDictionary
            // throw ArgumentException.
            updateFieldValues = (updateFieldValues ?? new UpdateFieldValue[0]).Where(ufv => SupportsColumn(ufv.Field)).ToDictionary(ufv => ufv.Field, new Column.Comparer()).Values.ToArray();
            using (var transaction = await GetTransaction())
            {
                var count = await transaction.UpdateAsync<TObject>(tableData, updateFieldValues, filter);
                await transaction.CommitAsync();
                return count;
            }
        }
        
        internal virtual Task<IDataLayerTransaction> GetTransaction()
        {
            return dataLayer.BeginTransactionAsync(tableData);
        }

        protected virtual void OnItemSaved(TObject entity, bool isNewItem) { }

        /// <summary>
        /// When an instance is given, its runtime type is checked, so columns of a subclass are
        /// accepted.
        /// </summary>
        protected virtual bool SupportsColumn(Column c, TObject instance = default(TObject))
        {
            if (instance != null)
            {
                return c.OperatesOn(instance.GetType());
            }
            return c.OperatesOn<TObject>();
        }

        private async Task<int> GetEntityLocalIdByLogicalKey(IDataLayerTransaction transaction, TObject entity)
        {
            var logicalKeyComponents = entity.Columns.Where(x => x.IsLogicalKeyComponent).ToArray();

            // The logical key is looked up only when the entity has no ID and its type has logical
            // key columns.
            if (entity.ID <= 0 && logicalKeyComponents.Length > 0)
            {
                var filters = logicalKeyComponents.Select(c => Filter.Equal(c, c.GetValue(entity))).ToArray();

                if (filters.Length == logicalKeyComponents.Length)
                {
                    // Only the ID of the first match is needed.
                    var results = await transaction.ReadPageAsync<TObject>(tableData, new Column[] { GeneratedObjectColumns.ID }, filters, null, 1, 1);

                    if (results.Length == 1)
                    {
                        return results[0].ID;
                    }
                }
            }

            // With no match, the entity's own ID is returned, which leads to an insert when that
            // ID is not positive.
            return entity.ID;
        }
    }
}
