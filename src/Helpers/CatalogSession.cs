/*
 * Opens the catalogue DuckDB file in the add-in's data folder through the native engine and keeps
 * the outcome in a disposable session. A failed engine call is reported through Ok and Error, not
 * thrown, so callers check Ok before using Handle. Dispose closes the database by the reference
 * the engine returned and clears Handle, so a disposed session reads as not Ok.
 */
using System;
using System.IO;

namespace obdanor.addin.Helpers
{
    /// <summary>
    /// An open handle on the catalogue DuckDB file (connections and databases tables); disposing
    /// the session closes it.
    /// </summary>
    public sealed class CatalogSession : IDisposable
    {
        public const string CatalogFileName = "obdanor_catalog.duckdb";

        public bool Ok { get; private set; }
        public string Error { get; private set; }
        public IntPtr Handle { get; private set; }
        private string _dbRef;

        public static CatalogSession Open()
        {
            var session = new CatalogSession();
            Directory.CreateDirectory(DBPathHelper.DataFolder);
            var result = DataExecuteReference.CreateDatabaseConnectionApi(
                "duckdb", Path.Combine(DBPathHelper.DataFolder, CatalogFileName), 0);
            // Ok needs both a successful call and a non-zero handle; a success with a zero handle
            // gets its own error text instead of the engine's.
            session.Ok = result.Success && result.NativeHandle != IntPtr.Zero;
            session.Error = result.Success ? (session.Ok ? null : "catalogue handle is null") : result.Error;
            session.Handle = result.NativeHandle;
            // The reference is kept only on success, so disposing a failed session makes no native
            // call, and a second Dispose does nothing because _dbRef is already null.
            session._dbRef = result.Success ? result.Result : null;
            return session;
        }

        public void Dispose()
        {
            if (_dbRef != null)
                DataExecuteReference.close_database_api(_dbRef);
            _dbRef = null;
            Ok = false;
            Handle = IntPtr.Zero;
        }
    }
}
