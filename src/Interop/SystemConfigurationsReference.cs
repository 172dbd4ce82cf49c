/*
 * Declares entry points of the native core library and turns its database metadata into managed
 * objects. GetDatabaseMetadataByRef first tries to reopen the database named by the ref, then
 * reads a native struct whose Tables pointer heads a contiguous array of table records. Each
 * record is copied into a TableInfo, names decoded to managed strings, and the native block is
 * freed in finally even when copying throws. TableInfo and DatabaseMetaData are plain holders
 * callers can read after the native memory is gone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using obdanor.addin.Helpers;

namespace obdanor.addin.Interop
{
    public class TableInfo
    {
        public string Name { get; set; }
        public long RowCount { get; set; }
        public int ColCount { get; set; }
    }

    public class DatabaseMetaData
    {
        public int TableCount { get; set; }
        public long FileSizeBytes { get; set; }
        public List<TableInfo> Tables { get; } = new List<TableInfo>();
    }

    public static class SystemConfigurationsReference
    {
        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void set_log_file_path([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_logical_cpu_count();

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr get_database_metadata([MarshalAs(UnmanagedType.LPStr)] string dbRef);

        [DllImport("alvivel.core.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void free_database_metadata(IntPtr meta);

        /// <summary>
        /// Reconnects the database from its catalogue row, then copies the engine's metadata into
        /// managed objects; an unknown ref comes back with TableCount -1.
        /// </summary>
        public static DatabaseMetaData GetDatabaseMetadataByRef(string dbRef)
        {
            // The outcome of reconnecting is ignored; the metadata call runs even when the
            // catalogue lookup or reopen failed.
            DatabaseConnectionHelper.EnsureConnected(dbRef, out _);
            IntPtr ptr = get_database_metadata(dbRef);
            if (ptr == IntPtr.Zero)
                return null;
            try
            {
                var native = Marshal.PtrToStructure<DatabaseMetaDataExport>(ptr);
                var meta = new DatabaseMetaData { TableCount = native.TableCount, FileSizeBytes = native.FileSizeBytes };
                int size = Marshal.SizeOf<TableInfoExport>();
                // A zero TableCount, a negative one, or a zero Tables pointer copies no rows,
                // while TableCount keeps the value the engine reported.
                for (int i = 0; i < native.TableCount && native.Tables != IntPtr.Zero; i++)
                {
                    // Records are read at i times the struct size from the array start; the third
                    // table, for example, sits at 2 * size.
                    var table = Marshal.PtrToStructure<TableInfoExport>(native.Tables + i * size);
                    meta.Tables.Add(new TableInfo
                    {
                        Name = NativeString.Utf8(table.Name),
                        RowCount = table.RowCount,
                        ColCount = table.ColCount
                    });
                }
                return meta;
            }
            finally
            {
                // Table names were already copied by NativeString.Utf8, so freeing the native
                // block here leaves the returned objects intact.
                free_database_metadata(ptr);
            }
        }
    }
}
