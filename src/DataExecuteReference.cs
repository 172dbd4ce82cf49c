/*
 * Wraps the native core DLL: it declares its exported C functions for database connections, SQL
 * execution, table retrieval and loading CSV, TXT, XLSX and worksheet data, and the matching
 * release functions. CreateDatabaseConnectionApi is the only managed wrapper here. It calls the
 * native connect function, reads the returned result struct, and copies its fields into a
 * UdfResult. It then releases the native block in a finally step, so callers never handle raw
 * result pointers except for the connection handle placed in the result.
 */
using System;
using System.Runtime.InteropServices;
using obdanor.addin.Models;
using obdanor.addin.Interop;

namespace obdanor.addin
{
    public static class DataExecuteReference
    {
        /// <summary>
        /// The Cdecl attribute must match how the native loaders invoke the callback. Callers must
        /// keep the delegate instance referenced for as long as native code may call it, or the
        /// garbage collector can collect it while native code still holds the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CsvProgressCallback(double percentage);

        /// <summary>
        /// Releases a result block returned by create_database_connection_api;
        /// CreateDatabaseConnectionApi calls it in its finally step.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_api_result(IntPtr result);
        /// <summary>
        /// Returns a pointer to an ApiResultNative-shaped block, or zero; the caller owns it and
        /// must pass it to free_api_result.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr create_database_connection_api(string dbType, string dbNameWithPath, int num_threads);
        /// <summary>
        /// Returns an int status and fills error with a native string pointer.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int create_table_sql_api(
        IntPtr dbPtr,
        [MarshalAs(UnmanagedType.LPStr)] string sql,
        out IntPtr error);
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void shutdown_all_databases();
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int close_database_api([MarshalAs(UnmanagedType.LPStr)] string dbRef);
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr run_sql_from_file_api(string dbRef, string filePath);
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int create_setup_table(string tableName, string json);
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_string(IntPtr str);
        
        /// <summary>
        /// Returns the result grid through values with its rows and cols counts; outputTableName is
        /// passed through to the native side.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int execute_sql_query_api(
        string dbName,
        string sql,
        out IntPtr values,
        out int rows,
        out int cols,
        string outputTableName,
        out IntPtr out_error);
        
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_table_data_api(
        IntPtr db_ptr,
        string sql,
        out IntPtr out_values,
        out int out_rows,
        out int out_cols,
        out IntPtr out_error);

        /// <summary>
        /// Takes the same values, rows and cols triple that the table-returning calls above
        /// produce.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_table(IntPtr values, int rows, int cols);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_csv_data(string dbName, string tableName, string csvPath);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_csv_data_with_progress(string dbName, string tableName, string csvPath, CsvProgressCallback progressCb);
        // Load TXT with progress callback
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_txt_data_with_progress(string dbName, string tableName, string txtPath, CsvProgressCallback progressCb);


        // Load TXT without progress callback
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_txt_data(string dbName, string tableName, string txtPath);


        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_xlsx_data(
            string dbName,
            string tableName,
            string xlsxPath);

        /// <summary>
        /// The managed string array is marshalled as an array of native string pointers, and rows
        /// and cols tell native code how to split that flat array.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_excel_selection(
            string dbName,
            string tableName,
            [In] string[] data, // rows = records, cols = header + values
            int rows,
            int cols);

        /// <summary>
        /// Returns the row count as an int, sized by the table named in dbName and tableName.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_number_of_rows(
            string dbName,
            string tableName);


        // ====================================================
        // Alvivel native binding: create_database_connection
        // ====================================================

        // ---------- Native Rust struct ----------
        [StructLayout(LayoutKind.Sequential)]
        private struct ApiResultNative
        {
            /// <summary>
            /// Fields must stay in this order and these sizes, because PtrToStructure reads the
            /// native block by sequential offsets.
            /// </summary>
            public int Code;                     // i32
            /// <summary>
            /// Any nonzero value means success; CreateDatabaseConnectionApi tests it with != 0.
            /// </summary>
            public int Success;                  // bool → int
            public IntPtr Message;               // *mut c_char
            public IntPtr Data;                  // *mut c_char
            /// <summary>
            /// Opaque native database pointer, handed through unchanged as the UdfResult handle.
            /// </summary>
            public IntPtr HandlerPtr;        // *mut Database (opaque)
        }
        
        // ====================================================
        // C# OOP wrapper (Excel-facing, no pointers exposed)
        // ====================================================
        public static UdfResult<string> CreateDatabaseConnectionApi(
            string dbType,
            string dbPathWithName,
            int numThreads)
        {
            // Kept outside the try so the finally step can see whether a native block was returned
            // and needs freeing.
            IntPtr resultPtr = IntPtr.Zero;

            try
            {
                resultPtr = create_database_connection_api(
                    dbType,
                    dbPathWithName,
                    numThreads);

                // A zero pointer means there is nothing to free, so this returns the fixed code -1
                // instead of a native code.
                if (resultPtr == IntPtr.Zero)
                {
                    return UdfResult<string>.Fail(
                        "Native returned null ApiResult",
                        code: -1);
                }

                // Marshal native struct
                var native = Marshal.PtrToStructure<ApiResultNative>(resultPtr);

                // Both strings are decoded inside the try, before the finally step releases the
                // native block that holds them.
                string message = native.Message != IntPtr.Zero
                    ? NativeString.Utf8(native.Message)
                    : null;

                string data = native.Data != IntPtr.Zero
                    ? NativeString.Utf8(native.Data)
                    : null;

                // On success the Data text wins over Message; for example, Data null and Message
                // "ok" gives the result "ok", and both null gives an empty string.
                if (native.Success != 0)
                {
                    return UdfResult<string>.Ok(
                        result: data ?? message ?? string.Empty,
                        code: native.Code,
                        handle: native.HandlerPtr);
                }

                // On failure the preference flips to Message first; with both strings null and
                // Code 5 the text becomes "Native error 5".
                return UdfResult<string>.Fail(
                    message ?? data ?? $"Native error {native.Code}",
                    native.Code);
            }
            finally
            {
                if (resultPtr != IntPtr.Zero)
                {
                    // Any exception from the release call is swallowed, so it cannot replace the
                    // result the try block already returned.
                    try { free_api_result(resultPtr); } catch { }
                }
            }
        }
    }
}
