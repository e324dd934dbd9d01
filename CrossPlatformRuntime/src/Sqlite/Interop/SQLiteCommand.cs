/*
 * Wraps one SQL text and its positional parameters. Each execution prepares a new native statement
 * from CommandText and binds the parameters in the order they were added, as ?1 to ?N.
 * ExecuteNonQuery finalizes its statement itself. ExecuteReader passes the statement to a
 * SQLiteDataReader, which finalizes it only when disposed. Failures from sqlite become
 * SQLiteException with the connection's error message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CrossPlatformRuntime.DataStore.Sqlite.Interop
{
    /// <summary>
    /// One SQL statement and its parameters. AddParameter returns the numbered placeholder that
    /// stands for the value in CommandText.
    /// </summary>
    public class SQLiteCommand
    {
        private readonly SQLiteConnection connection;
        /// <summary>
        /// The parameter at index i binds to placeholder ?(i+1). The list only grows, so later
        /// executions of the same command bind every value added so far.
        /// </summary>
        private readonly List<object> parameters = new List<object>();

        public SQLiteCommand(SQLiteConnection connection, string commandText)
        {
            this.connection = connection;
            CommandText = commandText;
        }

        public string CommandText { get; set; }

        public string AddParameter(object value)
        {
            parameters.Add(value);
            // The first call returns "?1" and the second returns "?2". The caller puts the
            // returned text into CommandText where the value belongs.
            return "?" + parameters.Count;
        }

        public int ExecuteNonQuery()
        {
            var statement = Prepare();
            try
            {
                // A single step runs an INSERT, UPDATE or DELETE to completion. If a statement
                // yields rows, only the first row is stepped.
                Step(statement);
                return SQLite3.Changes(connection.Handle);
            }
            finally
            {
                // The statement is finalized even when Step throws.
                SQLite3.Finalize(statement);
            }
        }

        public T ExecuteScalar<T>()
        {
            using (var reader = ExecuteReader())
            {
                // If there is no row, or the first column is NULL, the result is default(T), for
                // example 0 for int.
                if (!reader.Read() || reader.IsDBNull(0))
                {
                    return default(T);
                }
                // Integers arrive as Int64. A count of 3 comes back as long 3 and becomes int 3,
                // and a value out of range for T throws OverflowException.
                return (T)Convert.ChangeType(reader.GetValue(0), typeof(T));
            }
        }

        /// <summary>
        /// The caller owns the reader and must dispose it to finalize the statement.
        /// </summary>
        public SQLiteDataReader ExecuteReader()
        {
            return new SQLiteDataReader(this, Prepare());
        }

        internal bool Step(IntPtr statement)
        {
            var r = SQLite3.Step(statement);
            // Row means a row is ready and Done means the statement finished. Any other code
            // throws, Busy included.
            if (r == SQLite3.Result.Row)
            {
                return true;
            }
            if (r != SQLite3.Result.Done)
            {
                throw SQLiteException.New(r, SQLite3.GetErrmsg(connection.Handle));
            }
            return false;
        }

        private IntPtr Prepare()
        {
            var sql = Encoding.UTF8.GetBytes(CommandText);
            IntPtr statement;
            // When preparing fails, sqlite creates no statement, so there is nothing to finalize
            // before throwing.
            var r = SQLite3.Prepare(connection.Handle, sql, sql.Length, out statement, IntPtr.Zero);
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, SQLite3.GetErrmsg(connection.Handle));
            }
            for (int i = 0; i < parameters.Count; i++)
            {
                // Binding indexes in sqlite start at 1.
                r = Bind(statement, i + 1, parameters[i]);
                if (r != SQLite3.Result.OK)
                {
                    // The statement is finalized before throwing, so a bad parameter does not
                    // leave the native statement allocated.
                    SQLite3.Finalize(statement);
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(connection.Handle));
                }
            }
            return statement;
        }

        /// <summary>
        /// Binds values as the table's column types store them: bool and enums as integers,
        /// DateTime as ticks, decimal as a double.
        /// </summary>
        private static SQLite3.Result Bind(IntPtr statement, int index, object value)
        {
            // The order of checks matters. DateTime must be handled before the final
            // Convert.ToInt64, because Convert.ToInt64 throws InvalidCastException for a DateTime.
            if (value == null)
            {
                return SQLite3.BindNull(statement, index);
            }
            if (value is string)
            {
                var text = Encoding.UTF8.GetBytes((string)value);
                return SQLite3.BindText(statement, index, text, text.Length, SQLite3.Transient);
            }
            if (value is byte[])
            {
                var blob = (byte[])value;
                return SQLite3.BindBlob(statement, index, blob, blob.Length, SQLite3.Transient);
            }
            if (value is bool)
            {
                return SQLite3.BindInt64(statement, index, (bool)value ? 1 : 0);
            }
            if (value is DateTime)
            {
                // Only the tick count is stored, so the DateTime's Kind is not kept.
                return SQLite3.BindInt64(statement, index, ((DateTime)value).Ticks);
            }
            if (value is float || value is double || value is decimal)
            {
                // A decimal becomes a double, so digits beyond a double's precision are lost.
                return SQLite3.BindDouble(statement, index, Convert.ToDouble(value));
            }
            if (value is ulong)
            {
                // Values above long.MaxValue wrap instead of overflowing, so ulong.MaxValue binds
                // as -1. Convert.ToInt64 would throw OverflowException for such values.
                return SQLite3.BindInt64(statement, index, unchecked((long)(ulong)value));
            }
            // Integer types and enums bind as their numeric value. A type that is not
            // IConvertible, such as Guid, throws InvalidCastException here.
            return SQLite3.BindInt64(statement, index, Convert.ToInt64(value));
        }
    }

    /// <summary>
    /// Holds a prepared statement and reads the current row's columns by index. Read advances to
    /// the next row.
    /// </summary>
    public class SQLiteDataReader : IDisposable
    {
        private readonly SQLiteCommand command;
        private IntPtr statement;

        internal SQLiteDataReader(SQLiteCommand command, IntPtr statement)
        {
            this.command = command;
            this.statement = statement;
        }

        public int ColumnCount
        {
            get { return SQLite3.ColumnCount(statement); }
        }

        public bool Read()
        {
            // Returns false once the rows are exhausted, and throws on a step error.
            return command.Step(statement);
        }

        public string GetColumnName(int index)
        {
            return SQLite3.ColumnName(statement, index);
        }

        /// <summary>
        /// The scan ignores case and returns the first matching column. If no column matches, it
        /// throws IndexOutOfRangeException.
        /// </summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < ColumnCount; i++)
            {
                if (string.Equals(GetColumnName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public bool IsDBNull(int index)
        {
            return SQLite3.ColumnTypeOf(statement, index) == SQLite3.ColumnType.Null;
        }

        /// <summary>
        /// Integers come back as Int64, reals as Double, text as string, blobs as byte[].
        /// </summary>
        public object GetValue(int index)
        {
            // sqlite types each value as stored in the row, not by the column's declared type, so
            // the returned CLR type can vary from row to row.
            switch (SQLite3.ColumnTypeOf(statement, index))
            {
                case SQLite3.ColumnType.Integer:
                    return SQLite3.ColumnInt64(statement, index);
                case SQLite3.ColumnType.Float:
                    return SQLite3.ColumnDouble(statement, index);
                case SQLite3.ColumnType.Text:
                    return SQLite3.ColumnText(statement, index);
                case SQLite3.ColumnType.Blob:
                    return SQLite3.ColumnBlob(statement, index);
                default:
                    // A Null column and any unrecognized type code both come back as null.
                    return null;
            }
        }

        public void Dispose()
        {
            if (statement != IntPtr.Zero)
            {
                SQLite3.Finalize(statement);
                // Clearing the handle makes a second Dispose do nothing.
                statement = IntPtr.Zero;
            }
        }
    }
}
