/*
 * Declares alvivel.core.dll entry points that list a database's tables, read their header matrix,
 * pivot a wide table to long form and release that pivot's result. Results come back as native
 * pointers with row and column counts, so callers must keep those counts to read or free the
 * matrix.
 */
using System;
using System.Runtime.InteropServices;

namespace obdanor.addin.Interop
{
    public static class PipelineConfigurationsReference
    {
        /// <summary>
        /// db_name and the other strings without attributes use DllImport's default ANSI string
        /// marshalling.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int view_db_tables(
            string db_name, 
            out IntPtr values, 
            out int count);
        
        /// <summary>
        /// tableCount is passed separately because the native side receives only a pointer to the
        /// string array, so it should equal tables.Length.
        /// </summary>
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int view_db_table_header_matrix(
            string dbRef,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)]
            string[] tables,  
            int tableCount,
            out IntPtr outMatrix, 
            out int outRows, 
            out int outCols);

        // Wide-to-long pivot.
        [DllImport("alvivel.core.dll", EntryPoint = "transform_wide_to_long", CallingConvention = CallingConvention.Cdecl)]
        public static extern int transform_wide_to_long(
            string dbRef,
            string tableName,
            string[] rowNamesOriginal,
            int rowNamesOriginalCount,
            string[] rowNamesTransformed,
            int rowNamesTransformedCount,
            string[] splitKeys,
            int splitKeysCount,
            string valueColumnName,
            out IntPtr ptr,
            out int rows,
            out int cols);

        // Frees the result matrix from transform_wide_to_long.
        [DllImport("alvivel.core.dll", EntryPoint = "free_long_table_result", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_long_table_result(IntPtr values, int rows, int cols);
    }
}
