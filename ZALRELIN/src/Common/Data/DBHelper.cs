/*
 * Wraps one SQLite connection in a helper that runs text commands, fills DataTables, turns them
 * into typed lists and writes DataTables back to named tables. Each distinct command text gets one
 * prepared command and data adapter. These are cached for the helper's life and reused with fresh
 * parameters on later calls. Each table name likewise gets one cached adapter with generated
 * insert, update and delete commands. The connection opens lazily on the first call that needs it,
 * and the query, non-query, scalar and transaction methods run under a lock on the helper.
 * DataRowHelper reads typed column values from rows with fallbacks in place of exceptions, and
 * SQLiteFunctionHelper registers custom SQL functions and ignores any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;
using ZALRELIN.Serialization;
namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// Dispose releases every cached adapter and table and the connection, including a connection
    /// passed in by the caller. The instance cannot be used afterwards, because the connection
    /// field becomes null.
    /// </summary>
    public sealed class SqliteHelper : IDisposable
    {
        /// <summary>
        /// Per-table state for the write path: the adapter from AddTableAdapter, a DataTable that
        /// holds the table's columns and is emptied before each reuse, and the DataSerializer for
        /// the list element type. The serializer stays null until a typed list is first written.
        /// </summary>
        internal class DataTableSerializer : IDisposable
        {
            public DataTable table;
            public SQLiteDataAdapter dataAdapter;
            public DataSerializer serializer;
            public void Dispose()
            {
                // Expects table and dataAdapter to be set, since GetSerializer assigns both before
                // caching an entry. The serializer is only dropped, not disposed.
                table.Dispose();
                table = null;
                dataAdapter.Dispose();
                dataAdapter = null;
                serializer = null;
            }
        }
        /// <summary>
        /// One prepared command per distinct command text. It also holds a data adapter made on the
        /// first fill and a DataTable that keeps only the result's column schema.
        /// </summary>
        private class CommandDataAdapter : IDisposable
        {
            public SQLiteCommand Command;

            public SQLiteDataAdapter dataAdapter;

            public DataTable table;
            public CommandDataAdapter(SQLiteConnection connection, string commandText, params SQLiteParameter[] p)
            {
                Command = new SQLiteCommand(commandText, connection);
                Command.Parameters.Clear();
                Command.Connection = connection;
                Command.CommandText = commandText;
                // The timeout is in seconds.
                Command.CommandTimeout = 60;
                if (p != null)
                {
                    Command.Parameters.AddRange(p);
                }
                // Prepare runs once here; later calls with the same text go through
                // UpdateParameters instead of building a new command.
                Command.Prepare();
            }
            public void Dispose()
            {
                // The adapter and command fields are cleared before disposal, so a repeated
                // Dispose skips them.
                var dataAdapter = this.dataAdapter;
                if (dataAdapter != null)
                {
                    this.dataAdapter = null;
                    dataAdapter.Dispose();
                }
                var command = this.Command;
                if (command != null)
                {
                    this.Command = null;
                    command.Dispose();
                }
                var dataTable = this.table;
                if (dataTable != null)
                {
                    dataTable.Dispose();
                }
            }
            /// <summary>
            /// A null array keeps the parameters from the previous call with the same text. Only a
            /// non-null array, even an empty one, replaces them. The statement is reset first, as
            /// one that failed last time takes no new values; the reset rethrows that old error,
            /// which is dropped.
            /// </summary>
            public void UpdateParameters(params SQLiteParameter[] p)
            {
                try
                {
                    Command.Reset();
                }
                catch (SQLiteException)
                {
                }
                if (p != null)
                {
                    Command.Parameters.Clear();
                    Command.Parameters.AddRange(p);
                }
            }
            /// <summary>
            /// The first call fills a new table to learn the columns and returns a copy of it. It
            /// then empties the cached table and accepts changes, so that table holds schema only.
            /// Later calls clone that schema, which carries no rows, and fill the clone. Every call
            /// thus returns a new table that the caller owns and may dispose, as ExecuteDataList
            /// does. Example: two calls to "select id from t" return two separate tables, and the
            /// cached one stays at zero rows.
            /// </summary>
            public DataTable FillTable()
            {
                DataTable result;
                if (table == null)
                {
                    table = new DataTable();
                    DataAdapter.Fill(table);
                    result = table.Copy();
                    table.Clear();
                    // AcceptChanges after Clear leaves no pending row state in the cached
                    // template.
                    table.AcceptChanges();
                }
                else
                {
                    result = table.Clone();
                    DataAdapter.Fill(result);
                }
                return result;
            }
            /// <summary>
            /// Built on first use and bound to Command, so it sees parameters set later by
            /// UpdateParameters.
            /// </summary>
            public SQLiteDataAdapter DataAdapter
            {
                get
                {
                    if (dataAdapter == null)
                    {
                        dataAdapter = new SQLiteDataAdapter(Command);
                    }
                    return dataAdapter;
                }
            }
        }
        /// <summary>
        /// The single connection that every command and adapter uses; it is null after Dispose.
        /// </summary>
        private SQLiteConnection connection;

        /// <summary>
        /// Keyed by the table name or select text passed to the update methods.
        /// </summary>
        private Dictionary<string, DataTableSerializer> tables = new Dictionary<string, DataTableSerializer>();

        /// <summary>
        /// Keyed by exact command text, so texts that differ only in case or spacing get separate
        /// prepared commands. Entries are never removed before Dispose.
        /// </summary>
        private Dictionary<string, CommandDataAdapter> dataAdapters = new Dictionary<string, CommandDataAdapter>();
        /// <summary>
        /// The password constructor sets this from the file check, and the date-format constructor
        /// forces it to true. The connection constructor leaves it false.
        /// </summary>
        private bool exists;
        /// <summary>
        /// Makes up to two passes. A SQLiteException is rethrown at once, unless it reports a
        /// non-database file while a password is set; then OpenAndSetPassword supplies the
        /// connection. Any other exception waits 200 ms and retries, and it is rethrown on the
        /// second pass. The connection stays closed unless a password had to be applied. Example:
        /// an existing plain file with password "k" is opened and re-keyed to "k". A missing file
        /// ends up with no password and is created by the first open.
        /// </summary>
        public SqliteHelper(string src, string password, bool pooling)
        {
            int attempts = 2;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    // A missing file gets an empty password, and the connection string carries
                    // Password only when the header looks encrypted; a plain file is encrypted below.
                    bool encrypted = IsEncryptedDB(src, out exists);
                    if (!exists)
                    {
                        password = string.Empty;
                    }
                    SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
                    builder.DataSource = src;
                    if (encrypted && !string.IsNullOrEmpty(password))
                    {
                        builder.Password = password;
                    }
                    builder.Pooling = pooling;
                    connection = new SQLiteConnection(builder.ToString());
                    if (exists && !encrypted && !string.IsNullOrEmpty(password))
                    {
                        connection.Open();
                        connection.ChangePassword(password);
                    }
                }
                catch (SQLiteException ex)
                {
                    if (ex.ResultCode == SQLiteErrorCode.NotADb && !string.IsNullOrEmpty(password))
                    {
                        connection = OpenAndSetPassword(src, password, pooling);
                    }
                    else
                    {
                        throw;
                    }
                    // If a pass remains, the continue runs the try again, which rebuilds and
                    // replaces this connection. After the final pass, the connection from
                    // OpenAndSetPassword is the one kept.
                    continue;
                }
                catch (Exception)
                {
                    if (i >= attempts - 1)
                    {
                        throw;
                    }
                    // With two attempts, only the first non-SQLite failure reaches this pause and
                    // gets retried.
                    Thread.Sleep(200);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Opens with the password in the connection string, then sets that same password with
        /// ChangePassword. The returned connection is open.
        /// </summary>
        static SQLiteConnection OpenAndSetPassword(string src, string password, bool pooling)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = src;
            if (!string.IsNullOrEmpty(password))
            {
                builder.Password = password;
            }
            builder.Pooling = pooling;
            var conn = new SQLiteConnection(builder.ToString());
            conn.Open();
            conn.ChangePassword(password);
            return conn;
        }
        /// <summary>
        /// Uses an empty password without pooling, so no password is set or applied. A missing file
        /// is created on first open.
        /// </summary>
        public SqliteHelper(string src) :this(src, string.Empty, false)
        {
        }
        /// <summary>
        /// Keeps the provider's default journal mode.
        /// </summary>
        public SqliteHelper(string src, SQLiteDateFormats dateTimeFormat, DateTimeKind dateTimeKind) : this(src, dateTimeFormat, dateTimeKind, SQLiteJournalModeEnum.Default)
        {            
        }
        /// <summary>
        /// Skips the header check and marks the file as existing. Pooling is off, and FailIfMissing
        /// makes the first open fail if the file is absent instead of creating it.
        /// </summary>
        public SqliteHelper(string src, SQLiteDateFormats dateTimeFormat, DateTimeKind dateTimeKind,SQLiteJournalModeEnum journalMode)
        {
            exists = true;
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = src;
            builder.Pooling = false;
            builder.FailIfMissing = true;
            builder.DateTimeFormat = dateTimeFormat;
            builder.DateTimeKind = dateTimeKind;
            builder.JournalMode = journalMode;
            connection = new SQLiteConnection(builder.ToString());
        }
        /// <summary>
        /// Adopts the given connection without opening it. Dispose will close and dispose it, and
        /// Exists stays false.
        /// </summary>
        public SqliteHelper(SQLiteConnection connection)
        {
            this.connection = connection;
        }
        /// <summary>
        /// Opens the connection if needed. It then either reuses the cached command for this exact
        /// text with the new parameters, or builds and caches a new one. It takes no lock itself;
        /// ExecuteDataTable calls it under the lock.
        /// </summary>
        private CommandDataAdapter GetDataAdapter(string commandText, params SQLiteParameter[] p)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            CommandDataAdapter commandDataAdapter;
            if (dataAdapters.TryGetValue(commandText, out commandDataAdapter))
            {
                commandDataAdapter.UpdateParameters(p);
            }
            else
            {
                commandDataAdapter = new CommandDataAdapter(connection, commandText, p);
                dataAdapters.Add(commandText, commandDataAdapter);
            }
            return commandDataAdapter;
        }
        /// <summary>
        /// Same lookup as GetDataAdapter, but returns the cached command's lazily built adapter.
        /// </summary>
        private SQLiteDataAdapter GetAdapter(string commandText, params SQLiteParameter[] p)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            CommandDataAdapter commandDataAdapter;
            if (dataAdapters.TryGetValue(commandText, out commandDataAdapter))
            {
                commandDataAdapter.UpdateParameters(p);
            }
            else
            {
                commandDataAdapter = new CommandDataAdapter(connection, commandText, p);
                dataAdapters.Add(commandText, commandDataAdapter);
            }
            return commandDataAdapter.DataAdapter;
        }
        /// <summary>
        /// Same lookup, but returns the cached command itself. Every non-query, reader, scalar and
        /// transaction method reaches the database through here.
        /// </summary>
        private SQLiteCommand GetCommand(string commandText, params SQLiteParameter[] p)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            CommandDataAdapter commandDataAdapter;
            if (dataAdapters.TryGetValue(commandText, out commandDataAdapter))
            {
                commandDataAdapter.UpdateParameters(p);
            }
            else
            {
                commandDataAdapter = new CommandDataAdapter(connection, commandText, p);
                dataAdapters.Add(commandText, commandDataAdapter);
            }
            return commandDataAdapter.Command;
        }
        /// <summary>
        /// Returns a new table per call from FillTable. A null p, as the overload below passes,
        /// reuses whatever parameters the cached command had last.
        /// </summary>
        public DataTable ExecuteDataTable(string cmdText, params SQLiteParameter[] p)
        {
            lock (this)
            {
                CommandDataAdapter dataAdapter = GetDataAdapter(cmdText, p);
                return dataAdapter.FillTable();
            }
        }
        public DataTable ExecuteDataTable(string cmdText)
        {
            return ExecuteDataTable(cmdText, null);
        }
        /// <summary>
        /// Fills a table, converts it to a list of T through DataSerializer, and disposes the table
        /// afterwards.
        /// </summary>
        public List<T> ExecuteDataList<T>(string cmdText, params SQLiteParameter[] p)
        {
            using (DataTable dt = ExecuteDataTable(cmdText, p))
            {
                if (dt != null)
                {
                    DataSerializer dataSerializer = new DataSerializer(typeof(T), dt);
                    return dataSerializer.Deserialize<T>();
                }
                else
                {
                    return null;
                }
            }
        }
        public List<T> ExecuteDataList<T>(string cmdText)
        {
            return ExecuteDataList<T>(cmdText, null);
        }
        /// <summary>
        /// Reads the whole result into a list and returns its first element. An empty result gives
        /// default(T), which is null for classes and zero for numbers.
        /// </summary>
        public T ExecuteDataItem<T>(string cmdText, params SQLiteParameter[] p)
        {
            List<T> list = ExecuteDataList<T>(cmdText, p);
            if (list != null && list.Count > 0)
            {
                return list[0];
            }
            else
            {
                return default(T);
            }
        }
        public T ExecuteDataItem<T>(string cmdText)
        {
            return ExecuteDataItem<T>(cmdText, null);
        }
        /// <summary>
        /// Takes column 0 of each row with an unboxing cast, so T must be the exact runtime type of
        /// the stored value. A DBNull or a value of another type throws InvalidCastException. An
        /// empty result gives an empty list.
        /// </summary>
        public List<T> ExecuteList<T>(string cmdText, params SQLiteParameter[] p)
        {
            List<T> list = new List<T>();
            using (DataTable dataTable = ExecuteDataTable(cmdText, p))
            {
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        list.Add((T)dataRow[0]);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Streams column 0 through a reader and maps DBNull to null. The using block disposes the
        /// reader.
        /// </summary>
        public List<object> ExecuteValueList(string cmdText, params SQLiteParameter[] p)
        {
            List<object> list = new List<object>();
            using (SQLiteDataReader reader = ExecuteReader(cmdText, p))
            {
                while (reader.Read())
                {
                    object item = null;
                    if (!reader.IsDBNull(0))
                    {
                        item = reader.GetValue(0);
                    }
                    list.Add(item);
                }
            }
            return list;
        }
        /// <summary>
        /// Like ExecuteValueList, but converts each non-null value with Convert.ToString. DBNull
        /// rows stay null in the list.
        /// </summary>
        public List<string> ExecuteStringList(string cmdText, params SQLiteParameter[] p)
        {
            List<string> list = new List<string>();
            using (SQLiteDataReader reader = ExecuteReader(cmdText, p))
            {
                while (reader.Read())
                {
                    string item = null;
                    if (!reader.IsDBNull(0))
                    {
                        item = Convert.ToString(reader.GetValue(0));
                    }
                    list.Add(item);
                }
            }
            return list;
        }
        /// <summary>
        /// Text that starts with "select", in any case, is used as the select command unchanged.
        /// Any other text is taken as a table name and wrapped in a select with limit 0, which
        /// returns the columns but no rows. The command builder derives parameterized insert,
        /// update and delete commands from that select.
        /// </summary>
        private SQLiteDataAdapter AddTableAdapter(string tableName)
        {
            string commandText = tableName;
            if (!commandText.StartsWith("select", StringComparison.OrdinalIgnoreCase))
            {
                commandText = string.Format("select * from {0} limit 0", tableName);
            }
            SQLiteCommand selectCommand = new SQLiteCommand(commandText, connection);
            SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter(selectCommand);
            SQLiteCommandBuilder builder = new SQLiteCommandBuilder(dataAdapter);
            // OverwriteChanges keys update and delete on the primary key only, and SetAllValues
            // false writes only changed columns.
            builder.ConflictOption = ConflictOption.OverwriteChanges;
            builder.SetAllValues = false;
            dataAdapter.InsertCommand = builder.GetInsertCommand(true);
            // Update and delete need key columns in the select. Without them, generation throws
            // and the error is logged, but the adapter can still insert.
            try
            {
                dataAdapter.DeleteCommand = builder.GetDeleteCommand(true);
                dataAdapter.UpdateCommand = builder.GetUpdateCommand(true);
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Build Command Error: ", ex);
            }
            return dataAdapter;
        }
        private SQLiteDataAdapter CheckAddTableAdapter(string tableName, Type objType)
        {
            // A cached table is not emptied here: UpdateDataList has just filled it.
            DataTableSerializer serializer;
            if (!tables.TryGetValue(tableName, out serializer))
                serializer = GetSerializer(tableName, objType);
            return serializer.dataAdapter;
        }
        /// <summary>
        /// For an uncached name, builds the adapter, fills a new table from its select to get the
        /// columns, and caches both. For a cached name, it only clears the rows. A select text
        /// given as the name loads real rows on the first call, and they stay until the next call
        /// clears them.
        /// </summary>
        internal DataTableSerializer GetSerializer(string tableName, Type objType)
        {
            DataTableSerializer retSerializer = null;
            if (!tables.TryGetValue(tableName, out retSerializer))
            {
                retSerializer = new DataTableSerializer();
                retSerializer.dataAdapter = AddTableAdapter(tableName);
                retSerializer.table = new DataTable();
                retSerializer.dataAdapter.Fill(retSerializer.table);
                tables.Add(tableName, retSerializer);
            }
            else
            {
                retSerializer.table.Clear();
            }
            // A table first written through UpdateDataTable has no type yet; the first list sets it.
            if (retSerializer.serializer == null && objType != null)
                retSerializer.serializer = new DataSerializer(objType, retSerializer.table);
            return retSerializer;
        }
        /// <summary>
        /// Sends each row according to its RowState: added rows through insert, modified rows
        /// through update and deleted rows through delete. Unchanged rows send nothing. Returns the
        /// count of affected rows. Errors are logged rather than thrown and give 0, because
        /// retCount is assigned only if Update returns. Unlike the query methods, this takes no
        /// lock.
        /// </summary>
        public int UpdateDataTable(string tableName, DataTable table)
        {
            int retCount = 0;
            // A null type never sets a serializer; UpdateDataList does that.
            var dataAdapter = CheckAddTableAdapter(tableName, null);
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            try
            {
                retCount = dataAdapter.Update(table);                
            }
            catch (Exception ex)
            {
                Loger.Write("UpdateTableByDataItem error: ", ex);
            }
            return retCount;
        }
        /// <summary>
        /// Same as the table overload, but limited to the given rows.
        /// </summary>
        public int UpdateDataTable(string tableName, DataRow[] rows)
        {
            int retCount = 0;
            var dataAdapter = CheckAddTableAdapter(tableName, null);
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            try
            {
                retCount = dataAdapter.Update(rows);
            }
            catch (Exception ex)
            {
                Loger.Write("UpdateTableByDataItem error:", ex);
            }
            return retCount;
        }
        public int UpdateDataTable(string tableName, DataRow row)
        {
            return UpdateDataTable(tableName, new DataRow[] { row });
        }
        /// <summary>
        /// Clears or creates the cached table for this name, serializes the list through the
        /// table's DataSerializer, and writes the result with UpdateDataTable. The serialized table
        /// is disposed afterwards.
        /// </summary>
        public int UpdateDataList<T>(string tableName, IList<T> dataList)
        {
            DataTableSerializer tableSerializer = GetSerializer(tableName, typeof(T));
            using (DataTable dataTable = tableSerializer.serializer.Serialize<T>(dataList))
            {
                return UpdateDataTable(tableName, dataTable);
            }
        }
        /// <summary>
        /// Runs the shared cached command for this text and returns the affected row count.
        /// </summary>
        public int ExecuteNonQuery(string cmdText, params SQLiteParameter[] p)
        {
            lock (this)
            {
                SQLiteCommand command = GetCommand(cmdText, p);
                return command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs every text inside one transaction and binds the same parameter array to each. With
        /// a null array, each command keeps its earlier parameters. Returns the sum of affected
        /// rows. On any failure it logs, rolls back and returns -1, so no exception leaves. An
        /// empty array commits nothing and returns 0. Example: two updates that touch 3 and 2 rows
        /// return 5.
        /// </summary>
        public int ExecuteNonQuery(string[] cmdTexts, params SQLiteParameter[] p)
        {
            lock (this)
            {
                int retVal = 0;
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                SQLiteTransaction trans = connection.BeginTransaction();
                try
                {
                    foreach (var cmdText in cmdTexts)
                    {
                        SQLiteCommand command = GetCommand(cmdText, p);
                        command.Transaction = trans;
                        try
                        {
                            retVal += command.ExecuteNonQuery();
                        }
                        finally
                        {
                            // Later calls reuse the same cached command, so detaching it here
                            // keeps it from holding a transaction that is disposed below.
                            command.Transaction = null;
                        }
                    }
                    trans.Commit();
                }
                catch (Exception e)
                {
                    Loger.Write(e);
                    trans.Rollback();
                    retVal = -1;
                }
                finally
                {
                    trans.Dispose();
                }
                return retVal;
            }
        }

        public DataTable ExecuteQuery(string sql)
        {
            return ExecuteDataTable(sql, null);
        }

        /// <summary>
        /// last_insert_rowid is per connection. It reports the latest insert made through any
        /// command on this helper's connection, or 0 if there was none.
        /// </summary>
        public long GetLastInsertRowId()
        {            
            return ExecuteInt64Scalar("select last_insert_rowid() as newid");
        }        
        public int ExecuteNonQuery(string cmdText)
        {
            return ExecuteNonQuery(cmdText, null);
        }
        /// <summary>
        /// The lock covers only starting the reader; the caller reads it and disposes it.
        /// </summary>
        public SQLiteDataReader ExecuteReader(string cmdText, params SQLiteParameter[] p)
        {
            lock (this)
            {
                SQLiteCommand command = GetCommand(cmdText, p);
                return command.ExecuteReader(CommandBehavior.Default);
            }
        }
        /// <summary>
        /// DBNull is returned as null, and a query with no rows also gives null from ExecuteScalar.
        /// </summary>
        public object ExecuteScalar(string cmdText, params SQLiteParameter[] p)
        {
            lock (this)
            {
                SQLiteCommand command = GetCommand(cmdText, p);
                object obj = command.ExecuteScalar();
                if (obj is DBNull)
                {
                    return null;
                }
                else
                {
                    return obj;
                }
            }
        }
        public object ExecuteScalar(string cmdText)
        {
            return ExecuteScalar(cmdText, null);
        }
        /// <summary>
        /// A NULL or missing value reaches here as null, which Convert.ToInt32 maps to 0. Example:
        /// max(x) over an empty table gives 0.
        /// </summary>
        public int ExecuteIntScalar(string cmdText, params SQLiteParameter[] p)
        {
            object obj = ExecuteScalar(cmdText, p);
            if (obj is DBNull)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }
        /// <summary>
        /// A NULL or missing value reaches here as null, which Convert.ToInt64 maps to 0.
        /// </summary>
        public long ExecuteInt64Scalar(string cmdText)
        {
            object obj = ExecuteScalar(cmdText, null);
            if (obj is DBNull)
            {
                return 0L;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        public string ExecuteStringScalar(string cmdText)
        {
            return ExecuteStringScalar(cmdText, null);
        }
        /// <summary>
        /// A NULL or missing value reaches here as null, which Convert.ToString maps to an empty
        /// string.
        /// </summary>
        public string ExecuteStringScalar(string cmdText, params SQLiteParameter[] p)
        {
            object obj = ExecuteScalar(cmdText, p);
            if (obj is DBNull)
            {
                return string.Empty;
            }
            else
            {
                return Convert.ToString(obj);
            }
        }
        /// <summary>
        /// Checks the file named by the connection's Data Source. Any failure gives false,
        /// including a read after Dispose has cleared the connection.
        /// </summary>
        public bool DataBaseExists
        {
            get
            {
                try
                {
                    string dataSource = new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
                    return File.Exists(dataSource);
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Compares name as SQLite compares text by default, so the case must match. Views and
        /// temporary tables are not counted.
        /// </summary>
        public bool TableExists(string tableName)
        {
            string cmdText = "SELECT COUNT(*) FROM sqlite_master where type='table' and name=@name";
            SQLiteParameter[] p = new SQLiteParameter[]
            {
                new SQLiteParameter("@name", tableName)
            };
            return ExecuteIntScalar(cmdText, p) > 0;
        }
        public bool ExecuteTransaction(string[] cmdArray)
        {
            return ExecuteTransaction(cmdArray, null);
        }
        /// <summary>
        /// Runs each command in one transaction. When ps is given, ps[i] binds the i-th command, so
        /// ps needs at least as many entries as cmdArray; a null entry keeps that command's earlier
        /// parameters. Any failure, including a short ps, rolls back and returns false without
        /// throwing. An empty array commits and returns true.
        /// </summary>
        public bool ExecuteTransaction(string[] cmdArray, SQLiteParameter[][] ps)
        {
            if (cmdArray == null)
            {
                return false;
            }
            else
            {
                lock (this)
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    try
                    {
                        for (int i = 0; i < cmdArray.Length; i++)
                        {
                            SQLiteCommand command;
                            if (ps == null)
                            {
                                command = GetCommand(cmdArray[i], null);
                            }
                            else
                            {
                                command = GetCommand(cmdArray[i], ps[i]);
                            }
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                        return true;
                    }
                    catch
                    {
                        transaction.Rollback();
                        return false;
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Runs the commands inside a transaction and returns that transaction still open. The
        /// caller must commit or roll it back, and must dispose it. A failing command rolls back
        /// and disposes the transaction, then throws. Returns null for a null cmdArray.
        /// </summary>
        public SQLiteTransaction Execute(string[] cmdArray, SQLiteParameter[][] ps)
        {
            if (cmdArray == null)
            {
                return null;
            }
            else
            {
                lock (this)
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    SQLiteTransaction transaction = connection.BeginTransaction();
                    try
                    {
                        // As in ExecuteTransaction, ps[i] binds the i-th command when ps is given.
                        for (int i = 0; i < cmdArray.Length; i++)
                        {
                            SQLiteCommand command;
                            if (ps == null)
                            {
                                command = GetCommand(cmdArray[i], null);
                            }
                            else
                            {
                                command = GetCommand(cmdArray[i], ps[i]);
                            }
                            command.ExecuteNonQuery();
                        }
                    }
                    catch
                    {
                        transaction.Rollback();
                        transaction.Dispose();
                        throw;
                    }
                    // The lock ends here, while the transaction stays open on the shared
                    // connection.
                    return transaction;
                }
            }
        }
        /// <summary>
        /// Dispose(false) does nothing, since all cleanup sits in the disposing branch.
        /// </summary>
        ~SqliteHelper()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public void Close()
        {
            Dispose();
        }
        /// <summary>
        /// Disposes the cached table state, then the command adapters, then closes and disposes the
        /// connection. Each field is checked and cleared, so a repeated call does nothing. A failed
        /// close is logged, and the connection is still disposed.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (tables != null)
                {
                    foreach (var item in tables)
                    {
                        item.Value.Dispose();
                    }
                    tables = null;
                }
                var tempAdapters = dataAdapters;
                if (tempAdapters != null)
                {
                    dataAdapters = null;
                    foreach (var item in tempAdapters)
                    {
                        item.Value.Dispose();
                    }
                }
                var tempConnection = connection;
                if (tempConnection != null)
                {
                    try
                    {
                        if (tempConnection.State == ConnectionState.Open)
                            tempConnection.Close();
                    }
                    catch (Exception ex)
                    {
                        Loger.Write(ex);
                    }
                    tempConnection.Dispose();
                    connection = null;
                }
            }

        }
        /// <summary>
        /// Creates an empty database file at savepath. A failure is logged and gives false instead
        /// of throwing. The password constructor sees a zero-length file as existing and
        /// unencrypted, so it sets the password on it.
        /// </summary>
        public static bool CreateNewDB(string savepath)
        {
            bool result = true;
            try
            {
                SQLiteConnection.CreateFile(savepath);
            }
            catch (Exception ex)
            {
                result = false;
                Loger.WriteLine("CreateNewDB failed: " + ex, LogLevel.Error);
            }
            return result;
        }

        /// <summary>
        /// Returns true when the file exists, is longer than 15 bytes, and its first 15 bytes, read
        /// as one character each, do not read "SQLite format 3". A missing file, a short file or
        /// any read error gives false. The exists output is set before any of these checks.
        /// </summary>
        public static bool IsEncryptedDB(string path, out bool exists)
        {
            if (exists = File.Exists(path))
            {
                try
                {
                    // ReadWrite sharing lets the header be read while another connection has the
                    // file open.
                    using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (fileStream.Length > "SQLite format 3".Length)
                        {
                            BinaryReader binaryReader = new BinaryReader(fileStream, Encoding.ASCII);
                            char[] chars = binaryReader.ReadChars("SQLite format 3".Length);
                            return !string.Equals(new string(chars), "SQLite format 3");
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            return false;
        }
        /// <summary>
        /// Reflects the file check made in the constructor, not the file's current state.
        /// </summary>
        public bool Exists
        {
            get { return exists; }
        }
        /// <summary>
        /// Exposes the shared connection. Work done through it directly bypasses the helper's lock
        /// and command cache.
        /// </summary>
        public SQLiteConnection Connection
        {
            get { return connection; }
        }
    }

    /// <summary>
    /// Reads typed column values from a DataRow with fixed fallbacks in place of conversion errors.
    /// An unknown column name still throws from the row indexer.
    /// </summary>
    public static class DataRowHelper
    {
        /// <summary>
        /// Returns the value only if it is a byte array; DBNull or any other type gives null.
        /// </summary>
        public static byte[] SafeGetBuffer(DataRow row, string name)
        {
            byte[] buffer = null;
            object obj = row[name];
            if (obj is byte[])
            {
                buffer = (byte[])obj;
            }
            return buffer;
        }
        /// <summary>
        /// DBNull and failed conversions both give int.MinValue, which marks missing or bad values;
        /// a failed conversion is also logged. Example: "12" gives 12, while "abc" or the long
        /// 5000000000 gives int.MinValue.
        /// </summary>
        public static int SafeGetInt(DataRow row, string name)
        {
            int result = 0;
            object obj = row[name];
            if (!(obj is DBNull))
            {
                try
                {
                    result = Convert.ToInt32(obj);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(string.Format("SafeGetInt Param name:{0} valueObj{1}", name, obj.ToString()), ex);
                    result = int.MinValue;
                }
            }
            else
            {
                result = int.MinValue;
            }
            return result;
        }
        /// <summary>
        /// Same rules, with long.MinValue as the marker.
        /// </summary>
        public static long SafeGetLong(DataRow row, string name)
        {
            long result = 0;
            object obj = row[name];
            if (!(obj is DBNull))
            {
                try
                {
                    result = Convert.ToInt64(obj);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(string.Format("SafeGetLong Param name:{0} valueObj{1}", name, obj.ToString()), ex);
                    result = long.MinValue;
                }
            }
            else
            {
                result = long.MinValue;
            }
            return result;
        }
        /// <summary>
        /// DBNull or a failed conversion gives false. Numbers convert as true when nonzero. Strings
        /// must read "True" or "False" in any case, so "1" fails and gives false.
        /// </summary>
        public static bool SafeGetBoolean(DataRow row, string name)
        {
            bool result = false;
            object obj = row[name];
            if (!(obj is DBNull))
            {
                try
                {
                    result = Convert.ToBoolean(obj);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(string.Format("SafeGetBoolean Param name:{0} valueObj{1}", name, obj.ToString()), ex);
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// DBNull gives defaultValue; anything else goes through Convert.ToString.
        /// </summary>
        public static string SafeGetStr(DataRow row, string name, string defaultValue)
        {
            string result = defaultValue;
            object obj = row[name];
            if (!(obj is DBNull))
            {
                try
                {
                    result = Convert.ToString(obj);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(string.Format("SafeGetStr Param name:{0} valueObj{1}", name, obj.ToString()), ex);
                    result = defaultValue;
                }
            }
            return result;
        }
        public static string SafeGetStr(DataRow row, string name)
        {
            return SafeGetStr(row, name, string.Empty);
        }
    }

}

namespace System.Data.SQLite
{
    /// <summary>
    /// Declared in the System.Data.SQLite namespace, so code that imports that provider sees it
    /// without another using.
    /// </summary>
    public static class SQLiteFunctionHelper
    {
        /// <summary>
        /// Passes the function type to the provider's registration and ignores any exception, so a
        /// failed registration leaves no trace.
        /// </summary>
        public static void SafeRegisterFunction(Type func)
        {
            try
            {
                SQLiteFunction.RegisterFunction(func);
            }
            catch (Exception)
            {
            }
        }
    }
}
