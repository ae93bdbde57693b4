/*
 * Shows the helper in use on two files in the folder given as the first argument, or the current
 * folder. It writes rows, reads them into objects, edits the objects and writes them back, and
 * sums a column. It then creates a password-protected file, checks its header, and reads the file
 * again with the password.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ZALRELIN.Common.Data;

namespace ZALRELIN.Example
{
    /// <summary>
    /// Mixes a field and a property, so the mapping shown below covers both kinds of member.
    /// </summary>
    public class Note
    {
        public string Title;
        public int Stars { get; set; }
    }

    /// <summary>
    /// A short tour of SqliteHelper: a plain file and an encrypted one, in the folder given as the
    /// first argument (the current folder by default).
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : ".";
            string plain = Path.Combine(dir, "example.db");
            SqliteHelper.CreateNewDB(plain);
            using (var db = new SqliteHelper(plain))
            {
                db.ExecuteNonQuery("create table notes(id integer primary key, title text, stars int)");
                // Each note's stars start as its title's length: 5 and 6.
                foreach (var title in new[] { "first", "second" })
                    db.ExecuteNonQuery("insert into notes(title, stars) values(@t, @s)",
                        new SQLiteParameter("@t", title), new SQLiteParameter("@s", title.Length));
                // Each result row becomes a Note, filled by column name. The id column has no
                // member here.
                List<Note> notes = db.ExecuteDataList<Note>("select * from notes order by id");
                foreach (var n in notes)
                    Console.WriteLine("read: {0} {1}", n.Title, n.Stars);
                foreach (var n in notes)
                {
                    n.Title += " copy";
                    n.Stars++;
                }
                // Prints the count that UpdateDataList returns for the edited notes.
                Console.WriteLine("written back: {0}", db.UpdateDataList("notes", notes));
                foreach (var n in db.ExecuteDataList<Note>("select * from notes order by id"))
                    Console.WriteLine("read: {0} {1}", n.Title, n.Stars);
                // After the increments the stars are 6 and 7, so the sum is 13.
                Console.WriteLine("total stars: {0}", db.ExecuteIntScalar("select sum(stars) from notes"));
            }

            string secret = Path.Combine(dir, "secret.db");
            // Removes any file from an earlier run, so the table is created in an empty file.
            File.Delete(secret);
            var builder = new SQLiteConnectionStringBuilder { DataSource = secret, Password = "pa55word" };
            using (var db = new SqliteHelper(new SQLiteConnection(builder.ToString())))
            {
                db.ExecuteNonQuery("create table t(v text)");
                db.ExecuteNonQuery("insert into t values(@v)", new SQLiteParameter("@v", "hidden text"));
            }
            bool exists;
            // Reports from the file header whether the file is encrypted. exists tells whether the
            // file was found.
            Console.WriteLine("encrypted: {0}", SqliteHelper.IsEncryptedDB(secret, out exists));
            using (var db = new SqliteHelper(secret, "pa55word", false))
                Console.WriteLine("read with password: {0}", db.ExecuteStringScalar("select v from t"));
        }
    }
}
