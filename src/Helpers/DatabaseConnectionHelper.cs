using System;
using System.Collections.Generic;
using System.Linq;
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
                var rows = Query(session.Handle,
                    "SELECT database_name, connection_name, physical_location FROM databases", out error);
                if (rows == null)
                    return false;
                string location = rows.FirstOrDefault(r => r[0] == name && BuildDbRef(r[1] ?? "", name) == dbRef)?[2];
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

        /// <summary>Runs a query by handle; the data rows (header dropped), or null with the error.</summary>
        internal static List<string[]> Query(IntPtr handle, string sql, out string error)
        {
            int rc = DataExecuteReference.get_table_data_api(handle, sql, out IntPtr values, out int rows, out int cols, out IntPtr err);
            error = TakeText(err);
            if (rc != 0)
            {
                error = error ?? "native returned " + rc;
                return null;
            }
            var list = new List<string[]>();
            if (values == IntPtr.Zero) return list;
            var cells = new IntPtr[rows * cols];
            Marshal.Copy(values, cells, 0, cells.Length);
            for (int r = 1; r < rows; r++)
            {
                var row = new string[cols];
                for (int c = 0; c < cols; c++) row[c] = NativeString.Utf8(cells[r * cols + c]);
                list.Add(row);
            }
            DataExecuteReference.free_table(values, rows, cols);
            return list;
        }

        /// <summary>Runs statements by handle; null on success, else the engine's message.</summary>
        internal static string Exec(IntPtr handle, string sql)
        {
            int rc = DataExecuteReference.create_table_sql_api(handle, sql, out IntPtr err);
            string error = TakeText(err);
            return rc == 0 ? null : error ?? "native returned " + rc;
        }

        /// <summary>Decodes a string the engine handed over and frees it; a zero pointer gives null.</summary>
        internal static string TakeText(IntPtr p)
        {
            string text = NativeString.Utf8(p);
            if (p != IntPtr.Zero) DataExecuteReference.free_string(p);
            return text;
        }
    }
}
