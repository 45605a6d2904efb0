/*
 * Reads rows from a SQLite database file by calling the SQLite library that ships as a Windows
 * system DLL through P/Invoke. ReadQuery opens the file read-only, compiles one SQL statement and
 * maps column names to indexes once. It then steps the statement, passing the same SqliteRow view
 * to the callback for every row. SqliteRow reads typed values from whatever row the statement is
 * on, so it works only while ReadQuery is stepping; once ReadQuery returns, the statement is
 * finalized and the connection closed. IsSupported only checks that the DLL file is present in the
 * system directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace LanriRel.Helpers
{
    /// <summary>
    /// Lector SQLite read-only usando winsqlite3.dll directamente via P/Invoke.
    /// No requiere ningún paquete NuGet — usa la SQLite incluida en Windows 10/11.
    /// </summary>
    public static class SqliteNativeReader
    {
        /// <summary>
        /// This is a bare file name, so the loader finds it through its normal DLL search, while
        /// IsSupported looks only in the system directory.
        /// </summary>
        private const string DllName = "winsqlite3.dll";

        // SQLite result codes
        private const int SQLITE_OK = 0;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_DONE = 101;
        /// <summary>
        /// This flag opens without write access, and because the create flag is not set, a missing
        /// file is not created.
        /// </summary>
        private const int SQLITE_OPEN_READONLY = 0x00000001;

        /// <summary>
        /// Strings are marshaled as UTF-8, which is what sqlite3_open_v2 and sqlite3_prepare_v2
        /// expect, and every import uses the cdecl convention.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filename,
            out IntPtr ppDb,
            int flags,
            IntPtr zVfs);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close_v2(IntPtr db);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(
            IntPtr db,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string zSql,
            int nByte,
            out IntPtr ppStmt,
            IntPtr pzTail);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_count(IntPtr stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_name(IntPtr stmt, int n);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_column_int64(IntPtr stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern double sqlite3_column_double(IntPtr stmt, int iCol);

        /// <summary>
        /// The text pointer stays valid only until the next step or finalize, so SqliteRow converts
        /// it to a managed string right away.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_type(IntPtr stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_errmsg(IntPtr db);

        /// <summary>Verificar que la DLL exista en el sistema.</summary>
        public static bool IsSupported()
        {
            try
            {
                // This only checks that the file exists and does not try to load it; any exception
                // from the path lookup reports false.
                var libPath = Path.Combine(Environment.SystemDirectory, DllName);
                return File.Exists(libPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lee filas de una consulta SQLite. Las filas se entregan una a la vez vía callback,
        /// sin cargar toda la tabla en memoria.
        /// </summary>
        public static void ReadQuery(string dbPath, string sql, Action<SqliteRow> onRow)
        {
            // A missing file raises FileNotFoundException before any native call is made.
            if (!File.Exists(dbPath))
                throw new FileNotFoundException("Base de datos SQLite no encontrada: " + dbPath);

            // On failure SQLite may still return a connection handle, which is used to read the
            // error text and is then closed before throwing.
            var rc = sqlite3_open_v2(dbPath, out var db, SQLITE_OPEN_READONLY, IntPtr.Zero);
            if (rc != SQLITE_OK)
            {
                var errMsg = db != IntPtr.Zero ? (Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "") : "";
                if (db != IntPtr.Zero) sqlite3_close_v2(db);
                throw new InvalidOperationException($"No se pudo abrir la base de datos SQLite ({rc}): {errMsg}");
            }

            try
            {
                // Length -1 makes SQLite read the SQL up to its terminator. With no tail pointer,
                // only the first statement in the text is compiled and any later statements are
                // ignored.
                rc = sqlite3_prepare_v2(db, sql, -1, out var stmt, IntPtr.Zero);
                if (rc != SQLITE_OK)
                {
                    // The connection is still open here, and the outer finally closes it as the
                    // exception leaves.
                    var errMsg = Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "";
                    throw new InvalidOperationException($"Error preparando consulta SQL ({rc}): {errMsg}");
                }

                try
                {
                    var colCount = sqlite3_column_count(stmt);

                    // Pre-cachear nombres de columna
                    var colIndexByName = new Dictionary<string, int>(colCount, StringComparer.OrdinalIgnoreCase);
                    // Names are matched case-insensitively, so if two columns share a name, such
                    // as id and ID, the later index overwrites the earlier one. A null name
                    // pointer gets a positional name such as col2.
                    for (int i = 0; i < colCount; i++)
                    {
                        var namePtr = sqlite3_column_name(stmt, i);
                        var name = namePtr != IntPtr.Zero ? (Marshal.PtrToStringUTF8(namePtr) ?? $"col{i}") : $"col{i}";
                        colIndexByName[name] = i;
                    }

                    // One row object serves the whole query: it holds only the statement handle,
                    // and each step changes what its getters return.
                    var row = new SqliteRow(stmt, colIndexByName);
                    // Each step moves the shared statement forward; the loop ends at the first
                    // result other than SQLITE_ROW, and any result but SQLITE_DONE is an error.
                    while ((rc = sqlite3_step(stmt)) == SQLITE_ROW)
                    {
                        // An exception thrown by the callback propagates out only after the
                        // finally blocks have finalized the statement and closed the connection.
                        onRow(row);
                    }
                    if (rc != SQLITE_DONE)
                        throw new InvalidOperationException($"Error leyendo la consulta SQL ({rc}): {Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? ""}");
                }
                finally
                {
                    // Finalize runs whether stepping finished, failed, or the callback threw.
                    sqlite3_finalize(stmt);
                }
            }
            finally
            {
                sqlite3_close_v2(db);
            }
        }

        /// <summary>
        /// Vista de solo lectura de una fila SQLite.
        /// Está valida únicamente durante el callback <see cref="ReadQuery"/>.
        /// </summary>
        public sealed class SqliteRow
        {
            /// <summary>
            /// This map is built once per query, not once per row, and is shared by every read
            /// through this view.
            /// </summary>
            private readonly Dictionary<string, int> _colIndexByName;
            private readonly IntPtr _stmt;

            internal SqliteRow(IntPtr stmt, Dictionary<string, int> colIndexByName)
            {
                _stmt = stmt;
                _colIndexByName = colIndexByName;
            }

            /// <summary>
            /// A column name that is not in the result set counts as null, so callers can probe
            /// optional columns without an exception. Type code 5 is SQLite's NULL.
            /// </summary>
            public bool IsNull(string columnName)
            {
                if (!_colIndexByName.TryGetValue(columnName, out var idx)) return true;
                return sqlite3_column_type(_stmt, idx) == 5; // SQLITE_NULL
            }

            /// <summary>
            /// Missing and NULL columns both give the default. Any other stored type is converted
            /// to an integer by SQLite itself; for example, the text 42 gives 42.
            /// </summary>
            public long GetInt64(string columnName, long defaultValue = 0)
            {
                if (!_colIndexByName.TryGetValue(columnName, out var idx)) return defaultValue;
                if (sqlite3_column_type(_stmt, idx) == 5) return defaultValue;
                return sqlite3_column_int64(_stmt, idx);
            }

            /// <summary>
            /// This delegates to GetInt64 and narrows the result with a cast, so an int default
            /// comes back unchanged.
            /// </summary>
            public int GetInt32(string columnName, int defaultValue = 0)
            {
                return (int)GetInt64(columnName, defaultValue);
            }

            public double GetDouble(string columnName, double defaultValue = 0)
            {
                if (!_colIndexByName.TryGetValue(columnName, out var idx)) return defaultValue;
                if (sqlite3_column_type(_stmt, idx) == 5) return defaultValue;
                return sqlite3_column_double(_stmt, idx);
            }

            /// <summary>
            /// A NULL column, an unknown name and a null text pointer all fall back to the default.
            /// </summary>
            public string GetString(string columnName, string defaultValue = "")
            {
                if (!_colIndexByName.TryGetValue(columnName, out var idx)) return defaultValue;
                if (sqlite3_column_type(_stmt, idx) == 5) return defaultValue;
                var ptr = sqlite3_column_text(_stmt, idx);
                return ptr != IntPtr.Zero ? (Marshal.PtrToStringUTF8(ptr) ?? defaultValue) : defaultValue;
            }
        }
    }
}
