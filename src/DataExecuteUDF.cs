/*
 * Exposes Excel worksheet functions, registered through Excel-DNA, that hand database work to a
 * native library through DataExecuteReference and return the outcome as cell text or a table. Most
 * functions first check the licence, then make the native call inside a WriteOriginScope so that
 * writes carry the function's name, then decode the returned UTF-8 strings or pointer tables and
 * release them with free_string or free_table. Creating a connection resolves either a DuckDB disk
 * path or a saved MySQL connection string from the catalog, and then records the database in the
 * catalog's databases table. Table deletion reuses the query function, and the XLSX loaders either
 * convert the file to a temporary CSV or read range values through COM, using ResolveRange to
 * parse the address. Failures come back as message text rather than exceptions.
 */
using System;
using ExcelDna.Integration;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using obdanor.addin.Helpers;
using obdanor.addin.Services;
using obdanor.addin.Models;
using obdanor.addin.Logging;
using Newtonsoft.Json;
using System.Security.Cryptography;
using SysConfigs = obdanor.addin.Interop.SystemConfigurationsReference;
using System.Windows.Forms;
using System.Reflection.Emit;
using System.Linq;
using obdanor.addin.Ribbon.Forms;

namespace obdanor.addin
{
    public static class DataExecuteUDF
    {

        /// <summary>
        /// Returns the path Excel-DNA reports for the loaded add-in; it performs no licence check
        /// and opens no database.
        /// </summary>
        [ExcelFunction(Name = "EX.SHOW.XLLPATH",
                       Description = "Show loaded XLL path")]
        public static string DS_ShowXllPath()
        {
            return ExcelDnaUtil.XllPath;
        }


