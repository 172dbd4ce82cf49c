/*
 * Declares native entry points in alvivel.core.dll for single-value table queries: lookup, sum,
 * count, average, minimum, maximum and percentile. Each takes a database reference and a table
 * name as ANSI strings, followed by column names and a criteria string. Each reports back through
 * an int return value and two out pointers, one for the result and one for an error. How those
 * pointers are read or released is left to the callers.
 */
using System;
using System.Runtime.InteropServices;

namespace obdanor.addin.Interop
{
    /// <summary>
    /// Each call binds by its EntryPoint name with the cdecl convention, so renaming a C# method
    /// does not change which export is used.
    /// </summary>
    public static class ExcelNativeFunctionExtentionsReference
    {
        /// <summary>
        /// Unlike the aggregates below, this takes a lookup value and two column names instead of a
        /// criteria column and criteria pair.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "lookup_value_in_table_api")]
        public static extern int lookup_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string lookupValue, [MarshalAs(UnmanagedType.LPStr)] string lookupColumn, [MarshalAs(UnmanagedType.LPStr)] string returnColumn, out IntPtr outResult, out IntPtr outError);

        /// <summary>
        /// Sum, average, min and max share one shape: a value column, then the criteria column,
        /// then the criteria text.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sum_value_in_table_api")]
        public static extern int sum_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string sumColumn, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);

        /// <summary>
        /// Takes no target column, only the criteria column and criteria, unlike sum, average, min
        /// and max.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "count_value_in_table_api")]
        public static extern int count_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "average_value_in_table_api")]
        public static extern int average_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string avgColumn, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "min_value_in_table_api")]
        public static extern int min_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string minColumn, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "max_value_in_table_api")]
        public static extern int max_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string maxColumn, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);

        /// <summary>
        /// Adds a double percentile between the column and the criteria pair; nothing on this side
        /// checks what range of values it accepts.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "percentile_value_in_table_api")]
        public static extern int percentile_value_in_table_api([MarshalAs(UnmanagedType.LPStr)] string dbRef, [MarshalAs(UnmanagedType.LPStr)] string tableName, [MarshalAs(UnmanagedType.LPStr)] string column, double percentile, [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn, [MarshalAs(UnmanagedType.LPStr)] string criteria, out IntPtr outResult, out IntPtr outError);
    }
}
