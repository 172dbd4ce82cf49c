using ExcelDna.Integration;
using System;

namespace obdanor.addin
{
    public class ExcelEntry : IExcelAddIn
    {
        public void AutoOpen()
        {
            try
            {
                // Register the worksheet IntelliSense provider (separate path).
                ExcelDna.IntelliSense.IntelliSenseServer.Install();
                NativeLogger.Info("Add-in loaded");
                NativeLogger.Info(NativeLogger.LogFilePath);
                // Only the environment name comes from the licence service; the address in this
                // line is fixed text.
                NativeLogger.Info("[ObdaNor] Environment: " + Services.LicenseService.EnvironmentName + " (https://license.example)");

                // Load the native library early so native DLL logging is initialized
                // before any other work happens, including catalog bootstrap.
                NativeLoader.EnsureNativeLoaded();

                // Point the native library at the add-in's log file.
                Interop.SystemConfigurationsReference.set_log_file_path(NativeLogger.LogFilePath);

                // Stamp a session id so every rail-origin row from this run is traceable.
                Logging.WriteActivitySession.Initialize();

                // Establish shared catalogue tables from Rust
                var masterSql = @"
                    CREATE TABLE IF NOT EXISTS connections (
                        connection_name VARCHAR PRIMARY KEY,
                        engine_type VARCHAR NOT NULL,
                        connection_string VARCHAR NOT NULL,
                        created_on TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                    );

                    CREATE TABLE IF NOT EXISTS databases (
                        database_name VARCHAR PRIMARY KEY,
                        connection_name VARCHAR NOT NULL,
                        physical_location VARCHAR,
                        created_on TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                    );

                    INSERT INTO connections
                    (connection_name, engine_type, connection_string)
                    VALUES
                    ('local_duckdb','duckdb','local')
                    ON CONFLICT DO NOTHING;
                    ";

                // The session is disposed at the end of this block, so the catalogue handle is
                // valid only inside it.
                using (var master = Helpers.CatalogSession.Open())
                {

                    // A catalogue that fails to open does not stop the add-in loading; the
                    // worksheet functions stay registered and only the bootstrap tables are
                    // skipped.
                    if (!master.Ok)
                    {
                        NativeLogger.Error("Catalog bootstrap skipped — " + master.Error, null);
                    }
                    else
                    {
                        int rc;
                        IntPtr errPtr;

                        // Bracket this startup statement as the bootstrap origin so every row it writes is attributable.
                        using (Logging.WriteOriginScope.ForBootstrap("catalog-bootstrap"))
                        {
                            // All three statements travel in one call, so the seed row can only be
                            // inserted once both tables exist. ON CONFLICT keeps reloads from
                            // failing on the existing local_duckdb row.
                            rc = DataExecuteReference.create_table_sql_api(
                                master.Handle,
                                masterSql,
                                out errPtr
                            );
                        }

                        // A failure is logged and startup carries on, so later catalogue reads may
                        // find the tables missing.
                        if (rc != 0)
                        {
                            string msg = errPtr != IntPtr.Zero
                                ? Interop.NativeString.Utf8(errPtr)
                                : "no error message returned";
                            NativeLogger.Error(
                                $"Catalog bootstrap failed ({rc}): {msg}",
                                null
                            );
                        }

                        // The native side allocates the error text even when the call succeeds, so
                        // it is freed apart from the rc check and never read after this.
                        if (errPtr != IntPtr.Zero)
                            DataExecuteReference.free_string(errPtr);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Any exception here is logged and swallowed, so Excel still loads the add-in with
                // whatever steps finished before the throw.
                NativeLogger.Error("ExcelEntry : " + ex.Message, null);
            }
        }

        public void AutoClose()
        {
            // Flush and close every open database handle before the add-in unloads.
            try { DataExecuteReference.shutdown_all_databases(); }
            catch (Exception ex) { NativeLogger.Error("ExcelEntry.AutoClose shutdown_all_databases: " + ex.Message, null); }

            // Runs even if the native shutdown threw, because that call has its own try/catch.
            ExcelDna.IntelliSense.IntelliSenseServer.Uninstall();
            NativeLogger.Info("Add-in unloaded");
        }
    }
}
