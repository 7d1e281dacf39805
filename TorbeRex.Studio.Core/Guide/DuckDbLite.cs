/*
 * Loads the DuckDB native library at run time, binds its C functions to delegates, and wraps one
 * in-memory database with a single connection. Open must be called first: it picks the library
 * file for the current OS, fills the static delegate table in Api, then opens and connects.
 * Execute and Rows send SQL text through duckdb_query and destroy the result struct on every path.
 * Append writes values through an Appender, so they travel as typed arguments rather than as SQL
 * text. Dispose disconnects before it closes the database.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorbeRex.Studio.Core.Guide;

/// <summary>
/// Just enough of DuckDB to put a project's data somewhere queryable. DuckDB's C API is called
/// directly, and rows are written through DuckDB's Appender, the same path a connector would
/// write, so no value is pasted into SQL text.
/// </summary>
public sealed class DuckDbLite : IDisposable
{
    /// <summary>DuckDB's C API, bound at run time from the native library.</summary>
    static class Api
    {
        /// <summary>
        /// Each delegate mirrors one C function: Cdecl matches how the C API is exported, and
        /// string parameters are marshalled as UTF-8 because DuckDB takes char pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int OpenFn([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint db);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ConnectFn(nint db, out nint con);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CloseFn(ref nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int QueryFn(nint con, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, ref Result r);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DestroyResultFn(ref Result r);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint ResultErrorFn(ref Result r);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate ulong CountFn(ref Result r);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint ValueVarcharFn(ref Result r, ulong col, ulong row);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeFn(nint p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppenderCreateFn(
            nint con, [MarshalAs(UnmanagedType.LPUTF8Str)] string schema,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string table, out nint app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppenderFn(nint app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppenderDestroyFn(ref nint app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint AppenderErrorFn(nint app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppendInt32Fn(nint app, int v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppendDoubleFn(nint app, double v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AppendVarcharFn(
            nint app, [MarshalAs(UnmanagedType.LPUTF8Str)] string v);

        /// <summary>
        /// These fields are static and shared by every instance, so they hold whatever library the
        /// latest Load bound; before any Load they are null.
        /// </summary>
        public static OpenFn      Open;
        public static ConnectFn   Connect;
        /// <summary>
        /// Disconnect and Close share one signature because both C functions take a pointer to the
        /// handle, which lets DuckDB zero the caller's field.
        /// </summary>
        public static CloseFn     Disconnect, Close;
        public static QueryFn     Query;
        public static DestroyResultFn DestroyResult;
        public static ResultErrorFn   ResultError;
        public static CountFn     RowCount, ColumnCount;
        public static ValueVarcharFn ValueVarchar;
        public static FreeFn      Free;
        public static AppenderCreateFn AppenderCreate;
        /// <summary>
        /// These three appender calls share AppenderFn because each takes only the appender handle
        /// and returns a state code, zero on success.
        /// </summary>
        public static AppenderFn  AppenderEndRow, AppenderClose, AppendNull;
        public static AppenderDestroyFn AppenderDestroy;
        public static AppenderErrorFn AppenderError;
        public static AppendInt32Fn AppendInt32;
        public static AppendDoubleFn AppendDouble;
        public static AppendVarcharFn AppendVarchar;

        public static void Load(string path)
        {
            nint lib = NativeLibrary.Load(path);
            // Looks up an export by its C symbol name and turns its address into the delegate type
            // T; NativeLibrary.GetExport throws if the symbol is absent.
            T Get<T>(string name) where T : Delegate =>
                Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));
            Open           = Get<OpenFn>(      "duckdb_open");
            Connect        = Get<ConnectFn>(   "duckdb_connect");
            Disconnect     = Get<CloseFn>(     "duckdb_disconnect");
            Close          = Get<CloseFn>(     "duckdb_close");
            Query          = Get<QueryFn>(     "duckdb_query");
            DestroyResult  = Get<DestroyResultFn>("duckdb_destroy_result");
            ResultError    = Get<ResultErrorFn>("duckdb_result_error");
            RowCount       = Get<CountFn>(     "duckdb_row_count");
            ColumnCount    = Get<CountFn>(     "duckdb_column_count");
            ValueVarchar   = Get<ValueVarcharFn>("duckdb_value_varchar");
            Free           = Get<FreeFn>(      "duckdb_free");
            AppenderCreate = Get<AppenderCreateFn>("duckdb_appender_create");
            AppenderEndRow = Get<AppenderFn>(  "duckdb_appender_end_row");
            AppenderClose  = Get<AppenderFn>(  "duckdb_appender_close");
            AppendNull     = Get<AppenderFn>(  "duckdb_append_null");
            AppenderDestroy= Get<AppenderDestroyFn>("duckdb_appender_destroy");
            AppenderError  = Get<AppenderErrorFn>("duckdb_appender_error");
            AppendInt32    = Get<AppendInt32Fn>("duckdb_append_int32");
            AppendDouble   = Get<AppendDoubleFn>("duckdb_append_double");
            AppendVarchar  = Get<AppendVarcharFn>("duckdb_append_varchar");
        }
    }

    /// <summary>The studio's own copy of <c>duckdb_result</c>, laid out as the C API has it.</summary>
    struct Result
    {
        /// <summary>
        /// The field order and sizes must match the C struct exactly, since native code reads and
        /// writes it by reference; reordering these fields would make DuckDB use the wrong slots.
        /// </summary>
        public ulong     ColumnCount;
        public ulong     RowCount;
        public ulong     RowsChanged;
        public nint      Columns;
        public nint      ErrorMessage;
        public nint      InternalData;
    }

    /// <summary>
    /// Native handles, where zero means not opened or already released; Dispose relies on that.
    /// </summary>
    nint db, con;

    /// <summary>Where to load it from: the viewer's own folder, so a study is self-contained.</summary>
    public static string? LibraryPath() => JsInterop.Available
        ? Path.Combine(AppContext.BaseDirectory, "wwwroot", "duckdb")
        : Init.StudioDuckDb.NativeLibraryDirectory();

    /// <summary>
    /// Each call reloads the library and rebinds every Api delegate before opening a fresh
    /// ":memory:" database, so instances share the delegate table but each owns its own database.
    /// </summary>
    public static DuckDbLite Open()
    {
        // A null LibraryPath becomes "", so Path.Combine yields a bare file name such as
        // duckdb.dll.
        string dir = LibraryPath() ?? "";
        string library =
            OperatingSystem.IsWindows() ? Path.Combine(dir, "duckdb.dll")
            : OperatingSystem.IsMacOS() ? Path.Combine(dir, "libduckdb.dylib")
            : Path.Combine(dir, "libduckdb.so");
        Api.Load(library);
        var result = new DuckDbLite();
        // The C API returns zero for success, so any nonzero state is treated as failure.
        if (Api.Open(":memory:", out result.db) != 0)
            throw new InvalidOperationException("Could not open an in-memory DuckDB database.");
        // On a failed connect, Dispose closes the database already opened; con is still zero, so
        // only Close runs.
        if (Api.Connect(result.db, out result.con) != 0) {
            result.Dispose();
            throw new InvalidOperationException("Could not connect to the in-memory database.");
        }
        return result;
    }

    public void Execute(string sql)
    {
        // The result starts zeroed, so DestroyResult in finally always frees a defined struct,
        // even when the query fails; Throw reads the message before finally runs, because the
        // message lives in the result.
        var result = default(Result);
        try {
            int error = Api.Query(con, sql, ref result);
            if (error != 0) Throw(ref result, "Query failed");
        } finally {
            Api.DestroyResult(ref result);
        }
    }

    /// <summary>Every cell as text; a NULL cell is null.</summary>
    public List<string?[]> Rows(string sql)
    {
        // Every cell is read through duckdb_value_varchar, so numbers and dates come back as
        // DuckDB's text; a query giving two rows of three columns returns two arrays of length 3.
        var result = default(Result);
        try {
            int error = Api.Query(con, sql, ref result);
            if (error != 0) Throw(ref result, "Query failed");
            var rows = new List<string?[]>();
            // DuckDB fills the struct's counts lazily: ask for them.
            ulong rowCount = Api.RowCount(ref result), columnCount = Api.ColumnCount(ref result);
            for (ulong row = 0; row < rowCount; row++) {
                var cells = new string?[columnCount];
                for (ulong col = 0; col < columnCount; col++) {
                    // Each non-null pointer is a DuckDB allocation that is copied to a managed
                    // string and then released with duckdb_free; a zero pointer means NULL, so
                    // that slot stays null.
                    nint cell = Api.ValueVarchar(ref result, col, row);
                    if (cell == 0) continue;
                    cells[col] = Marshal.PtrToStringUTF8(cell);
                    Api.Free(cell);
                }
                rows.Add(cells);
            }
            return rows;
        } finally {
            Api.DestroyResult(ref result);
        }
    }

    /// <summary>DuckDB's own message for a query that failed.</summary>
    static void Throw(ref Result result, string what)
    {
        // ResultError points into the result's own memory, so it is copied while the result is
        // still alive; a null pointer gives an empty message.
        string message = Marshal.PtrToStringUTF8(Api.ResultError(ref result)) ?? "";
        throw new InvalidOperationException(what + ": " + message);
    }

    /// <summary>A name DuckDB accepts plainly, or one that needs quoting.</summary>
    static bool Plain(string s)
    {
        // An empty name, or one that starts with a digit or holds any character besides ASCII
        // letters, digits and underscore, needs quoting: "sales_1" is plain, "1sales" and "my
        // table" are not.
        if (s == "") return false;
        char c = s[0];
        if (!(char.IsAsciiLetter(c) || c == '_')) return false;
        foreach (char ch in s) if (!(char.IsAsciiLetterOrDigit(ch) || ch == '_')) return false;
        return true;
    }

    /// <summary>
    /// Appended through DuckDB's Appender, the same path a connector writes through — so an
    /// arbitrary string value is never interpolated into SQL text.
    /// </summary>
    public void Append(string table, IEnumerable<object?[]> rows)
    {
        // name is used only in error messages: a plain name becomes main.sales, others are
        // double-quoted with inner quotes doubled, so a"b becomes "main"."a""b"; the appender
        // itself receives schema and table separately.
        string name = Plain(table) ? "main." + table : "\"main\".\"" + table.Replace("\"", "\"\"") + "\"";
        // On failure, the message is read from the handle before AppenderDestroy releases it.
        if (Api.AppenderCreate(con, "main", table, out nint app) != 0) {
            string message = Marshal.PtrToStringUTF8(Api.AppenderError(app)) ?? "Appender failed";
            Api.AppenderDestroy(ref app);
            throw new InvalidOperationException("Appender for " + name + " (" + message + ")");
        }
        try {
            int rowNumber = 0;
            // rowNumber counts from 1 for messages, and col is zero-based, shown plus one.
            foreach (object?[] row in rows) {
                rowNumber++;
                int col = 0;
                foreach (object? value in row) {
                    // Values map by runtime type: null to NULL, int to INTEGER, double to DOUBLE,
                    // and anything else through ToString as VARCHAR, so a long or a DateTime is
                    // appended as its text.
                    int r = value switch {
                        null => Api.AppendNull(app),
                        int i => Api.AppendInt32(app, i),
                        double d => Api.AppendDouble(app, d),
                        _ => Api.AppendVarchar(app, value.ToString() ?? ""),
                    };
                    // A failure on the third value of the first row reports "row 1, column 3".
                    if (r != 0) throw new InvalidOperationException(
                        "Append failed at " + name + " row " + rowNumber + ", column " + (col + 1) + ".");
                    col++;
                }
                // Each row must be finished with EndRow before the next row's values start.
                int er = Api.AppenderEndRow(app);
                if (er != 0) throw new InvalidOperationException(
                    "Append failed at " + name + " row " + rowNumber + ", EndRow.");
            }
        } finally {
            // Close flushes buffered rows, so rows appended without error can still fail here; it
            // runs even after an earlier throw, and AppenderDestroy follows either way. An
            // exception from this finally replaces one thrown in the loop.
            int closed = Api.AppenderClose(app);
            string? message = closed != 0 ? Marshal.PtrToStringUTF8(Api.AppenderError(app)) : null;
            Api.AppenderDestroy(ref app);
            if (closed != 0)
                throw new InvalidOperationException("Appender for " + name + " (" + (message ?? "could not flush") + ")");
        }
    }

    /// <summary>A value safe to append as a SQL string constant.</summary>
    public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Disconnect comes before Close, and both C calls zero their handle through ref; the explicit
    /// reset leaves both handles zero, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (con != 0) Api.Disconnect(ref con);
        if (db != 0) Api.Close(ref db);
        con = db = 0;
    }
}
