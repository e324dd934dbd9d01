/*
 * Binds the native sqlite3 functions that SQLiteCommand and SQLiteDataReader call to open a
 * connection and to prepare, bind, step, read and finalize statements. Native functions that
 * return pointers to strings or blobs stay private. Public wrappers copy those values into managed
 * strings and arrays right away, because sqlite owns that memory and keeps it valid only until the
 * statement moves on. SQLiteException carries the failing result code with the connection's error
 * message.
 */
using System;
using System.Runtime.InteropServices;

namespace CrossPlatformRuntime.DataStore.Sqlite.Interop
{
    /// <summary>
    /// Calls into the system's sqlite3 library.
    /// </summary>
    public static class SQLite3
    {
        /// <summary>
        /// The runtime's native loader must find a library by this name on each platform.
        /// </summary>
        private const string Library = "sqlite3";

        /// <summary>
        /// Only some of sqlite's result codes are named here, with sqlite's own values. Any other
        /// code still arrives as an unnamed value of this enum.
        /// </summary>
        public enum Result
        {
            OK = 0,
            Error = 1,
            Busy = 5,
            Misuse = 21,
            Row = 100,
            Done = 101
        }

        /// <summary>
        /// These match sqlite's fundamental datatype codes, which GetValue switches on.
        /// </summary>
        public enum ColumnType
        {
            Integer = 1,
            Float = 2,
            Text = 3,
            Blob = 4,
            Null = 5
        }

        /// <summary>
        /// The file name is passed as UTF-8, which sqlite3_open expects.
        /// </summary>
        [DllImport(Library, EntryPoint = "sqlite3_open")]
        public static extern Result Open([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_close")]
        public static extern Result Close(IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_busy_timeout")]
        public static extern Result BusyTimeout(IntPtr db, int milliseconds);

        /// <summary>
        /// Gives the rows changed by the most recent INSERT, UPDATE or DELETE on this connection.
        /// ExecuteNonQuery reads it right after stepping.
        /// </summary>
        [DllImport(Library, EntryPoint = "sqlite3_changes")]
        public static extern int Changes(IntPtr db);

        /// <summary>
        /// The SQL is given as UTF-8 bytes with an explicit length. Because tail is zero, sqlite
        /// compiles only the first statement in the text and reports nothing about the rest.
        /// </summary>
        [DllImport(Library, EntryPoint = "sqlite3_prepare_v2")]
        public static extern Result Prepare(IntPtr db, byte[] sql, int numBytes, out IntPtr stmt, IntPtr tail);

        [DllImport(Library, EntryPoint = "sqlite3_step")]
        public static extern Result Step(IntPtr stmt);

        [DllImport(Library, EntryPoint = "sqlite3_finalize")]
        public static extern Result Finalize(IntPtr stmt);

        [DllImport(Library, EntryPoint = "sqlite3_bind_null")]
        public static extern Result BindNull(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_bind_int64")]
        public static extern Result BindInt64(IntPtr stmt, int index, long value);

        [DllImport(Library, EntryPoint = "sqlite3_bind_double")]
        public static extern Result BindDouble(IntPtr stmt, int index, double value);

        /// <summary>
        /// numBytes is a byte count of the UTF-8 text, not a character count.
        /// </summary>
        [DllImport(Library, EntryPoint = "sqlite3_bind_text")]
        public static extern Result BindText(IntPtr stmt, int index, byte[] value, int numBytes, IntPtr destructor);

        [DllImport(Library, EntryPoint = "sqlite3_bind_blob")]
        public static extern Result BindBlob(IntPtr stmt, int index, byte[] value, int numBytes, IntPtr destructor);

        [DllImport(Library, EntryPoint = "sqlite3_column_count")]
        public static extern int ColumnCount(IntPtr stmt);

        /// <summary>
        /// The returned pointer belongs to sqlite, so ColumnName copies it into a managed string.
        /// </summary>
        [DllImport(Library, EntryPoint = "sqlite3_column_name")]
        private static extern IntPtr ColumnNamePtr(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_type")]
        public static extern ColumnType ColumnTypeOf(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_int64")]
        public static extern long ColumnInt64(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_double")]
        public static extern double ColumnDouble(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_text")]
        private static extern IntPtr ColumnTextPtr(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_blob")]
        private static extern IntPtr ColumnBlobPtr(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_bytes")]
        public static extern int ColumnBytes(IntPtr stmt, int index);

        [DllImport(Library, EntryPoint = "sqlite3_errmsg")]
        private static extern IntPtr ErrmsgPtr(IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_libversion")]
        private static extern IntPtr LibVersionPtr();

        /// <summary>
        /// Tells sqlite to copy bound text and blobs before the call returns.
        /// </summary>
        public static readonly IntPtr Transient = new IntPtr(-1);

        /// <summary>
        /// This reads the message for the connection's most recent failed call, so it must run
        /// before another call on the connection replaces that message.
        /// </summary>
        public static string GetErrmsg(IntPtr db)
        {
            return Marshal.PtrToStringUTF8(ErrmsgPtr(db));
        }

        public static string GetVersion()
        {
            return Marshal.PtrToStringUTF8(LibVersionPtr());
        }

        public static string ColumnName(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUTF8(ColumnNamePtr(stmt, index));
        }

        public static string ColumnText(IntPtr stmt, int index)
        {
            // C# evaluates arguments from left to right, so the text pointer is fetched before the
            // byte count. This is the order sqlite needs for the count to describe that UTF-8
            // text. Passing the length also keeps any embedded NUL characters.
            return Marshal.PtrToStringUTF8(ColumnTextPtr(stmt, index), ColumnBytes(stmt, index));
        }

        public static byte[] ColumnBlob(IntPtr stmt, int index)
        {
            // A zero-length blob gives an empty array without a copy, because sqlite returns a
            // null pointer for an empty blob.
            var bytes = new byte[ColumnBytes(stmt, index)];
            if (bytes.Length > 0)
            {
                Marshal.Copy(ColumnBlobPtr(stmt, index), bytes, 0, bytes.Length);
            }
            return bytes;
        }
    }

    /// <summary>
    /// The constructor is private, so instances come from New. Result keeps the code that made the
    /// call fail.
    /// </summary>
    public class SQLiteException : Exception
    {
        private SQLiteException(SQLite3.Result result, string message) : base(message)
        {
            Result = result;
        }

        public SQLite3.Result Result { get; private set; }

        public static SQLiteException New(SQLite3.Result result, string message)
        {
            return new SQLiteException(result, message);
        }
    }
}
