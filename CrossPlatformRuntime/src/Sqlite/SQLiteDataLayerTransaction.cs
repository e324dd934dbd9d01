/*
 * Implements a data-layer transaction over one SQLiteConnection by building SQL text for table
 * creation, paged reads, counts, inserts, updates and deletes, with filter values bound as command
 * parameters. Each public data method runs its SQL on a worker task and turns rows into
 * dictionaries or generated objects, converting stored integers and doubles back to the column's
 * .NET type. Tables the process has created are remembered in a static set keyed by database file
 * and table name, so CreateTable issues its DDL once until DeleteTableAsync forgets the key.
 * CommitAsync only marks the shared SQLiteTransaction complete; the COMMIT or ROLLBACK itself
 * happens in Dispose, which then calls the owner's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CrossPlatformRuntime.DataStore.Serialization;
using CrossPlatformRuntime.DataStore.Sqlite.Interop;

namespace CrossPlatformRuntime.DataStore.Sqlite
{
    internal class SQLiteDataLayerTransaction : IDataLayerTransaction, IDisposable
    {
        private readonly SQLiteConnection connection;
        private SQLiteTransaction transaction;
        /// <summary>
        /// Static, so the record of created tables is shared by every instance and every connection
        /// in the process; the code that reads or changes it locks on the set itself.
        /// </summary>
        private static readonly HashSet<string> createdTables = new HashSet<string>();
        /// <summary>
        /// Turns table metadata into the table name written straight into the SQL text, and into
        /// part of the createdTables key.
        /// </summary>
        private readonly Func<TableData, string> tableNameFormatter;
        private readonly Action onDisposed;

        public SQLiteDataLayerTransaction(SQLiteConnection connection, SQLiteTransaction transaction, Func<TableData, string> tableNameFormatter,
            Action onDisposed)
        {
            this.connection = connection;
            this.transaction = transaction;
            this.onDisposed = onDisposed;
            this.tableNameFormatter = tableNameFormatter;
        }

        public Task DeleteTableAsync(TableData tableInfo)
        {
            return Task.Run(() =>
            {
                string sql = "DROP TABLE IF EXISTS " + this.tableNameFormatter(tableInfo);
                var command = this.connection.GetCommand(sql);
                command.ExecuteNonQuery();
                // Forgotten, so that CreateTable builds the table again when it is next used.
                lock (createdTables)
                {
                    createdTables.Remove(GetTableKey(this.connection, tableInfo, this.tableNameFormatter));
                }
            });
        }

        public Task<Tuple<Dictionary<string, object>[], TypeConverter>> ReadDynamicPageAsync(TableData tableInfo, int pageNumber, int pageSize)
        {
            return Task.Run<Tuple<Dictionary<string, object>[], TypeConverter>>(() =>
            {
                // Pages are 1-based: pageNumber 3 with pageSize 20 gives LIMIT 20 OFFSET 40, and
                // pageNumber 1 gives OFFSET 0.
                string tableQuery = String.Format("SELECT * FROM {0} LIMIT {1} OFFSET {2}",
                    this.tableNameFormatter(tableInfo), pageSize, (pageNumber - 1) * pageSize);

                var command = this.connection.GetCommand(tableQuery);
                var result = new List<Dictionary<string, object>>();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            // Column names are looked up ignoring case; if two result columns
                            // share a name, the later column's value wins.
                            var columns = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                            for (int columnIndex = 0; columnIndex < reader.ColumnCount; columnIndex++)
                            {
                                var name = reader.GetColumnName(columnIndex);
                                // NULL columns are stored as null without reading the value.
                                object value = null;
                                if (!reader.IsDBNull(columnIndex))
                                {
                                    value = reader.GetValue(columnIndex);
                                }

                                columns[name] = value;
                            }
                            result.Add(columns);
                        }
                    }
                }
                // Values are returned raw as read, together with a TypeConverter built over
                // MarshalType for turning them into .NET types.
                return Tuple.Create(result.ToArray(), new TypeConverter(SQLiteDataLayerTransaction.MarshalType));
            });
        }

        public Task<TDataObject[]> ReadPageAsync<TDataObject>(TableData tableInfo, Column[] fields, Filter[] filter, Sort[] sort, int pageNumber, int pageSize)
            where TDataObject : GeneratedObject, new()
        {
            return Task.Run(() =>
            {
                // Created before the SQL text so filter values can be added to it as parameters
                // while the WHERE clause is built.
                var command = this.connection.GetCommand("");

                // Distinct drops repeated SQL names so the SELECT list names each column once.
                string[] columnNames = fields.Select(field => field.SqlName).Distinct().ToArray();
                string filterSql = string.Empty;
                if (!filter.IsNullOrEmpty())
                {
                    filterSql = this.GetFilterSql(filter, command);
                }

                string sortSql = string.Empty;
                if (!sort.IsNullOrEmpty())
                {
                    sortSql = this.GetOrderBy(sort);
                }

                // Example: with a filter and a sort this gives SELECT a,b FROM T WHERE (...)
                // ORDER BY a ASC LIMIT 20 OFFSET 0; an empty filter or sort leaves only spaces in
                // its place.
                string tableQuery = String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "SELECT {0} FROM {1} {2} {3} LIMIT {4} OFFSET {5} ",
                    string.Join(",", columnNames),
                    this.tableNameFormatter(tableInfo),
                    string.IsNullOrEmpty(filterSql) ? string.Empty : "WHERE " + filterSql,
                    string.IsNullOrEmpty(sortSql) ? string.Empty : " ORDER BY " + sortSql,
                    pageSize,
                    (pageNumber - 1) * pageSize);

                List<TDataObject> resultObj = new List<TDataObject>();
                command.CommandText = tableQuery;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            // A row whose value cannot be cast to its field is skipped, because
                            // ParseObject returns null for it.
                            var dataObject = this.ParseObject<TDataObject>(reader, fields);
                            if (dataObject != null)
                            {
                                resultObj.Add(dataObject);
                            }
                        }
                    }
                }
                return resultObj.ToArray();
            });
        }

        /// <summary>
        /// Builds a T from the current row, filling only the fields that apply to T; NULL columns
        /// leave the field at its default. Returns null when any value fails with
        /// InvalidCastException, dropping the partly filled object.
        /// </summary>
        private T ParseObject<T>(SQLiteDataReader reader, Column[] fields)
            where T : GeneratedObject, new()
        {
            T obj = new T();
            foreach (var field in fields.Where(c => c.OperatesOn<T>()))
            {
                var name = field.SqlName;
                // The column is found by name, so it has to be among the selected columns;
                // ReadPageAsync selects every field it passes here.
                int columnIndex = reader.GetOrdinal(name);
                try
                {
                    object value = null;
                    if (!reader.IsDBNull(columnIndex))
                    {
                        value = reader.GetValue(columnIndex);
                        value = MarshalType(value, field.DataType);
                        field.SetValue(obj, value);
                    }
                }
                catch (InvalidCastException)
                {
                    return default(T);
                }
            }

            return obj;
        }

        /// <summary>
        /// Converts a raw SQLite value to targetType, looking through Nullable&lt;T&gt; and enums
        /// to the underlying primitive. DateTime columns hold a tick count, so a stored long
        /// becomes a DateTime of that many ticks; other longs and doubles go through ChangeType,
        /// except UInt64, and any other value, such as a string, comes back unchanged.
        /// </summary>
        private static object MarshalType(object value, Type targetType)
        {
            Type bareType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (bareType.IsEnum)
            {
                bareType = Enum.GetUnderlyingType(bareType);
            }

            if (bareType == typeof(DateTime))
            {
                // The unboxing cast needs the raw value to be a long; any other stored type throws
                // InvalidCastException, which ParseObject turns into a skipped row.
                value = new DateTime((long)value);
            }
            else if (value is Int64)
            {
                long integral = (long)value;
                if (bareType == typeof (UInt64))
                {
                    // A cast rather than ChangeType: ChangeType throws OverflowException on a
                    // negative long, while the cast keeps the bits, so -1 becomes UInt64.MaxValue.
                    value = (UInt64) integral;
                }
                else
                {
                    // For an enum this yields its underlying integer type, for example Int32, not
                    // the enum itself.
                    value = Convert.ChangeType(integral, bareType);
                }
            }
            else if (value is Double)
            {
                double floatingPoint = (double) value;
                value = Convert.ChangeType(floatingPoint, bareType);
            }

            return value;
        }

        public Task<int> GetCountAsync<T>(TableData tableInfo, Filter[] filter)
             where T : GeneratedObject, new()
        {

            return Task.Run(() =>
            {
                var command = this.connection.GetCommand("");
                // A null or empty filter gives an empty string, and the count then covers the
                // whole table.
                string filterSql = this.GetFilterSql(filter, command);
                string sql = string.Format("SELECT COUNT(*) FROM {0}", this.tableNameFormatter.Invoke(tableInfo));
                if (!string.IsNullOrEmpty(filterSql))
                {
                    sql = sql + " WHERE " + filterSql;
                }
                command.CommandText = sql;
                return command.ExecuteScalar<int>();
            });
        }

        public Task InsertReplaceAsync<TDataObject>(TableData tableInfo, TDataObject[] entities) where TDataObject : GeneratedObject, new()
        {
            return Task.Run(() =>
            {
                foreach (var entity in entities)
                {
                    // Each entity gets its own command, so the parameters added for one row are
                    // not bound to the next.
                    var command = this.connection.GetCommand("");
                    var columnNames = new List<string>();
                    var paramValues = new List<string>();
                    foreach (var column in entity.Columns)
                    {
                        columnNames.Add(column.SqlName);
                        // An ID of zero or less is bound as NULL; for the INTEGER PRIMARY KEY
                        // column that CreateTable makes, SQLite then assigns a new rowid.
                        if (column.PseudoEquals(GeneratedObjectColumns.ID) && entity.ID <= 0)
                        {
                            paramValues.Add(command.AddParameter(null));
                        }
                        else
                        {
                            paramValues.Add(command.AddParameter(column.GetValue(entity)));
                        }
                    }

                    // INSERT OR REPLACE overwrites an existing row with the same ID, so an entity
                    // with a positive ID replaces that row instead of failing.
                    var sql = string.Format("INSERT OR REPLACE INTO {0} ({1}) VALUES ({2})",
                        this.tableNameFormatter(tableInfo), string.Join(",", columnNames), string.Join(",", paramValues));
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                    // Reads back the rowid of this insert so new entities learn their assigned ID;
                    // this relies on the statement above being the last insert on the connection.
                    entity.ID = this.GetLastInsertRowId();
                }
            });
        }

        private int GetLastInsertRowId()
        {
            // Convert.ToInt32 throws OverflowException for a rowid above Int32.MaxValue.
            return Convert.ToInt32(connection.GetCommand("SELECT last_insert_rowid()").ExecuteScalar<long>());
        }

        public Task<int> UpdateAsync<T>(TableData tableInfo, UpdateFieldValue[] updates, Filter[] filter)
             where T : GeneratedObject, new()
        {
            return Task.Run(() =>
            {
                int result = 0;
                // With no updates nothing runs and 0 is returned.
                if (!updates.IsNullOrEmpty())
                {
                    var command = this.connection.GetCommand("");
                    // Filter parameters are added first, then one parameter per updated value, all
                    // on the same command.
                    string filterSql = this.GetFilterSql(filter, command);
                    var colValues = new List<string>();
                    
                    foreach (var updateField in updates)
                    {
                        var columnName = updateField.Field.SqlName;
                        var param = command.AddParameter(updateField.Value);
                        // Each update becomes column=parameter, and the pairs are joined with
                        // commas into the SET list.
                        colValues.Add(string.Format("{0}={1}", columnName, param));
                    }
                    var sets = string.Join(",", colValues);

                    var updateQuery = string.Format("UPDATE {0} SET {1}", this.tableNameFormatter(tableInfo), sets);
                    // With no filter the UPDATE has no WHERE and applies to every row.
                    if (!string.IsNullOrEmpty(filterSql))
                    {
                        updateQuery = updateQuery + " WHERE " + filterSql;
                    }
                    command.CommandText = updateQuery;
                    result = command.ExecuteNonQuery();
                }
                return result;
            });
        }

        public Task<int> DeleteAsync<T>(TableData tableInfo, Filter[] filter)
             where T : GeneratedObject, new()
        {
            return Task.Run(() =>
            {
                var command = this.connection.GetCommand("");
                string filterSql = this.GetFilterSql(filter, command);
                string deleteQuery = string.Format("DELETE FROM {0}", this.tableNameFormatter(tableInfo));
                // Without a filter the DELETE has no WHERE clause and removes every row.
                if (!string.IsNullOrEmpty(filterSql))
                {
                    deleteQuery = deleteQuery + " WHERE " + filterSql;
                }

                command.CommandText = deleteQuery;
                return command.ExecuteNonQuery();
            });
        }

        public static string GetTableKey(SQLiteConnection connection, TableData data, Func<TableData, string> dataFormatter)
        {
            // Example: file path /data/app.db and table Items give the key /data/app.dbitems;
            // lower-casing makes keys that differ only in case match.
            return (connection.FilePath + dataFormatter.Invoke(data)).ToLower();
        }

        public static bool HasTable(string tableKey)
        {
            lock (createdTables)
            {
                return createdTables.Contains(tableKey);
            }
        }

        public void CreateTable<T>(TableData tableInfo) where T : GeneratedObject, new()
        {
            var tableKey = GetTableKey(connection, tableInfo, this.tableNameFormatter);
            // The lock is held across the check, the DDL and the final Add, so two callers cannot
            // both build the same table; HasTable takes the same lock again, which Monitor allows
            // on one thread.
            lock (createdTables)
            {
                if (HasTable(tableKey))
                {
                    return;
                }

                Column[] columns = Column.GetColumns<T>();

                var sqlCreateTable = new StringBuilder();
                sqlCreateTable.AppendLine(string.Format("CREATE TABLE IF NOT EXISTS {0}", this.tableNameFormatter.Invoke(tableInfo)));
                sqlCreateTable.AppendLine("(");
                for (int i = 0; i < columns.Length; i++)
                {
                    var column = columns[i];
                    sqlCreateTable.Append(column.SqlName);
                    sqlCreateTable.Append(" ");
                    if (column.PseudoEquals(GeneratedObjectColumns.ID))
                    {
                        // An INTEGER PRIMARY KEY column is SQLite's rowid, which lets
                        // InsertReplaceAsync have IDs assigned by binding NULL.
                        sqlCreateTable.Append("INTEGER PRIMARY KEY");
                    }
                    else
                    {
                        sqlCreateTable.Append(MapDataType(column));
                    }

                    if (i < columns.Length - 1)
                    {
                        sqlCreateTable.Append(",");
                    }

                    sqlCreateTable.AppendLine();
                }

                sqlCreateTable.AppendLine(");");
                var command = this.connection.GetCommand(sqlCreateTable.ToString());
                command.ExecuteNonQuery();

                // Logical-key columns are ordered by priority and get one composite index, for
                // example IX_Items_LogicalKey on Items (Code, Region ASC).
                var logicalKeyColumns = columns.Where(c => c.IsLogicalKeyComponent).OrderBy(c => c.LogicalKeyPriority).Select(c => c.SqlName).ToList();
                if (logicalKeyColumns.Count > 0)
                {
                    var sqlCreateIndex =
                        string.Format("CREATE INDEX IF NOT EXISTS `IX_{1}_{0}` ON {1} ({2} ASC);",
                            "LogicalKey",
                            this.tableNameFormatter.Invoke(tableInfo),
                            string.Join(", ", logicalKeyColumns));
                    this.connection.GetCommand(sqlCreateIndex).ExecuteNonQuery();
                }

                var indexedColumnNames =
                    from c in columns
                    where c.HasSqlIndex
                    select c.SqlName;

                foreach (var columnName in indexedColumnNames)
                {
                    // Skipped when it is the leading column of the logical-key index, which
                    // already serves lookups on that column alone.
                    if (logicalKeyColumns.Count > 0 && columnName == logicalKeyColumns[0])
                    {
                        continue;
                    }

                    var sqlCreateIndex =
                        String.Format("CREATE INDEX IF NOT EXISTS `IX_{1}_{0}` ON {1} ({2} ASC);", columnName,
                            this.tableNameFormatter.Invoke(tableInfo),
                            columnName);
                    this.connection.GetCommand(sqlCreateIndex).ExecuteNonQuery();
                }

                // Recorded only after every statement succeeded; if one throws, the next call runs
                // the IF NOT EXISTS DDL again.
                createdTables.Add(tableKey);
            }
        }

        /// <summary>
        /// Maps a column's .NET type to a SQL type name, marking reference types and
        /// Nullable&lt;T&gt; as NULL and mapping enums by their underlying type. Example: int?
        /// gives INT NULL, a string with MaxLength 50 gives NVARCHAR(50) NULL, and a plain bool
        /// gives BIT.
        /// </summary>
        private static string MapDataType(Column column)
        {
            bool isNullable = false;
            Type type = column.DataType;
            if (Nullable.GetUnderlyingType(type) != null)
            {
                isNullable = true;
                type = Nullable.GetUnderlyingType(type);
            }
            else if (type.IsValueType == false)
            {
                isNullable = true;
            }

            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }

            string sqlType;

            if (type == typeof(string))
            {
                // Used when the column has no string constraint, or one without a MaxLength.
                int maxLength = 4000;
                StringConstraint constraint = column.Constraint as StringConstraint;
                if (constraint != null && constraint.MaxLength.HasValue)
                {
                    maxLength = constraint.MaxLength.Value;
                }
                sqlType = String.Format("NVARCHAR({0})", maxLength);
            }
            else if (type == typeof(byte) || type == typeof(sbyte))
            {
                sqlType = "TINYINT";
            }
            else if (type == typeof(short) || type == typeof(ushort))
            {
                sqlType = "SMALLINT";
            }
            else if (type == typeof(int) || type == typeof(uint))
            {
                sqlType = "INT";
            }
            else if (type == typeof(long) || type == typeof(ulong) || type == typeof(DateTime))
            {
                // DateTime shares BIGINT because it is stored as a tick count, matching
                // MarshalType.
                sqlType = "BIGINT";
            }
            else if (type == typeof(decimal))
            {
                sqlType = "MONEY";
            }
            else if (type == typeof(float))
            {
                sqlType = "FLOAT";
            }
            else if (type == typeof(double))
            {
                sqlType = "DOUBLE";
            }
            else if (type == typeof(bool))
            {
                sqlType = "BIT";
            }
            else
            {
                // Any other type, such as Guid, makes CreateTable throw before any SQL runs.
                throw new ArgumentException("Unsupported type: " + type.FullName);
            }

            if (isNullable)
            {
                sqlType = sqlType + " NULL";
            }

            return sqlType;
        }

        /// <summary>
        /// Builds the WHERE body by wrapping each filter in parentheses and joining them with AND,
        /// adding each filter value to command as a parameter. Example: filters Age &gt;= 18 and
        /// Name Contains bo give (Age &gt;= p) AND (INSTR(Name,q) &gt; 0). A null entry leaves a
        /// null slot that the final Where drops.
        /// </summary>
        private string GetFilterSql(Filter[] filters, SQLiteCommand command)
        {
            if (filters.IsNullOrEmpty())
            {
                return string.Empty;
            }
            string[] conditional = new string[filters.Length];
            for (int i = 0; i < filters.Length; i++)
            {
                var filter = filters[i];
                if (filter == null)
                {
                    continue;
                }

                string filterToString;
                switch (filter.Operator)
                {
                    case Operator.Contains:
                    case Operator.ContainsIgnoreCase:
                    case Operator.DoesNotContain:
                    case Operator.DoesNotContainIgnoreCase:
                        filterToString = StringFilterToString(filter, command);
                        break;
                    case Operator.In:
                    case Operator.NotIn:
                        filterToString = MembershipFilterToString(filter, command);
                        break;
                    default:
                        filterToString = ComparisonFilterToString(filter, command);
                        break;
                }
                conditional[i] = string.Format("({0})", filterToString);
            }
            return string.Join(" AND ", conditional.Where(c => c != null));
        }

        private static string ComparisonFilterToString(Filter filter, SQLiteCommand command)
        {
            // Only the first value is used; Values must have at least one element or First throws.
            var firstValue = filter.Values.First();

            string op;
            switch (filter.Operator)
            {
                case Operator.Equal:
                    // NULL never compares equal with =, so a null value uses IS or IS NOT to match
                    // NULL columns.
                    op = firstValue == null ? "IS" : "=";
                    break;
                case Operator.NotEqual:
                    op = firstValue == null ? "IS NOT" : "<>";
                    break;
                case Operator.GreaterThan:
                    op = ">";
                    break;
                case Operator.GreaterThanEqual:
                    op = ">=";
                    break;
                case Operator.LessThan:
                    op = "<";
                    break;
                case Operator.LessThanEqual:
                    op = "<=";
                    break;
                default:
                    throw new Exception("Can't support operator: " + filter.Operator);
            }

            var param = command.AddParameter(firstValue);
            return string.Format("{0} {1} {2}", filter.Column.SqlName, op, param);
        }

        private static string MembershipFilterToString(Filter filter, SQLiteCommand command)
        {
            string op;
            switch (filter.Operator)
            {
                case Operator.In:
                    op = "IN";
                    break;
                case Operator.NotIn:
                    op = "NOT IN";
                    break;
                default:
                    throw new Exception("Can't support operator: " + filter.Operator);
            }

            // Example: In with values 1, 2 and 3 gives Status IN (p1,p2,p3), with one parameter
            // per value.
            return string.Format("{0} {1} ({2})", filter.Column.SqlName, op,
                string.Join(",", filter.Values.Select(x => command.AddParameter(x))));
        }

        private static string StringFilterToString(Filter filter, SQLiteCommand command)
        {
            // True for the case-sensitive operators; the IgnoreCase ones wrap both sides in LOWER
            // below.
            bool isContains = (filter.Operator == Operator.Contains || filter.Operator == Operator.DoesNotContain);
            var firstValue = filter.Values.First();

            bool supportsInstr = SQLite3Functionality.SupportsInstrOperator;

            if (!supportsInstr)
            {
                if (firstValue is string)
                {
                    // Without INSTR the value becomes a LIKE pattern that matches anywhere in the
                    // column: bo turns into %bo%.
                    firstValue = "%" + (string)firstValue + "%";
                }
            }

            string param = command.AddParameter(firstValue);

            string columnName = filter.Column.SqlName;
            if (!isContains)
            {
                columnName = String.Format("LOWER({0})", columnName);
                param = String.Format("LOWER({0})", param);
            }

            switch (filter.Operator)
            {
                case Operator.Contains:
                case Operator.ContainsIgnoreCase:
                    return supportsInstr
                        ? string.Format("INSTR({0},{1}) > 0", columnName, param)
                        : string.Format("({0} LIKE {1})", columnName, param);
                case Operator.DoesNotContain:
                case Operator.DoesNotContainIgnoreCase:
                    return supportsInstr
                        ? string.Format("INSTR({0},{1}) = 0", columnName, param)
                        : string.Format("({0} NOT LIKE {1})", columnName, param);
                default:
                    throw new Exception("Can't support operator: " + filter.Operator);
            }
        }

        private string GetOrderBy(Sort[] sorts)
        {
            if (sorts.IsNullOrEmpty())
            {
                return string.Empty;
            }

            var sortByList = new List<string>();
            foreach (var sort in sorts)
            {
                // Sorts apply in array order, for example Name ASC, Age DESC.
                sortByList.Add(string.Format("{0} {1}", sort.Column.SqlName, sort.IsAscending ? "ASC" : "DESC"));
            }

            return string.Join(", ", sortByList);
        }

        public Task CommitAsync()
        {
            // Only sets the completion flag; nothing is written until Dispose ends the outermost
            // transaction level.
            return Task.Run(() => this.transaction.Complete());
        }

        public void Dispose()
        {
            // Nulling the field makes a second Dispose do nothing, so the transaction level is
            // released and onDisposed called only once.
            if (this.transaction != null)
            {
                this.transaction.Dispose();
                this.transaction = null;
                this.onDisposed();
            }
        }
    }
}