        [ExcelFunction(
            Name = "EX.CREATE.DATABASE.CONNECTION",
             Description = "Connects to an existing database by name, or creates a new one if no match is found",
             Category = "DataExecuter"
        )]
        public static string DS_CreateDatabaseConnection(
            [ExcelArgument(Name = "db_type", Description = "Database type: 'duckdb' or 'mysql'")]
                string dbType,
            [ExcelArgument(Name = "db_ref", Description = "Database reference")]
                string dbName,
            [ExcelArgument(Name = "num_threads", Description = "Optional: Number of threads to use; default uses all threads")]
                int num_threads = 0,
            [ExcelArgument(Name = "connection_name", Description = "Name of the saved connection from Manage Connections (required when db_type is not duckdb)")]
                string connection_name = ""
        )
        {
            // Every failure is returned as text so the cell shows a message rather than an Excel
            // error; the catch shows only the database name, and the exception details go to the
            // log.
            try
            { 
                // ---------------------------------------------------
                // License check
                // ---------------------------------------------------
                if(!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out LicenseInfo info, out string errorMessage))
                {
                    // The checks run in this order: licence, then database name, then type, so an
                    // empty name is reported even when the type is also empty.
                    return "Please check the license";
                }

                if (string.IsNullOrWhiteSpace(dbName))
                    return "ERROR: Database name cannot be empty";

                if (string.IsNullOrWhiteSpace(dbType))
                    return "ERROR: Database type cannot be empty";

                // ---------------------------------------------------
                // Determine engine + connection
                // ---------------------------------------------------
                string dbRefOrConnectionString;
                string physicalLocation;
                string engineType;

                // Type matching is exact and case-sensitive, so "DuckDB" or "MySQL" falls through
                // to the unsupported-type error.
                if (dbType == "duckdb")
                {
                    var helper = new DBPathHelper();
                    // DBPathHelper turns the database name into an on-disk path, and that path is
                    // both the reference passed to the native layer and the location recorded in
                    // the catalog.
                    dbRefOrConnectionString = helper.GetInDiskDBPath(dbName);
                    physicalLocation = dbRefOrConnectionString;
                    engineType = "DuckDB";
                }
                else if (dbType == "mysql")
                {
                    // Credentials come from the saved connections registry (managed via
                    // Manage Connections); the parameter names the saved connection to build the
                    // connection string from.
                    if (string.IsNullOrWhiteSpace(connection_name))
                        return "ERROR: connection_name is required for MySQL — specify a saved connection from Manage Connections";

                    // Null covers a missing row, a blank connection string and a failed lookup
                    // alike; all three produce the same message.
                    string savedConnStr = LookupMySqlConnectionString(connection_name);
                    if (savedConnStr == null)
                        return $"ERROR: No saved MySQL connection named '{connection_name}'. Add it via Manage Connections.";

                    // The reference is the saved connection string with "/" and the database name
                    // appended, so a saved string S and the name "sales" give "S/sales", which is
                    // also stored as the physical location.
                    dbRefOrConnectionString = savedConnStr + "/" + dbName;
                    physicalLocation = dbRefOrConnectionString;
                    engineType = "MySQL";
                }
                else
                {
                    return "ERROR: Unsupported database type: " + dbType;
                }

                // ---------------------------------------------------
                // Call native API
                // ---------------------------------------------------
                var apiResult = DataExecuteReference.CreateDatabaseConnectionApi(
                    dbType,
                    dbRefOrConnectionString,
                    num_threads
                );

                // A null result object is a native-layer failure, kept apart from an error that
                // the API reports through apiResult.Error.
                if (apiResult == null)
                {
                    NativeLogger.Error(
                        "DataExecuteUDF: CreateDatabaseConnectionApi returned null",
                        null
                    );
                    return "ERROR: Native failure";
                }

                // ---------------------------------------------------
                // Success path → register metadata
                // ---------------------------------------------------
                if (apiResult.Success)
                {
                    // Single quotes are doubled because these values are spliced into SQL string
                    // literals below, so O'Brien becomes O''Brien.
                    var safeLocation = physicalLocation.Replace("'", "''");
                    var safeName = dbName.Replace("'", "''");
                    var safeEngine = engineType.Replace("'", "''");

                    // A catalog failure is logged but does not stop the connection from working;
                    // only the bookkeeping row is lost.
                    using (var session = CatalogSession.Open())
                    {
                        // When the catalog cannot be opened, the caller still gets the successful
                        // connection result and only the registration is skipped.
                        if (!session.Ok)
                        {
                            NativeLogger.Error($"Catalog unavailable; skipped registering '{dbName}'. {session.Error}", null);
                            return apiResult.Result ?? string.Empty;
                        }

                        // The handle belongs to the session and is used only inside this using
                        // block, before the session is disposed.
                        IntPtr catalogHandle = session.Handle;

                        // Stamp every statement of this catalog registration with this function as its origin.
                        using (Logging.WriteOriginScope.ForUdf("EX.CREATE.DATABASE.CONNECTION"))
                        {
                            // --- delete old entry ---
                            string deleteSql =
                                "DELETE FROM databases WHERE database_name = '" + safeName + "';";

                            // Delete-then-insert replaces any earlier row for this name, since
                            // database_name is the catalog's key; a failed delete is only logged,
                            // and the insert still runs.
                            int deleteRc = DataExecuteReference.create_table_sql_api(
                                catalogHandle,
                                deleteSql,
                                out IntPtr delErr
                            );

                            if (deleteRc != 0)
                            {
                                // The native call can report a nonzero code without a message, so
                                // the code itself becomes the logged text.
                                string msg = delErr != IntPtr.Zero
                                    ? Interop.NativeString.Utf8(delErr)
                                    : $"native returned {deleteRc}";
                                NativeLogger.Error("Catalog delete failed: " + msg, null);
                            }

                            // The error string is freed whenever one was returned, whatever the
                            // return code was.
                            if (delErr != IntPtr.Zero)
                                DataExecuteReference.free_string(delErr);

                            // --- insert new entry ---
                            string insertSql =
                                "INSERT INTO databases (database_name, connection_name, physical_location) " +
                                $"VALUES ('{safeName}', '{safeEngine}', '{safeLocation}');";

                            // The engine label ("DuckDB" or "MySQL") is what goes into the
                            // connection_name column, not the saved connection's name.
                            int insRc = DataExecuteReference.create_table_sql_api(
                                catalogHandle,
                                insertSql,
                                out IntPtr insErr
                            );

                            if (insRc != 0)
                            {
                                string msg = insErr != IntPtr.Zero
                                    ? Interop.NativeString.Utf8(insErr)
                                    : $"native returned {insRc} (null db_ptr or silent failure)";
                                NativeLogger.Error("Catalog SQL execution failed: " + msg, null);
                            }

                            if (insErr != IntPtr.Zero)
                                DataExecuteReference.free_string(insErr);
                        }
                    }

                    // On success the cell shows the native result text, or an empty string when it
                    // is null, whether or not the catalog writes worked.
                    return apiResult.Result ?? string.Empty;
                }

                // ---------------------------------------------------
                // API-level failure
                // ---------------------------------------------------
                NativeLogger.Error(
                    "DataExecuteUDF: CreateDatabaseApi failed: " + apiResult.Error,
                    null
                );

                // The native error text is shown with an "ERROR: " prefix after being logged.
                return "ERROR: " + apiResult.Error;
            }
            catch (Exception ex)
            {
                // The full exception, including its stack, is logged here.
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "Failed to Create Database - " + dbName;
            }
        }

