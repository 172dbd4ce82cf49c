using System;
using System.IO;
using ExcelDna.Integration;
using obdanor.addin;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Tests
{
    /// <summary>
    /// Loads the add-in once for the test run, as the host does: the Excel stand-in with a blank
    /// workbook, ExcelDnaUtil's values, then AutoOpen.
    /// </summary>
    public static class AddIn
    {
        private static readonly object Gate = new object();
        private static bool _opened;

        public static string Folder => Path.GetDirectoryName(typeof(AddIn).Assembly.Location);

        /// <summary>The checkout's root folder (the one holding test.sh).</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Folder);
                while (!File.Exists(Path.Combine(dir.FullName, "test.sh")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Runs statements on an open handle, failing the test on an engine error.</summary>
        public static void Sql(IntPtr handle, string sql)
        {
            int rc = DataExecuteReference.create_table_sql_api(handle, sql, out IntPtr err);
            string message = Interop.NativeString.Utf8(err);
            if (err != IntPtr.Zero) DataExecuteReference.free_string(err);
            if (rc != 0) throw new InvalidOperationException(message);
        }

        /// <summary>Registers a database in the catalogue as EX.CREATE.DATABASE.CONNECTION does behind its licence check.</summary>
        public static void Register(string name, string engineLabel, string location)
        {
            using (var session = Helpers.CatalogSession.Open())
                Sql(session.Handle, $"DELETE FROM databases WHERE database_name = '{name}'; "
                    + $"INSERT INTO databases (database_name, connection_name, physical_location) VALUES ('{name}', '{engineLabel}', '{location}');");
        }

        public static Excel.Application Open()
        {
            lock (Gate)
            {
                if (!_opened)
                {
                    var app = new Excel.Application();
                    app.Workbooks.Add();
                    ExcelDnaUtil.Application = app;
                    ExcelDnaUtil.XllPath = Path.Combine(Folder, "obdanor.addin.xll");
                    new ExcelEntry().AutoOpen();
                    _opened = true;
                }
                return (Excel.Application)ExcelDnaUtil.Application;
            }
        }
    }
}
