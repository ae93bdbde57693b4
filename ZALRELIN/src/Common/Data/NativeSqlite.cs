using System;
using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// System.Data.SQLite loads the native "e_sqlite3", which has no cipher. Before the first
    /// connection its loads are sent to "sqlite3mc" (SQLite3 Multiple Ciphers, the same API plus
    /// key and rekey), so SqliteHelper's Password and ChangePassword encrypt the file.
    /// </summary>
    static class NativeSqlite
    {
        [ModuleInitializer]
        internal static void Init()
        {
            NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, Resolve);
        }

        static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            if (name != "e_sqlite3")
                return IntPtr.Zero;
            return NativeLibrary.Load("sqlite3mc", typeof(NativeSqlite).Assembly, path);
        }
    }
}