        /// <summary>
        /// Looks up a saved MySQL connection string by connection name from the registry.
        /// Returns null if no matching connection exists.
        /// </summary>
        private static string LookupMySqlConnectionString(string connectionName)
        {
            // Any exception is logged and turned into null, which the caller reports as a missing
            // saved connection.
            try
            {
                // Opens its own catalog session, which is disposed when the method returns,
                // independent of any session the caller holds.
                using var session = CatalogSession.Open();
                if (!session.Ok)
                    return null;

                string safe = connectionName.Replace("'", "''");
                // Only rows whose engine_type is exactly 'mysql' match, and LIMIT 1 picks a single
                // row if several match.
                string sql = "SELECT connection_string FROM connections "
                           + "WHERE engine_type = 'mysql' AND connection_name = '" + safe + "' LIMIT 1";

                // The returned table includes a header row, so fewer than 2 rows means no data; a
                // nonzero code, a null table or a header-only result frees whatever was returned
                // and gives null.
                if (DataExecuteReference.get_table_data_api(session.Handle, sql,
                        out IntPtr dataPtr, out int rows, out int cols, out IntPtr errPtr) != 0
                    || dataPtr == IntPtr.Zero || rows < 2)
                {
                    if (dataPtr != IntPtr.Zero)
                        DataExecuteReference.free_table(dataPtr, rows, cols);
                    if (errPtr != IntPtr.Zero)
                        DataExecuteReference.free_string(errPtr);
                    return null;
                }

                // The table is a row-major block of rows*cols native string pointers, copied into
                // a managed array before decoding.
                var tokens = new IntPtr[rows * cols];
                Marshal.Copy(dataPtr, tokens, 0, tokens.Length);

                // Index cols is the first cell of the second row, that is, the first data row's
                // connection_string: with 2 rows and 1 column it is tokens[1].
                string result = Interop.NativeString.Utf8(tokens[cols]) ?? "";
                DataExecuteReference.free_table(dataPtr, rows, cols);

                // A blank connection string is treated the same as no saved connection.
                return string.IsNullOrWhiteSpace(result) ? null : result;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}.{nameof(LookupMySqlConnectionString)}: {ex}", null);
                return null;
            }
        }

        [ExcelFunction(
                    Name = "EX.RUNSQL.FROM.FILE",
                    Description = "Run SQL script from a file against the given database",
                    Category = "DataExecuter",
                    IsThreadSafe = false
        )]
        public static string DS_RunSQLFromFile(
            [ExcelArgument(Name = "db_ref", Description = "Database reference or path")]
                    string dbRef,
            [ExcelArgument(Name = "file_location", Description = "Full path to the .sql file to execute")]
                    string fileLocation)
        {
            try
            {
                IntPtr outPtr;
                using (WriteOriginScope.ForUdf("EX.RUNSQL.FROM.FILE"))
                {
                    // Only the native call runs inside the origin scope; the status is decoded
                    // after the scope ends.
                    outPtr = DataExecuteReference.run_sql_from_file_api(dbRef, fileLocation);
                }

                // The native layer returns its status code as text; a null pointer leaves status
                // null, which falls to the "(none)" case below.
                string status = outPtr != IntPtr.Zero
                    ? Interop.NativeString.Utf8(outPtr)
                    : null;

                if (outPtr != IntPtr.Zero)
                    DataExecuteReference.free_string(outPtr);

                // Status "0" means the whole script ran, and the cell then shows "1".
                if (status == "0")
                    return "1";

                // Known negative codes map to readable causes; any other text, including null, is
                // reported as unexpected with its raw value.
                string problem = status switch
                {
                    "-1" => "could not open the .sql file",
                    "-2" => "the database handler is not available",
                    "-3" => "the database is not registered",
                    "-4" => "a statement in the script failed",
                    "-5" => "the script ends with an unterminated statement (missing ';')",
                    _    => $"unexpected status '{status ?? "(none)"}'"
                };

                // The log keeps the raw status and the file path, while the cell gets only the
                // description.
                NativeLogger.Error(
                    "EX.RUNSQL.FROM.FILE failed (" + status + "): " + problem + " [" + fileLocation + "]",
                    null);
                return "Error: " + problem;
            }
            catch (Exception ex)
            {
                NativeLogger.Error("EX.RUNSQL.FROM.FILE threw", ex);
                // An exception is logged with its details, and only its message reaches the cell.
                return $"Error: {ex.Message}";
            }
        }

        [ExcelFunction(
            Name = "EX.DELETE.TABLE",
            Description = "Delete a table from the given database",
            Category = "DataExecuter",
            IsThreadSafe = false
         )]
        public static string DS_DeleteTable(
            [ExcelArgument(Name = "db_ref", Description = "Database reference or path (e.g. db://mydb)")]
                    string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table name to delete (identifier only)")]
                    string tableName)
        {
            try
            {

                object[,] dropped;
                // Stamps the DROP statement below with this function as its origin.
                using (WriteOriginScope.ForUdf("EX.DELETE.TABLE"))
                {
                    // Routing the DROP through DS_ExecuteSQLQuery gives it that function's licence
                    // and connection checks; QuoteIdent quotes the name according to dbRef, and
                    // the empty output table name sends any result back here.
                    dropped = DS_ExecuteSQLQuery(
                        dbRef,
                        "DROP TABLE " + SqlDialect.QuoteIdent(dbRef, tableName),
                        "");
                }

                // The query function reports its failures (licence, "DB ERROR", "ERROR") as the
                // text of a single cell; those are passed on instead of the success message.
                string first = dropped[0, 0] as string ?? "";
                // The licence text must match DS_ExecuteSQLQuery's message exactly; any other
                // first cell, including "NO DATA RETURNED" or a non-string value, counts as
                // success.
                if (first == "PLEASE CHECK THE LICENSE" || first.StartsWith("DB ERROR: ") || first.StartsWith("ERROR: "))
                    return first;
                return "Table Successfully Deleted";
            }
            catch (Exception ex)
            {
                // The exception message is returned as-is and is not logged.
                return ex.Message;
            }

        }


        [ExcelFunction(
                Name = "EX.EXECUTE.SQL.QUERY",
                Category = "DataExecuter",
                Description = "Run a SQL query on a chosen database and return table results. Optional to save the results as a Table in the database instead of outputting the results.",
                IsThreadSafe = false
        )]
        public static object[,] DS_ExecuteSQLQuery(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")]
                string dbRef,
            [ExcelArgument(Name = "sql", Description = "SQL query to execute")]
                string sql,
            [ExcelArgument(Name = "output_table_name", Description = "Table name for storing data instead of returning (Optional).")]
                string outputTableName = "")
        {
            // Every outcome is a 2D array, so errors and status messages arrive as a one-cell
            // table.
            try
            {
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out LicenseInfo info, out string errorMessage))
                {
                    // DS_DeleteTable compares against this exact text, so both places must change
                    // together.
                    return new object[,] { { "PLEASE CHECK THE LICENSE" } };
                }

                // Check the database is connected first
                if (!DatabaseConnectionHelper.EnsureConnected(dbRef, out string connectError))
                {
                    // The connection is ensured before anything is sent; a missing reason falls
                    // back to "database not connected".
                    return new object[,] { { "DB ERROR: " + (connectError ?? "database not connected") } };
                }

                // Limit SELECT queries at SQL level.
                // We fetch extra rows to detect if the query returns more than 1M rows (but we only return up to 1M)
                bool isSelectQuery = sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
                // An empty or blank output table name sends rows to the sheet; for example,
                // "select a from t; " headed for the sheet is sent as "SELECT * FROM (select a
                // from t) AS _t LIMIT 1000002", which caps the fetch while still exceeding the
                // 1,000,000-row check below.
                bool returnsToSheet = string.IsNullOrWhiteSpace(outputTableName);

                // Only SELECTs returned to the sheet are wrapped. A LIMIT above 1,000,000 data
                // rows exposes an over-limit result without fetching everything. Queries written
                // with WITH or a leading comment are not wrapped; a closing semicolon is left out.
                string queryToExecute = isSelectQuery && returnsToSheet
                    ? $"SELECT * FROM ({sql.TrimEnd().TrimEnd(';')}) AS _t LIMIT 1000002"
                    : sql;

                // These are declared outside the using block so the results can be read after the
                // origin scope closes.
                int rc;
                IntPtr dataPtr;
                int rows;
                int cols;
                IntPtr errPtr;
                using (WriteOriginScope.ForUdf("EX.EXECUTE.SQL.QUERY"))
                {
                    // The output table name goes to the native layer, which either stores the
                    // result under that name or returns a row table through dataPtr.
                    rc = DataExecuteReference.execute_sql_query_api(
                        dbRef,
                        queryToExecute,
                        out dataPtr,
                        out rows,
                        out cols,
                        outputTableName,
                        out errPtr);
                    // A wrap the engine refuses (MySQL: duplicate column names from a join) runs
                    // the query as written.
                    if (rc != 0 && queryToExecute != sql)
                    {
                        // The first error string is freed before the retry so the retry's errPtr
                        // does not replace an unreleased pointer; the retry sends the unwrapped
                        // query after any failure of the wrapped one, and its error is the one
                        // reported if it fails too.
                        if (errPtr != IntPtr.Zero)
                            DataExecuteReference.free_string(errPtr);
                        rc = DataExecuteReference.execute_sql_query_api(
                            dbRef, sql, out dataPtr, out rows, out cols, outputTableName, out errPtr);
                    }
                }

                // A nonzero code ends here, with the native message or "UNKNOWN ERROR" behind a
                // "DB ERROR: " prefix.
                if (rc != 0)
                {
                    // Extract actual error from Rust
                    string error = "UNKNOWN ERROR";
                    if (errPtr != IntPtr.Zero)
                    {
                        error = Interop.NativeString.Utf8(errPtr) ?? "UNKNOWN ERROR";
                        DataExecuteReference.free_string(errPtr);
                    }
                    return new object[,] { { "DB ERROR: " + error } };
                }

                // Success with no table means a statement ran without a result set or the rows
                // were stored; the message depends on whether an output table was named.
                if (dataPtr == IntPtr.Zero)
                {
                    // ---------------------------
                    // COMMAND EXECUTION (no result)
                    // ---------------------------
                    if (!string.IsNullOrWhiteSpace(outputTableName))
                    {
                        // Non-select query storing results in table
                        return new object[,] { { "Query executed. Results stored in table: " + dbRef + " : " + outputTableName } };
                    }

                    // Select with no output table? Should not happen but treat as ran successfully
                    return new object[,] { { "NO DATA RETURNED" } };
                }

                // ---------------------------
                // QUERY EXECUTION (results returned)
                // ---------------------------

                // Hard limit: never return more than 1M rows to Excel; rows counts the header too.
                if (rows - 1 > 1000000)
                {
                    // rows counts the header, so 1,000,001 rows (exactly 1,000,000 data rows)
                    // pass, while 1,000,003 give 1,000,002 > 1,000,000; the native table is freed
                    // before the error returns.
                    DataExecuteReference.free_table(dataPtr, rows, cols);
                    return new object[,] { { "ERROR: Query returns more than 1,000,000 rows. Use the outputTableName parameter to store results in a table instead." } };
                }

                // Use direct array write instead of Excel.Range.Value.Set.
                // This eliminates expensive COM marshalling overhead

                var output = new object[rows, cols];

                // Copy the native pointer block into managed memory, then decode each cell.
                var flat = new IntPtr[rows * cols];
                // Cell (r, c) sits at r * cols + c, so with 3 columns, row 2 column 1 is flat[7].
                Marshal.Copy(dataPtr, flat, 0, flat.Length);

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Every cell, numbers included, comes back as a string, and a null cell
                        // pointer becomes ""; row 0 of the output is the header.
                        output[r, c] = Interop.NativeString.Utf8(flat[r * cols + c]) ?? "";
                    }
                }

                // The native table is freed only after every cell has been decoded into a managed
                // string.
                DataExecuteReference.free_table(dataPtr, rows, cols);
                return output;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                // An exception becomes a one-cell "ERROR: " table after logging.
                return new object[,] { { "ERROR: " + ex.Message } };
            }
        }

        /// <summary>
        /// Releases the runtime-callable wrapper only when the object is a COM object; null and
        /// non-COM values are ignored, and any exception from the release is swallowed, so calls
        /// inside finally blocks never throw.
        /// </summary>
        private static void ReleaseCom(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            catch { }
        }


        [ExcelFunction(
                Name = "EX.LOAD.CSV",
                Description = "Load .csv file to the given database and allocate it a table name.",
                Category = "DataExecuter",
                IsThreadSafe = false

        )]
        public static string DS_LoadCSV(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")]
                string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")]
                string tableName,
            [ExcelArgument(Name = "path", Description = "Full path to the CSV file")]
                string path)
        {
            try
            {
                // License check
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out LicenseInfo info, out string errorMessage))
                {
                    // The licence check is the first step; an invalid licence returns this text
                    // without touching the file or the database.
                    return "Please check the license";
                }

                // The NativeWindow is released once the load returns.
                NativeWindow window = new NativeWindow();
                // Excel's main window handle is attached to a NativeWindow for the length of the
                // native load, and ReleaseHandle later detaches it without destroying the window.
                window.AssignHandle(ExcelDnaUtil.WindowHandle);

                IntPtr ptr;
                using (WriteOriginScope.ForUdf("EX.LOAD.CSV"))
                {
                    // The native loader creates or replaces tableName from the file at path,
                    // inside this function's origin scope.
                    ptr = DataExecuteReference.load_csv_data(dbRef, tableName, path);
                }
                window.ReleaseHandle();

                if (ptr == IntPtr.Zero)
                {
                    // A null result pointer becomes the text "#ERROR", not an Excel error value.
                    return "#ERROR";
                }

                // The native result text is decoded and freed, then returned unchanged as the cell
                // value.
                string result = Interop.NativeString.Utf8(ptr);
                DataExecuteReference.free_string(ptr);

                return result;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                // The log gets the exception, and the cell gets a fixed message.
                return "Failed to load CSV into a table";
            }
        }


        [ExcelFunction(
                Name = "EX.LOAD.TXT",
                Description = "Load .txt file to the given database and allocate it a table name.",
                Category = "DataExecuter",
                IsThreadSafe = false

        )]
        public static string DS_LoadTXT(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")]
                string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")]
                string tableName,
            [ExcelArgument(Name = "path", Description = "Full path to the TXT file")]
                string path)
        {
            try
            {
                // License check
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out LicenseInfo info, out string errorMessage))
                {
                    // The licence check is the first step, as in the CSV loader.
                    return "Please check the license";
                }

                // Same window setup and release as the CSV loader.
                NativeWindow window = new NativeWindow();
                window.AssignHandle(ExcelDnaUtil.WindowHandle);

                IntPtr ptr;
                using (WriteOriginScope.ForUdf("EX.LOAD.TXT"))
                {
                    // This differs from the CSV loader only in the native entry point it calls.
                    ptr = DataExecuteReference.load_txt_data(dbRef, tableName, path);
                }
                window.ReleaseHandle();

                if (ptr == IntPtr.Zero)
                {
                    // A null pointer is reported as "#ERROR" text, as in the CSV loader.
                    return "#ERROR";
                }

                string result = Interop.NativeString.Utf8(ptr);
                DataExecuteReference.free_string(ptr);

                return result;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                // The exception is logged, and the cell gets a fixed TXT-specific message.
                return "Failed to load TXT into a table";
            }
        }

        [ExcelFunction(
            Name = "EX.LOAD.XLSX",
            Description = "Load a sheet from an XLSX file into a database table using Excel interop. "
                        + "No DuckDB extensions required — Excel reads the file directly.",
            Category = "DataExecuter",
            IsThreadSafe = false
        )]
        public static string DS_LoadXLSX(
            [ExcelArgument(Name = "db_ref",     Description = "Database reference")]
                string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")]
                string tableName,
            [ExcelArgument(Name = "file_path",  Description = "Full path to the XLSX file")]
                string filePath,
            [ExcelArgument(Name = "sheet_name", Description = "Sheet to load (optional — defaults to the first sheet)")]
                string sheetName = "")
        {
            try
            {
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out _, out var errorMessage))
                    return "Please check the license";

                // The file's existence is checked before any conversion, so a bad path gives a
                // readable message.
                if (!File.Exists(filePath))
                    return $"ERROR: File not found — {filePath}";

                string tempCsv = null;
                try
                {
                    // The chosen sheet (blank means the first sheet) is written to a temporary
                    // CSV, which then goes through the same native CSV loader.
                    tempCsv = LoadDataFromFileDialog.XlsxToTempCsv(filePath, sheetName);

                    IntPtr ptr;
                    using (WriteOriginScope.ForUdf("EX.LOAD.XLSX"))
                    {
                        ptr = DataExecuteReference.load_csv_data(dbRef, tableName, tempCsv);
                    }

                    if (ptr == IntPtr.Zero)
                        return "#ERROR";

                    string result = Interop.NativeString.Utf8(ptr);
                    DataExecuteReference.free_string(ptr);
                    return result;
                }
                finally
                {
                    // The temporary file is deleted on every exit path, including "#ERROR" and
                    // exceptions, and any failure to delete is ignored.
                    try { if (tempCsv != null) File.Delete(tempCsv); } catch { }
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                // Unlike the CSV and TXT loaders, the exception message itself reaches the cell.
                return "ERROR: " + ex.Message;
            }
        }

        [ExcelFunction(
            Name = "EX.LOAD.XLSX.RANGE",
            Description = "Load data from an Excel range into a database table. "
                        + "Range formats: \"A1:C10\" (active sheet), \"Sheet2!A1:C10\" (named sheet), "
                        + "\"[Book1.xlsx]Sheet2!A1:C10\" (open workbook)",
            Category = "DataExecuter",
            IsThreadSafe = false
        )]
        public static string DSLoadXLSXRange(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")]
                string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")]
                string tableName,
            [ExcelArgument(Name = "range_address", Description = "Range: \"A1:C10\", \"Sheet2!A1:C10\", or \"[Book1.xlsx]Sheet2!A1:C10\"")]
                string rangeAddress)
        {
            try
            {
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out _, out var errorMessage))
                    return "Please check the license";

                var app = ExcelDnaUtil.Application as Excel.Application;
                // ResolveRange throws for an unknown workbook, sheet or address, and the outer
                // catch turns that into an "ERROR: " message.
                var targetRange = ResolveRange(app, rangeAddress);

                if (targetRange == null)
                    return "INVALID_RANGE";

                try
                {
                    // A single-cell range yields a scalar rather than an array, so it is reported
                    // as EMPTY_RANGE along with a null value.
                    var values = targetRange.Value2 as object[,];
                    if (values == null)
                        return "EMPTY_RANGE";

                    // Value2 arrays are 1-based, which is why the loops below start at 1.
                    int rows = values.GetLength(0);
                    int cols = values.GetLength(1);
                    var data = new string[rows * cols];
                    int idx = 0;

                    // Cells are flattened row by row, so in a 2x3 range cell (2,1) lands at
                    // data[3]; empty cells become "", and other values use ToString.
                    for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                        data[idx++] = values[r, c]?.ToString() ?? "";

                    string workbookName = null, sheetName = null, a1Address = rangeAddress;
                    // The workbook, sheet and A1 address only label the origin scope; if reading
                    // them fails, the address stays as typed and the names stay null.
                    try
                    {
                        var ws = targetRange.Worksheet;
                        workbookName = (ws?.Parent as Excel.Workbook)?.Name;
                        sheetName = targetRange.Worksheet?.Name;
                        a1Address = targetRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    }
                    catch { }
                    IntPtr ptr;
                    using (WriteOriginScope.ForUdfRange("EX.LOAD.XLSX.RANGE", workbookName, sheetName, a1Address))
                    {
                        // The native loader receives the flat string array together with its
                        // dimensions, so it can rebuild the rows.
                        ptr = DataExecuteReference.load_excel_selection(dbRef, tableName, data, rows, cols);
                    }
                    string result = Interop.NativeString.Utf8(ptr);
                    if (ptr != IntPtr.Zero)
                        DataExecuteReference.free_string(ptr);

                    return result;
                }
                finally
                {
                    // The range wrapper is released after loading, whether or not the load
                    // succeeded.
                    ReleaseCom(targetRange);
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Parses "[Book]Sheet!Address" in three optional layers; for example, "[Book1.xlsx]'My
        /// Sheet'!A1:C10" yields workbook "Book1.xlsx", sheet "My Sheet" and address "A1:C10".
        /// </summary>
        private static Excel.Range ResolveRange(Excel.Application app, string rangeAddress)
        {
            string workbookName = null;
            string sheetName    = null;
            string trimmed      = rangeAddress.Trim();

            if (trimmed.StartsWith("["))
            {
                int closeBrace = trimmed.IndexOf(']');
                if (closeBrace < 0)
                    throw new ArgumentException("Range address missing closing ']'.");
                // Everything between "[" and the first "]" is the workbook name or path, and the
                // remainder is parsed next.
                workbookName = trimmed.Substring(1, closeBrace - 1).Trim();
                trimmed      = trimmed.Substring(closeBrace + 1);
            }

            int bangIdx = trimmed.IndexOf('!');
            if (bangIdx >= 0)
            {
                // The quotes and spaces Excel puts around sheet names containing spaces are
                // stripped.
                sheetName = trimmed.Substring(0, bangIdx).Trim().Trim('\'', ' ');
                trimmed   = trimmed.Substring(bangIdx + 1);
            }

            Excel.Workbooks workbooks = null;
            Excel.Workbook  workbook  = null;
            Excel.Sheets    sheets    = null;
            Excel.Worksheet worksheet = null;

            try
            {
                if (workbookName != null)
                {
                    // Open workbooks are matched by name or full path, ignoring case; each
                    // non-matching wrapper is released, and the match is kept.
                    workbooks = app.Workbooks;
                    int wcount = workbooks.Count;
                    for (int i = 1; i <= wcount; i++)
                    {
                        var wb = workbooks[i];
                        if (wb.Name.Equals(workbookName, StringComparison.OrdinalIgnoreCase)
                            || wb.FullName.Equals(workbookName, StringComparison.OrdinalIgnoreCase))
                        {
                            workbook = wb;
                            break;
                        }
                        ReleaseCom(wb);
                    }

                    // A workbook that is not open is opened read-only when the name is an existing
                    // file path, and it stays open afterwards; otherwise the address is rejected.
                    if (workbook == null)
                    {
                        // Attempt to open the file if it's a valid path on disk
                        if (System.IO.File.Exists(workbookName))
                            workbook = workbooks.Open(
                                workbookName,
                                Type.Missing, true,  // ReadOnly=true
                                Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing,
                                Type.Missing);
                        else
                            throw new ArgumentException($"Workbook not found and not a valid path: {workbookName}");
                    }
                }
                else
                {
                    // Without a bracketed workbook, the active workbook is used.
                    workbook = app.ActiveWorkbook;
                    if (workbook == null)
                        throw new InvalidOperationException("No active workbook.");
                }

                if (sheetName != null)
                {
                    sheets = workbook.Sheets;
                    // An unknown sheet name makes the indexer throw, and a chart sheet fails the
                    // cast; both become an ArgumentException naming the sheet and the workbook.
                    try { worksheet = sheets[sheetName] as Excel.Worksheet; }
                    catch { worksheet = null; }
                    if (worksheet == null)
                        throw new ArgumentException($"Sheet \"{sheetName}\" not found in workbook \"{workbook.Name}\".");
                }
                else
                {
                    worksheet = workbook.ActiveSheet as Excel.Worksheet;
                    if (worksheet == null)
                        throw new InvalidOperationException($"No active sheet in workbook \"{workbook.Name}\".");
                }

                // The remaining text is resolved against the chosen worksheet, and Excel's
                // exception for an invalid address propagates to the caller.
                return worksheet.get_Range(trimmed, Type.Missing);
            }
            finally
            {
                // The intermediate wrappers are released in reverse order of acquisition, while
                // the returned range stays alive for the caller to release.
                ReleaseCom(worksheet);
                ReleaseCom(sheets);
                ReleaseCom(workbook);
                ReleaseCom(workbooks);
            }
        }
    }
}
