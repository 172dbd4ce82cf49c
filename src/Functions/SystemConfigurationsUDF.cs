using obdanor.addin.Helpers;
using obdanor.addin.Interop;
using obdanor.addin.Models;
using obdanor.addin.Services;
using ExcelDna.Integration;
using System;

namespace obdanor.addin.Functions
{
    /// <summary>
    /// ObdaNor system/configuration-related User Defined Functions.
    /// Includes CPU detection for compute scaling.
    /// </summary>
    public static class SystemConfigurationsUDF
    {
        /// <summary>
        /// Gets the number of logical CPU cores available on the system.
        /// Used for compute resource allocation in EX.CREATE.DATABASE.
        /// </summary>
        /// <returns>Number of logical CPU cores, or -1 on error.</returns>
        [ExcelFunction(
            Name = "EX.GET.CPUCOUNT",
            Description = "Get count of maximum CPUs on this device. Used to allocate compute resources in DS.CREATE.DATABASE of the database.")]
        public static int DS_GetCPUCount()
        {
            // Any failure is logged and reported as -1 rather than surfacing an Excel error.
            try
            {
                return SystemConfigurationsReference.get_logical_cpu_count();
            }
            catch(Exception ex)
            {
                // The log prefix names DataExecuteUDF rather than this class.
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}");
                return -1;
            }

        }
        [ExcelFunction(
            Name = "EX.GET.DB.TABLE.COUNT",
            Description = "Returns the number of tables in the database")]
        public static object DS_GetDatabaseTableCount(
            [ExcelArgument(Name = "Database Reference", Description = "The database reference received from EX.CREATE.DATABASE.CONNECTION")] string dbRef)
        {
            try
            {
                var meta = GetMetaForRef(dbRef);
                // An unknown, blank or error-sentinel ref becomes #VALUE!, so the cell shows a
                // proper Excel error instead of text.
                if (meta == null)
                    return ExcelError.ExcelErrorValue;

                return meta.TableCount;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}: {ex}");
                return ExcelError.ExcelErrorValue;
            }
        }

        [ExcelFunction(
            Name = "EX.GET.DB.FILE.SIZE",
            Description = "Returns the database file size in bytes")]
        public static object DS_GetDatabaseFileSize(
            [ExcelArgument(Name = "Database Reference", Description = "The database reference received from EX.CREATE.DATABASE.CONNECTION")] string dbRef)
        {
            try
            {
                var meta = GetMetaForRef(dbRef);
                if (meta == null)
                    return ExcelError.ExcelErrorValue;

                // The value is returned as the raw byte count, with no unit conversion.
                return meta.FileSizeBytes;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}: {ex}");
                return ExcelError.ExcelErrorValue;
            }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Looks up DatabaseMetadata in the shared catalog and returns null if
        /// the ref is unknown or the metadata is an error sentinel.
        /// </summary>
        private static DatabaseMetaData GetMetaForRef(string dbRef)
        {
            if (string.IsNullOrWhiteSpace(dbRef))
                return null;

            var meta = SystemConfigurationsReference.GetDatabaseMetadataByRef(dbRef);
            // Both an unknown ref (null) and the error sentinel (a TableCount below zero) collapse
            // to null, so callers need only one check.
            if (meta == null || meta.TableCount < 0)   // a negative TableCount is the error sentinel
                return null;

            return meta;
        }

        [ExcelFunction(
            Name = "EX.GET.CONNECTED.DATABASES",
            Description = "Lists every database registered in the ObdaNor catalog as a single spilled column of db_ref tokens, ready to use as the db_ref argument of any EX.* formula.",
            Category = "DataExecuter",
            IsVolatile = false,
            IsThreadSafe = false)]
        public static object[,] DS_GetConnectedDatabases(
            [ExcelArgument(Name = "refresh_trigger", Description = "Optional. Any cell or value; its content is ignored. Point it at a cell you change (or press Ctrl+Alt+F9) to re-read the catalog after adding or removing a database.")] object refresh_trigger = null)
        {
            // IsVolatile = false caches the result between recalcs; the refresh_trigger
            // parameter itself doesn't change the function result, but it still gives
            // the user an explicit dependency they can wire to a "refresh" cell. When
            // that cell (or anything it references) changes, Excel re-invokes this UDF.
            try
            {
                // The catalog is listed only after the licence check passes. A failed check
                // returns a fixed message and never opens a session.
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out LicenseInfo licenseInfo, out string licenseMessage))
                    return new object[,] { { "PLEASE CHECK THE LICENSE" } };

                // The session is disposed on every path, including the early returns and the
                // exceptions caught below.
                using (var session = CatalogSession.Open())
                {
                    if (!session.Ok)
                        return new object[,] { { $"ERROR: {session.Error}" } };

                    if (DataExecuteReference.get_table_data_api(
                            session.Handle,
                            "SELECT database_name, connection_name FROM databases ORDER BY database_name",
                            out IntPtr outValues, out int rows, out int cols, out IntPtr outError) != 0)
                    {
                        // On failure, the error string is freed at once because this path returns
                        // before the finally block below. The freed pointer is not set to zero,
                        // however, so that finally block also sees it as non-zero.
                        string errMsg = outError != IntPtr.Zero
                            ? NativeString.Utf8(outError) ?? "UNKNOWN ERROR"
                            : "UNKNOWN ERROR";
                        if (outError != IntPtr.Zero)
                            DataExecuteReference.free_string(outError);

                        NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}: catalog read failed — {errMsg}");
                        return new object[,] { { $"ERROR: {errMsg}" } };
                    }

                    try
                    {
                        // A header-only result, fewer than two rows, counts as empty. Fewer than
                        // two columns would make the reads of column 1 fall outside the table, so
                        // that case is rejected too.
                        if (outValues == IntPtr.Zero || rows < 2 || cols < 2)
                            return new object[,] { { "NO DATA RETURNED" } };

                        // rows includes the header row; data rows = rows - 1
                        IntPtr[] ptrs = new IntPtr[rows * cols];
                        // As in the table functions, all pointers are copied out before the loop.
                        // The table itself is released in the finally block below.
                        System.Runtime.InteropServices.Marshal.Copy(outValues, ptrs, 0, ptrs.Length);

                        // result: 1 column x (rows-1) rows
                        object[,] result = new object[rows - 1, 1];

                        // r=0 is the header row ("database_name","connection_name")
                        // r=1..rows-1 are the data rows
                        for (int r = 1; r < rows; r++)
                        {
                            string databaseName = NativeString.Utf8(ptrs[r * cols + 0]) ?? string.Empty;
                            string connectionName = NativeString.Utf8(ptrs[r * cols + 1]) ?? string.Empty;

                            // Each output cell is a db_ref token built from the row's connection
                            // and database names. With 4 rows, including the header, the result
                            // has 3 cells.
                            result[r - 1, 0] = DatabaseConnectionHelper.BuildDbRef(connectionName, databaseName);
                        }

                        return result;
                    }
                    finally
                    {
                        // This block frees the table on every path after the read succeeds,
                        // including the "NO DATA RETURNED" return and any exception thrown while
                        // decoding.
                        if (outValues != IntPtr.Zero)
                            DataExecuteReference.free_table(outValues, rows, cols);
                        if (outError != IntPtr.Zero)
                            DataExecuteReference.free_string(outError);
                    }
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SystemConfigurationsUDF)}.{nameof(DS_GetConnectedDatabases)}: {ex}");
                return new object[,] { { $"ERROR: {ex.Message}" } };
            }
        }
    }
}
