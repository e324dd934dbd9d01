/*
 * SQLiteDataLayer keeps one open SQLite connection for each layer and a one-slot semaphore that
 * serializes all use of it. BeginTransactionAsync takes the slot and, if the table key is absent,
 * creates the TObject table in a separately committed transaction. It then returns a transaction
 * that holds the slot until that transaction's release callback runs, and any failure releases the
 * slot before rethrowing. Dispose takes the same slot, so it waits for an outstanding transaction
 * to give it back before closing the connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore.Sqlite.Interop;

namespace CrossPlatformRuntime.DataStore.Sqlite
{
    internal class SQLiteDataLayer<TObject> : IDataLayer where TObject : GeneratedObject, new()
    {
        private readonly string fileName;
        private readonly SemaphoreSlim syncRoot;

        private SQLiteConnection connection;
        private bool isDisposed;

        public SQLiteDataLayer(string fileName)
        {
            // Initial and maximum counts of 1 make this a mutex that can be awaited, which a lock
            // statement cannot span.
            syncRoot = new SemaphoreSlim(1, 1);
            this.fileName = fileName;

            isDisposed = false;

            connection = new SQLiteConnection(fileName);
            connection.Open();
            // Timeout after 2 minutes if there is still data being synchronized instead of returning busy
            connection.BusyTimeout = 120000;
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                syncRoot.Wait();
                try
                {
                    // Check again in case the layer was disposed while
                    // we waited on the sync root.
                    if (connection != null)
                    {
                        connection.Dispose();
                        connection = null;
                    }

                    isDisposed = true;
                }
                finally
                {
                    syncRoot.Release();
                }
            }
        }

        public Task<IDataLayerTransaction> BeginTransactionAsync(TableData tableName)
        {
            return Task.Run(async () =>
            {
                await syncRoot.WaitAsync();

                // Disposal is checked only after the slot is acquired, so a layer disposed during
                // the wait is caught; the slot is released first because no transaction will take
                // ownership of it.
                if (isDisposed)
                {
                    syncRoot.Release();
                    throw new ObjectDisposedException("SQLiteDataLayer");
                }

                try
                {
                    if (!SQLiteDataLayerTransaction.HasTable(SQLiteDataLayerTransaction.GetTableKey(this.connection, tableName, TableNameFormatter)))
                    {
                        // This setup transaction gets a no-op release callback because the slot
                        // stays held by this call and passes to the transaction returned below.
                        using (var transaction = new SQLiteDataLayerTransaction(this.connection, this.connection.BeginTransaction(), TableNameFormatter, () => { }))
                        {
                            transaction.CreateTable<TObject>(tableName);
                            await transaction.CommitAsync();
                        }
                    }

                    var innerTransaction = this.connection.BeginTransaction();
                    // The callback hands ownership of the held slot to the caller's transaction;
                    // neither another transaction nor Dispose can proceed until it runs.
                    return (IDataLayerTransaction)new SQLiteDataLayerTransaction(this.connection, innerTransaction, TableNameFormatter, () => syncRoot.Release());
                }
                catch
                {
                    // As above, a failure gives the slot back before it is thrown.
                    syncRoot.Release();
                    throw;
                }
            });
        }

        /// <summary>
        /// Name "Person" with Version 3 and no override gives "Personv3"; a non-empty
        /// StoreNameOverride is used verbatim, ignoring the version.
        /// </summary>
        private static String TableNameFormatter(TableData data)
        {
            if (String.IsNullOrEmpty(data.StoreNameOverride))
            {
                return data.Name + "v" + data.Version;
            }

            return data.StoreNameOverride;
        }
    }
}
