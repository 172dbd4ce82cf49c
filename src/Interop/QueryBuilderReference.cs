/*
 * Declares alvivel.core.dll entry points for table queries that return a block of cells: search,
 * filter, distinct, select, top-n and sort. Each takes a database reference and a table name and
 * returns an int status. Each also reports a values pointer with row and column counts, plus a
 * separate error pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace obdanor.addin.Interop
{
    /// <summary>
    /// Being internal, these exports can be called directly only from within this assembly.
    /// </summary>
    internal static class QueryBuilderReference
    {
        /// <summary>
        /// Multiple columns go into the single searchColumns string rather than an array, so their
        /// format is whatever the native side parses.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "search_table_api")]
        public static extern int search_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string searchValue,
            [MarshalAs(UnmanagedType.LPStr)] string searchColumns,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// filterSpec and sortSpec are free-form strings passed through unchanged; no parsing or
        /// validation happens here.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "filter_table_api")]
        public static extern int filter_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string filterSpec,
            [MarshalAs(UnmanagedType.LPStr)] string sortSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// Distinct and select share the same signature and differ only by export name, so swapping
        /// one for the other still compiles.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "distinct_columns_api")]
        public static extern int distinct_columns_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string columnsSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "select_columns_api")]
        public static extern int select_columns_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string columnsSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// The only query here with neither a spec string nor a limit; it takes n instead.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "top_n_table_api")]
        public static extern int top_n_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            int n,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// Same shape as filter without filterSpec; outError is an out IntPtr like the others and
        /// is read separately from outValues.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sort_table_api")]
        public static extern int sort_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string sortSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);
    }
}
