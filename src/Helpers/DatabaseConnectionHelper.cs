using System;
using System.Runtime.InteropServices;
using obdanor.addin.Interop;

namespace obdanor.addin.Helpers
{
    public static class DatabaseConnectionHelper
    {
        /// <summary>
        /// The db_ref of a catalogue row: "DuckDB" / "MySQL" and "sales" give "duckdb://sales" /
        /// "mysql://sales".
        /// </summary>
        public static string BuildDbRef(string connectionName, string databaseName) =>
            connectionName.ToLowerInvariant() + "://" + databaseName;

        /// <summary>
        /// Finds the catalogue row of a db_ref and (re)opens its database; the engine hands back
        /// the open handle when the database is already open.
        /// </summary>
        public static bool EnsureConnected(string dbRef, out string error)
        {
            error = null;
            int sep = dbRef?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            if (sep <= 0)
            {
                error = $"'{dbRef}' is not a database reference (engine://name)";
                return false;
            }
            string engine = dbRef.Substring(0, sep);
            string name = dbRef.Substring(sep + 3);

            using (var session = CatalogSession.Open())
            {
                if (!session.Ok)
                {
                    error = session.Error;
                    return false;
                }
                // The whole catalogue is read and matched here, so no value is spliced into SQL.
                if (DataExecuteReference.get_table_data_api(session.Handle,
                        "SELECT database_name, connection_name, physical_location FROM databases",
                        out IntPtr values, out int rows, out int cols, out IntPtr err) != 0)
                {
                    error = NativeString.Utf8(err) ?? "catalogue read failed";
                    if (err != IntPtr.Zero) DataExecuteReference.free_string(err);
                    return false;
                }
                string location = null;
                if (values != IntPtr.Zero)
                {
                    var cells = new IntPtr[rows * cols];
                    Marshal.Copy(values, cells, 0, cells.Length);
                    for (int r = 1; r < rows && location == null; r++)
                        if (NativeString.Utf8(cells[r * cols]) == name
                            && BuildDbRef(NativeString.Utf8(cells[r * cols + 1]) ?? "", name) == dbRef)
                            location = NativeString.Utf8(cells[r * cols + 2]);
                    DataExecuteReference.free_table(values, rows, cols);
                }
                if (err != IntPtr.Zero) DataExecuteReference.free_string(err);
                if (location == null)
                {
                    error = $"database '{dbRef}' is not registered in the catalogue";
                    return false;
                }

                var result = DataExecuteReference.CreateDatabaseConnectionApi(engine, location, 0);
                error = result.Success ? null : result.Error;
                return result.Success;
            }
        }
    }
}
