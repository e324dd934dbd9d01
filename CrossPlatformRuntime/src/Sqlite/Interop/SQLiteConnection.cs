/*
 * Wraps a native SQLite database handle opened from a file path, with one transaction object per
 * connection that counts nesting depth. Open must run before BusyTimeout, BeginTransaction or any
 * command, since those use the handle; Dispose closes it and returns the connection to the closed
 * state. BeginTransaction hands back the same SQLiteTransaction each time, which sends BEGIN
 * TRANSACTION at the first level and COMMIT or ROLLBACK only when the outermost level is disposed.
 */
using System;

namespace CrossPlatformRuntime.DataStore.Sqlite.Interop
{
    public class SQLiteConnection : IDisposable
    {
        private bool trace;
        private string filePath;
        private IntPtr handle;
        /// <summary>
        /// Created once per connection and reused by every BeginTransaction call, so nested calls
        /// share one database transaction.
        /// </summary>
        private readonly SQLiteTransaction transaction;

        public SQLiteConnection(string filePath)
        {
            this.transaction = new SQLiteTransaction(this);
            // new IntPtr() equals IntPtr.Zero, which IsOpen reads as closed.
            this.Handle = new IntPtr();
            this.FilePath = filePath;
        }

        public bool IsOpen
        {
            get { return this.Handle != IntPtr.Zero; }
        }

        public bool Trace
        {
            get { return this.trace; }
            set { this.trace = value; }
        }

        public string FilePath
        {
            get { return this.filePath; }
            private set { this.filePath = value; }
        }

        public int BusyTimeout
        {
            set
            {
                if (!IsOpen) 
                {
                    throw SQLiteException.New(SQLite3.Result.Misuse, "Database not opened");
                }

                var r = SQLite3.BusyTimeout(this.Handle, value);
                if (r != SQLite3.Result.OK)
                {
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(this.Handle));
                }
            }
        }

        internal IntPtr Handle
        {
            get { return this.handle; }
            private set { this.handle = value; }
        }

        public void Open()
        {
            // Calling Open on a connection that is already open does nothing and keeps the
            // existing handle.
            if (!IsOpen)
            {
                IntPtr handle;
                var r = SQLite3.Open(this.FilePath, out handle);
                if (r != SQLite3.Result.OK)
                {
                    throw SQLiteException.New(r, "Unable to open");
                }
                this.Handle = handle;
            }
        }

        public SQLiteCommand GetCommand(string text = "")
        {
            return new SQLiteCommand(this, text);
        }

        public SQLiteTransaction BeginTransaction()
        {
            // The first level runs BEGIN TRANSACTION through a command, so the connection must
            // already be open.
            this.transaction.AddDepth();
            return this.transaction;
        }

        public void Dispose()
        {
            if (IsOpen)
            {
                try
                {
                    SQLite3.Close(Handle);
                }
                finally
                {
                    // Reset in finally so the connection reads as closed even if Close throws.
                    Handle = new IntPtr();
                }
            }
        }
    }

    public class SQLiteTransaction : IDisposable
    {
        private readonly SQLiteConnection connection;
        private int transactionDepth;
        private bool completed;

        internal SQLiteTransaction(SQLiteConnection connection)
        {
            this.connection = connection;
            this.transactionDepth = 0;
        }

        public void Complete()
        {
            this.completed = true;
        }

        public void Dispose()
        {
            // Each BeginTransaction adds one level and each Dispose removes one; only the drop to
            // zero ends the database transaction.
            this.transactionDepth--;

            if (this.transactionDepth == 0)
            {
                if (this.completed)
                {
                    this.connection.GetCommand("COMMIT").ExecuteNonQuery();
                }
                else
                {
                    this.connection.GetCommand("ROLLBACK").ExecuteNonQuery();
                }
            }
            // Cleared on every Dispose, so the outermost scope must call Complete just before its
            // own Dispose for the work to be committed.
            this.completed = false;
        }

        internal void AddDepth()
        {
            this.transactionDepth++;
            if (this.transactionDepth == 1)
            {
                this.connection.GetCommand("BEGIN TRANSACTION").ExecuteNonQuery();
            }
        }
    }

}
