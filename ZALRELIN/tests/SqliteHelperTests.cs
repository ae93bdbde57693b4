/*
 * Checks SqliteHelper on a fresh file per test, created in a temporary folder with one table t.
 * The tests cover single statements and batches, failing batches, scalar and list queries, mapping
 * rows to objects and back, DataTable updates, transactions, password-protected files, header
 * checks, DataRowHelper's fallback values and registering a custom function. Failures that the
 * helper logs instead of throwing are caught through a Trace listener. Dispose closes the helper
 * and clears the connection pools before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Xunit;
using ZALRELIN.Common.Data;
using ZALRELIN.Serialization;

namespace ZALRELIN.Tests
{
    public enum Kind { None, Red, Blue }

    /// <summary>
    /// Each member exercises one mapping rule. Name is filled from the title column through its
    /// XmlAttribute. kind is read from text and kindNo from a number. data is read from base64
    /// text. note is NonSerialized and keeps "kept". OnDeserialization receives the source DataRow.
    /// </summary>
    public class Row : IDeserializationCallback
    {
        public long id;
        [XmlAttribute("title")] public string Name;
        public Kind kind { get; set; }
        public Kind kindNo;
        public byte[] data;
        public string text { get; set; }
        [NonSerialized] public string note = "kept";
        public object Sender;
        public void OnDeserialization(object sender) { Sender = sender; }
    }

    /// <summary>
    /// A one-argument scalar SQL function that returns its argument times two as a long.
    /// </summary>
    [SQLiteFunction(Name = "twice", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Twice : SQLiteFunction
    {
        public override object Invoke(object[] args) { return Convert.ToInt64(args[0]) * 2; }
    }

    public class SqliteHelperTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly SqliteHelper db;

        public SqliteHelperTests()
        {
            string file = Path.Combine(dir, "t.db");
            Assert.True(SqliteHelper.CreateNewDB(file));
            db = new SqliteHelper(file);
            db.ExecuteNonQuery("create table t(id integer primary key, title text, kind text, kindNo int, data text, note text)");
        }

        public void Dispose()
        {
            db.Dispose();
            // Pooled connections can keep the file open, which would make the folder delete fail.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns the number of rows inserted.
        /// </summary>
        int Insert(string title)
        {
            return db.ExecuteNonQuery("insert into t(title, kind, kindNo) values(@t, 'blue', 1)", new SQLiteParameter("@t", title));
        }

        /// <summary>
        /// Adds a listener for the duration of the action, so entries written through Trace, as
        /// Loger does, come back as text.
        /// </summary>
        static string Log(Action a)
        {
            var w = new StringWriter();
            var l = new TextWriterTraceListener(w);
            Trace.Listeners.Add(l);
            try { a(); } finally { Trace.Listeners.Remove(l); }
            l.Flush();
            return w.ToString();
        }

        [Fact]
        public void CreatesAndChecksTheFile()
        {
            Assert.True(db.DataBaseExists);
            Assert.True(db.TableExists("t"));
            Assert.False(db.TableExists("nope"));
        }

        [Fact]
        public void RunsStatementsAloneAndAsBatch()
        {
            Assert.Equal(1, Insert("a"));
            Assert.Equal(1, db.GetLastInsertRowId());
            var batch = new[] { "insert into t(title) values(@t)", "update t set note = @t" };
            // Both statements run with the same parameter: 1 row inserted plus 2 rows updated
            // gives 3.
            Assert.Equal(3, db.ExecuteNonQuery(batch, new SQLiteParameter("@t", "b")));
            Assert.Equal(2, db.GetLastInsertRowId());
        }

        [Fact]
        public void FailingBatchRollsBackAndReturnsMinusOne()
        {
            // The second statement fails. The batch returns -1, logs the error, and rolls back the
            // first insert, leaving the count at 0.
            string log = Log(() => Assert.Equal(-1, db.ExecuteNonQuery(new[] { "insert into t(title) values('x')", "insert into nope values(1)" })));
            Assert.Contains("nope", log);
            Assert.Equal(0, db.ExecuteIntScalar("select count(*) from t"));

            Insert("a");
            var insert = new[] { "insert into t(id) values(@id)" };
            // Id 1 already exists, so this batch fails. Ids 2 and 3 succeed through the batch and
            // single-statement overloads.
            Log(() => Assert.Equal(-1, db.ExecuteNonQuery(insert, new SQLiteParameter("@id", 1))));
            Assert.Equal(1, db.ExecuteNonQuery(insert, new SQLiteParameter("@id", 2)));
            Assert.Equal(1, db.ExecuteNonQuery(insert[0], new SQLiteParameter("@id", 3)));
        }

        [Fact]
        public void QueriesToTablesReadersScalarsAndLists()
        {
            Insert("a");
            Insert("b");
            db.ExecuteNonQuery("insert into t(title) values(null)");
            using (DataTable table = db.ExecuteDataTable("select title from t where id < @id", new SQLiteParameter("@id", 3)))
                Assert.Equal(2, table.Rows.Count);
            using (var reader = db.ExecuteReader("select title from t order by id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader.GetString(0));
            }
            // count(*) comes back as a long. For a NULL value, ExecuteScalar gives null, while the
            // int and string forms give 0 and "".
            Assert.Equal(3L, db.ExecuteScalar("select count(*) from t"));
            Assert.Null(db.ExecuteScalar("select title from t where id = 3"));
            Assert.Equal(0, db.ExecuteIntScalar("select title from t where id = 3"));
            Assert.Equal(3L, db.ExecuteInt64Scalar("select max(id) from t"));
            Assert.Equal("", db.ExecuteStringScalar("select title from t where id = 3"));
            Assert.Equal("b", db.ExecuteStringScalar("select title from t where id = @id", new SQLiteParameter("@id", 2)));
            Assert.Equal(new List<long> { 1, 2, 3 }, db.ExecuteList<long>("select id from t order by id"));
            // The value list keeps the NULL title as null. The string list converts each id to
            // text.
            Assert.Equal(new List<object> { "a", "b", null }, db.ExecuteValueList("select title from t order by id"));
            Assert.Equal(new List<string> { "1", "2", "3" }, db.ExecuteStringList("select id from t order by id"));
        }

        [Fact]
        public void MapsRowsToObjectsAndBack()
        {
            // 'RED' must match Kind.Red ignoring case, and 2 must map to Kind.Blue by number. Data
            // is stored as base64 text and comes back as bytes.
            db.ExecuteNonQuery("insert into t(title, kind, kindNo, data, note) values('a', 'RED', 2, @d, 'db')",
                new SQLiteParameter("@d", Convert.ToBase64String(new byte[] { 1, 2 })));
            List<Row> rows = db.ExecuteDataList<Row>("select * from t");
            Row r = Assert.Single(rows);
            Assert.Equal("a", r.Name);
            Assert.Equal(Kind.Red, r.kind);
            Assert.Equal(Kind.Blue, r.kindNo);
            Assert.Equal(new byte[] { 1, 2 }, r.data);
            Assert.Equal("kept", r.note);
            Assert.IsAssignableFrom<DataRow>(r.Sender);
            // A query with no rows gives null rather than throwing.
            Assert.Null(db.ExecuteDataItem<Row>("select * from t where id = 9"));

            r.Name = "b";
            r.id = 2;
            // No row has id 2 yet, but after the update one does, holding the new title, and the
            // call reports one row.
            Assert.Equal(1, db.UpdateDataList("t", new[] { r }));
            Assert.Equal("b", db.ExecuteDataItem<Row>("select * from t where id = 2").Name);

            var blobs = new DataTable();
            blobs.Columns.Add("text", typeof(byte[]));
            // With a byte-array column, a string member is stored as its UTF-8 bytes and decoded
            // again when read back.
            var serializer = new DataSerializer(typeof(Row), blobs);
            serializer.Serialize(new[] { new Row { text = "é" } });
            Assert.Equal(Encoding.UTF8.GetBytes("é"), blobs.Rows[0]["text"]);
            Assert.Equal("é", ((Row)serializer.Deserialize(blobs.Rows[0])).text);
        }

        [Fact]
        public void WritesDataTableInsertsUpdatesAndDeletes()
        {
            Insert("a");
            Insert("b");
            DataTable table = db.ExecuteDataTable("select * from t order by id");
            table.Rows[0]["title"] = "a2";
            table.Rows[1].Delete();
            DataRow added = table.NewRow();
            added["title"] = "c";
            table.Rows.Add(added);
            // One modified row, one deleted row and one added row: 3 changes in all.
            Assert.Equal(3, db.UpdateDataTable("t", table));
            Assert.Equal(new List<string> { "a2", "c" }, db.ExecuteStringList("select title from t order by id"));

            table.Rows[0]["title"] = "a3";
            // The single-row overload writes just that row's latest edit.
            Assert.Equal(1, db.UpdateDataTable("t", table.Rows[0]));
            Assert.Equal("a3", db.ExecuteStringScalar("select title from t where id = 1"));
        }

        [Fact]
        public void UpdateDataTableLogsAndReturnsZeroOnError()
        {
            Insert("a");
            DataTable table = db.ExecuteDataTable("select * from t");
            DataRow row = table.NewRow();
            row["id"] = 1;
            table.Rows.Add(row);
            // The added row repeats id 1, so the write fails. The method returns 0 and logs an
            // Error entry instead of throwing.
            string log = Log(() => Assert.Equal(0, db.UpdateDataTable("t", table)));
            Assert.Contains("[Error] UpdateTableByDataItem error:", log);
        }

        [Fact]
        public void TransactionsCommitOrKeepNothing()
        {
            // Each statement gets its own parameter array, matched by position.
            Assert.True(db.ExecuteTransaction(new[] { "insert into t(title) values(@a)", "insert into t(title) values(@b)" },
                new[] { new[] { new SQLiteParameter("@a", "a") }, new[] { new SQLiteParameter("@b", "b") } }));
            // A failing statement makes the whole transaction return false and undoes the delete
            // before it. A null list also gives false.
            Assert.False(db.ExecuteTransaction(new[] { "delete from t", "insert into nope values(1)" }));
            Assert.False(db.ExecuteTransaction(null));
            Assert.Equal(2, db.ExecuteIntScalar("select count(*) from t"));

            // Execute leaves the transaction open for the caller. Rollback keeps both rows, and
            // Commit applies the delete.
            using (SQLiteTransaction tx = db.Execute(new[] { "delete from t" }, null))
                tx.Rollback();
            Assert.Equal(2, db.ExecuteIntScalar("select count(*) from t"));
            using (SQLiteTransaction tx = db.Execute(new[] { "delete from t" }, null))
                tx.Commit();
            Assert.Equal(0, db.ExecuteIntScalar("select count(*) from t"));

            Insert("a");
            // On failure Execute throws instead of returning, and the delete before the failing
            // statement is not kept: the count ends at 1 + 1.
            Assert.ThrowsAny<SQLiteException>(() => db.Execute(new[] { "delete from t", "insert into nope values(1)" }, null));
            Assert.True(db.ExecuteTransaction(new[] { "insert into t(title) values('b')" }));
            Assert.Equal(2, db.ExecuteIntScalar("select count(*) from t"));
        }

        [Fact]
        public void OpensAnEncryptedFileWithItsPassword()
        {
            string file = Path.Combine(dir, "secret.db");
            var builder = new SQLiteConnectionStringBuilder { DataSource = file, Password = "pw" };
            using (var enc = new SqliteHelper(new SQLiteConnection(builder.ToString())))
                enc.ExecuteNonQuery("create table s(v text); insert into s values('hidden')");
            // The file bytes must not contain the plain SQLite header text.
            Assert.DoesNotContain("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file)));
            using (var enc = new SqliteHelper(file, "pw", false))
                Assert.Equal("hidden", enc.ExecuteStringScalar("select v from s"));
            // Opening without the password fails on the first query.
            using (var enc = new SqliteHelper(file))
                Assert.Throws<SQLiteException>(() => enc.ExecuteStringScalar("select v from s"));

            string plain = Path.Combine(dir, "t.db");
            Insert("a");
            // The plain t.db also opens with the password. Afterwards its header reports it as
            // encrypted, and it still reads with that password.
            using (var enc = new SqliteHelper(plain, "pw", false))
                Assert.Equal("a", enc.ExecuteStringScalar("select title from t"));
            bool exists;
            Assert.True(SqliteHelper.IsEncryptedDB(plain, out exists));
            using (var enc = new SqliteHelper(plain, "pw", false))
                Assert.Equal("a", enc.ExecuteStringScalar("select title from t"));
        }

        [Fact]
        public void DateFormatConstructorFailsOnMissingFile()
        {
            using (var other = new SqliteHelper(Path.Combine(dir, "t.db"), SQLiteDateFormats.ISO8601, DateTimeKind.Utc))
                Assert.Equal(0, other.ExecuteIntScalar("select count(*) from t"));
            // With the date-format constructor, a missing file is not created, so the first query
            // throws.
            using (var missing = new SqliteHelper(Path.Combine(dir, "none.db"), SQLiteDateFormats.Ticks, DateTimeKind.Local, SQLiteJournalModeEnum.Wal))
            {
                Assert.False(missing.DataBaseExists);
                Assert.ThrowsAny<Exception>(() => missing.ExecuteScalar("select 1"));
            }
        }

        [Fact]
        public void IsEncryptedDBReadsTheHeader()
        {
            bool exists;
            // A missing file gives false with exists false. A file too short for a header, or a
            // plain database, gives false with exists true. Any other header counts as encrypted,
            // including the 64-byte header built below from this byte table.
            Assert.False(SqliteHelper.IsEncryptedDB(Path.Combine(dir, "none.db"), out exists));
            Assert.False(exists);
            string shortFile = Path.Combine(dir, "short.db");
            File.WriteAllText(shortFile, "xyz");
            Assert.False(SqliteHelper.IsEncryptedDB(shortFile, out exists));
            Assert.True(exists);
            Assert.False(SqliteHelper.IsEncryptedDB(Path.Combine(dir, "t.db"), out exists));
            string other = Path.Combine(dir, "other.db");
            File.WriteAllText(other, "not a database header at all");
            Assert.True(SqliteHelper.IsEncryptedDB(other, out exists));
            var header = new byte[64];
            new byte[] { 0x4A, 0x50, 0x5B, 0x8E, 0x66, 0xD7, 0xFA, 0x2A, 0xF0, 0x4B, 0xC5, 0x66, 0x2D, 0x1E, 0xDD, 0xC0 }.CopyTo(header, 0);
            File.WriteAllBytes(other, header);
            Assert.True(SqliteHelper.IsEncryptedDB(other, out exists));
        }

        [Fact]
        public void DataRowHelperGivesSafeValues()
        {
            var table = new DataTable();
            table.Columns.Add("n", typeof(object));
            DataRow good = table.Rows.Add("12");
            DataRow bad = table.Rows.Add("x");
            DataRow none = table.Rows.Add(DBNull.Value);
            DataRow bytes = table.Rows.Add(new byte[] { 7 });
            // Good values convert, and SafeGetBuffer gives null for anything that is not a byte
            // array.
            Assert.Equal(12, DataRowHelper.SafeGetInt(good, "n"));
            Assert.Equal(12L, DataRowHelper.SafeGetLong(good, "n"));
            Assert.Equal("12", DataRowHelper.SafeGetStr(good, "n"));
            Assert.Equal(new byte[] { 7 }, DataRowHelper.SafeGetBuffer(bytes, "n"));
            Assert.Null(DataRowHelper.SafeGetBuffer(good, "n"));
            // Unreadable or NULL values fall back to int.MinValue, long.MinValue, false or the
            // given default. A failed int read is logged with the column name.
            string log = Log(() => Assert.Equal(int.MinValue, DataRowHelper.SafeGetInt(bad, "n")));
            Assert.Contains("SafeGetInt Param name:n", log);
            Assert.Equal(long.MinValue, DataRowHelper.SafeGetLong(bad, "n"));
            Assert.False(DataRowHelper.SafeGetBoolean(bad, "n"));
            Assert.Equal(int.MinValue, DataRowHelper.SafeGetInt(none, "n"));
            Assert.Equal(long.MinValue, DataRowHelper.SafeGetLong(none, "n"));
            Assert.False(DataRowHelper.SafeGetBoolean(none, "n"));
            Assert.Equal("d", DataRowHelper.SafeGetStr(none, "n", "d"));
        }

        [Fact]
        public void RegistersACustomFunctionTwice()
        {
            // Registering the same function type twice must not fail, and a new connection can
            // then call it: twice(21) is 42.
            SQLiteFunctionHelper.SafeRegisterFunction(typeof(Twice));
            SQLiteFunctionHelper.SafeRegisterFunction(typeof(Twice));
            using (var other = new SqliteHelper(Path.Combine(dir, "t.db")))
                Assert.Equal(42, other.ExecuteIntScalar("select twice(21)"));
        }
    }
}
