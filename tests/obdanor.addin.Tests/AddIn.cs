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
