/*
 * `Behind` repeats what the licence-guarded worksheet functions do after their guard, calling the
 * same internal APIs, so these tests run without a licence. `WorksheetFunctionTests` uses it
 * against DuckDB files from `DBPathHelper`. The shared state is the catalogue, reached through
 * `CatalogSession`, whose `databases` and `connections` rows let `EnsureConnected` reopen a closed
 * database. Native results come back as pointers: `Table` copies a result grid into strings and
 * frees it, and `DatabaseConnectionHelper.TakeText` turns an error or message pointer into text.
 * Several tests reuse a database name such as `wf_load`, and `Register` replaces its row each
 * time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using obdanor.addin.Functions;
using obdanor.addin.Helpers;
using obdanor.addin.Models;
using obdanor.addin.Ribbon.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Tests
{
    /// <summary>
    /// What the licence-guarded functions do just behind their guard, with the calls they make.
    /// </summary>
    internal static class Behind
    {
        /// <summary>EX.CREATE.DATABASE.CONNECTION("duckdb", name): connect, then register the catalogue row.</summary>
        public static string DuckDb(string name)
        {
            // The file path for the name comes from `DBPathHelper`, which the size test later
            // reads again.
            string path = new DBPathHelper().GetInDiskDBPath(name);
            return Register(DataExecuteReference.CreateDatabaseConnectionApi("duckdb", path, 0), name, "DuckDB", path);
        }

        public static string Register(UdfResult<string> connected, string name, string engine, string location)
        {
            // Registration is attempted only after a successful connect; on failure the connect
            // error becomes the assert message.
            Assert.True(connected.Success, connected.Error);
            using (var session = CatalogSession.Open())
            {
                Assert.True(session.Ok, session.Error);
                // The existing row for the name is deleted first, so re-registering `wf_load` from
                // several tests leaves one row, not duplicates.
                Sql(session.Handle, $"DELETE FROM databases WHERE database_name = '{name}';");
                // Single quotes in the location are doubled for the SQL literal. For example, a
                // path containing O'Neil is stored as O''Neil.
                Sql(session.Handle, "INSERT INTO databases (database_name, connection_name, physical_location) " +
                                    $"VALUES ('{name}', '{engine}', '{location.Replace("'", "''")}');");
            }
            return connected.Result;
        }

        public static void Sql(IntPtr handle, string sql)
        {
            // `Exec` yields null on success, so any returned text fails the assert and shows the
            // engine's message.
            Assert.Null(DatabaseConnectionHelper.Exec(handle, sql));
        }

        public static string[,] Catalogue(string sql)
        {
            using (var session = CatalogSession.Open())
            {
                Assert.True(session.Ok, session.Error);
                // `rc` is 0 on success; `v` points to a rows × cols grid with the column names in
                // row 0.
                int rc = DataExecuteReference.get_table_data_api(session.Handle, sql, out IntPtr v, out int rows, out int cols, out IntPtr err);
                // The error text is taken before the check, so it is read even when the call
                // succeeded.
                string msg = DatabaseConnectionHelper.TakeText(err);
                Assert.True(rc == 0, msg);
                return Table(v, rows, cols);
            }
        }

        /// <summary>EX.EXECUTE.SQL.QUERY after its guard; null when no data comes back.</summary>
        public static string[,] Execute(string dbRef, string sql, string outputTable = "")
        {
            // An unknown or unreachable reference comes back as a 1×1 grid starting "DB ERROR: ",
            // not as an exception.
            if (!DatabaseConnectionHelper.EnsureConnected(dbRef, out string error))
                return new[,] { { "DB ERROR: " + error } };
            // Only a statement starting with SELECT and run without an output table is wrapped as
            // a subquery, after trailing whitespace and semicolons are trimmed. For example,
            // "SELECT 1;" becomes "SELECT * FROM (SELECT 1) AS _t LIMIT 1000002".
            string wrapped = sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) && outputTable == ""
                ? $"SELECT * FROM ({sql.TrimEnd().TrimEnd(';')}) AS _t LIMIT 1000002" : sql;
            int rc = DataExecuteReference.execute_sql_query_api(dbRef, wrapped, out IntPtr v, out int rows, out int cols, outputTable, out IntPtr err);
            // If the wrapped form fails, for example on a join with two columns named `name`, its
            // error is discarded and the statement runs as written.
            if (rc != 0 && wrapped != sql)
            {
                DatabaseConnectionHelper.TakeText(err);
                rc = DataExecuteReference.execute_sql_query_api(dbRef, sql, out v, out rows, out cols, outputTable, out err);
            }
            string msg = DatabaseConnectionHelper.TakeText(err);
            if (rc != 0) return new[,] { { "DB ERROR: " + msg } };
            // A statement that returns no result set leaves `v` zero, which the tests assert as
            // null.
            return v == IntPtr.Zero ? null : Table(v, rows, cols);
        }

        public static string[,] Table(IntPtr v, int rows, int cols)
        {
            // The grid is one row-major array of string pointers. Index i maps to row i / cols and
            // column i % cols; with 3 columns, i = 4 is [1,1].
            var ptrs = new IntPtr[rows * cols];
            Marshal.Copy(v, ptrs, 0, ptrs.Length);
            var t = new string[rows, cols];
            for (int i = 0; i < ptrs.Length; i++)
                if (ptrs[i] != IntPtr.Zero) t[i / cols, i % cols] = Marshal.PtrToStringAnsi(ptrs[i]);
            // The strings are copied into managed memory above before the native grid is freed.
            DataExecuteReference.free_table(v, rows, cols);
            return t;
        }

        /// <summary>EX.LOAD.XLSX.RANGE after its guard: the range through ResolveRange, flattened, loaded.</summary>
        public static string LoadRange(string dbRef, string table, string address)
        {
            // `ResolveRange` is private, so it is reached by reflection with the running Excel
            // application.
            var resolve = typeof(DataExecuteUDF).GetMethod("ResolveRange", BindingFlags.NonPublic | BindingFlags.Static);
            var range = (Excel.Range)resolve.Invoke(null, new object[] { ExcelDnaUtil.Application, address });
            // For a multi-cell range, `Value2` is a 1-based two-dimensional array, hence the loops
            // start at 1.
            var values = (object[,])range.Value2;
            int rows = values.GetLength(0), cols = values.GetLength(1), i = 0;
            var data = new string[rows * cols];
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                    data[i++] = values[r, c]?.ToString() ?? "";
            return DatabaseConnectionHelper.TakeText(DataExecuteReference.load_excel_selection(dbRef, table, data, rows, cols));
        }

        public static string TempFile(string ext, string content)
        {
            // A GUID in "N" format makes each name unique, so parallel or repeated runs don't
            // share files; the helper never deletes them.
            string path = Path.Combine(Path.GetTempPath(), "obdanor-test-" + Guid.NewGuid().ToString("N") + ext);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A form's private field.</summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>Calls a form's private method; a click handler takes (null, EventArgs.Empty).</summary>
        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        /// <summary>Manage Connections: fill the fields and press Save (or Delete) through the handlers.</summary>
        public static string ConnectionDialog(string handler, string name, string host = "", string port = "", string user = "", string password = "")
        {
            using (var dialog = new ConnectionManagerDialog())
            {
                // The five text boxes are filled through their private fields, in the form's own
                // field names. For Delete only the name matters, and the others stay "".
                foreach (var (field, text) in new[] { ("_txtName", name), ("_txtHost", host), ("_txtPort", port), ("_txtUser", user), ("_txtPassword", password) })
                    Field<TextBox>(dialog, field).Text = text;
                // The handler is invoked directly, with the null sender and empty arguments a
                // click would pass.
                Call(dialog, handler, null, EventArgs.Empty);
                // The outcome is read from the status label, as a user would see it.
                return Field<Label>(dialog, "_lblStatus").Text;
            }
        }

        public static string[] Row(object[,] t, int r)
        {
            // Works for the `string[,]` grids too, since an array of strings converts to
            // `object[,]`; null cells stay null.
            var row = new string[t.GetLength(1)];
            for (int c = 0; c < row.Length; c++) row[c] = t[r, c]?.ToString();
            return row;
        }
    }

    public class WorksheetFunctionTests
    {
        private static string People()
        {
            // `CREATE OR REPLACE` rebuilds the table on every call. The four rows give two in Oslo
            // and one each in Bergen and Tromso, which the counts below rely on.
            string db = Behind.DuckDb("wf_people");
            Assert.Null(Behind.Execute(db, "CREATE OR REPLACE TABLE people (id INTEGER, name VARCHAR, city VARCHAR); " +
                "INSERT INTO people VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Bergen'), (3, 'Cid', 'Oslo'), (4, 'Dora', 'Tromso');"));
            return db;
        }

        [Fact]
        public void AutoOpenCreatesTheCatalogueWithTheLocalDuckdbRow()
        {
            AddIn.Open();
            // Opening the add-in must have created the catalogue with a `local_duckdb` connection
            // row.
            var t = Behind.Catalogue("SELECT connection_name, engine_type, connection_string FROM connections WHERE connection_name = 'local_duckdb'");
            Assert.Equal(new[] { "local_duckdb", "duckdb", "local" }, Behind.Row(t, 1));
            // `LIMIT 0` returns only the header, so row 0 lists the columns of `databases`.
            Assert.Equal(new[] { "database_name", "connection_name", "physical_location", "created_on" },
                Behind.Row(Behind.Catalogue("SELECT * FROM databases LIMIT 0"), 0));
        }

        [Fact]
        public void CreateDatabaseConnectionRegistersARowThatReconnects()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_connect");
            Assert.Equal("duckdb://wf_connect", db);
            var row = Behind.Catalogue("SELECT connection_name, physical_location FROM databases WHERE database_name = 'wf_connect'");
            // The row records the engine label `DuckDB` and the same file path `DuckDb` connected
            // to.
            Assert.Equal(new[] { "DuckDB", new DBPathHelper().GetInDiskDBPath("wf_connect") }, Behind.Row(row, 1));
            DataExecuteReference.close_database_api(db);
            // The second assert shows the contrast: a reference with no catalogue row cannot be
            // reopened and gets the "is not registered" text.
            Assert.Equal("1", Behind.Execute(db, "SELECT 1 AS one")[1, 0]);   // EnsureConnected reopened it from its row
            Assert.StartsWith("DB ERROR: database 'duckdb://wf_nowhere' is not registered", Behind.Execute("duckdb://wf_nowhere", "SELECT 1")[0, 0]);
        }

        [Fact]
        public void ExecuteSqlQueryReturnsHeaderAndRows()
        {
            AddIn.Open();
            var t = Behind.Execute(People(), "SELECT name, city FROM people WHERE id > 2 ORDER BY id");
            Assert.Equal(new[,] { { "name", "city" }, { "Cid", "Oslo" }, { "Dora", "Tromso" } }, t);
        }

        [Fact]
        public void ExecuteSqlQueryStoresAnOutputTableThatDeleteTableDrops()
        {
            AddIn.Open();
            string db = People();
            // With an output table the statement is not wrapped, and nothing comes back.
            Assert.Null(Behind.Execute(db, "SELECT city, COUNT(*) AS n FROM people GROUP BY city", "city_counts"));
            Assert.Equal(new[] { "Oslo", "2" }, Behind.Row(Behind.Execute(db, "SELECT * FROM city_counts WHERE n > 1"), 1));
            // EX.DELETE.TABLE hands its DROP to EX.EXECUTE.SQL.QUERY
            Assert.Null(Behind.Execute(db, "DROP TABLE " + SqlDialect.QuoteIdent(db, "city_counts")));
            // After the drop, `CX_TopN` returns its error as text in cell [0,0].
            Assert.StartsWith("ERROR: ", (string)QueryBuilderUDF.CX_TopN(db, "city_counts", 1)[0, 0]);
        }

        [Fact]
        public void LoadCsvGivesTheRowsAndColumnsOfTheFile()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_load");
            string csv = Behind.TempFile(".csv", "id,name,price\n1,pen,1.5\n2,ink,2.25\n3,pad,3\n");
            // Three data lines below the header give "Loaded 3 rows".
            Assert.Equal("Loaded 3 rows into table csv_items", DatabaseConnectionHelper.TakeText(DataExecuteReference.load_csv_data(db, "csv_items", csv)));
            var t = Behind.Execute(db, "SELECT * FROM csv_items ORDER BY id");
            Assert.Equal(new[] { "id", "name", "price" }, Behind.Row(t, 0));
            // Row 2 is the second data row, id 2, once sorted by id.
            Assert.Equal(new[] { "2", "ink", "2.25" }, Behind.Row(t, 2));
        }

        [Fact]
        public void LoadTxtDetectsTheDelimiter()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_load");
            string txt = Behind.TempFile(".txt", "code|label\nA|first\nB|second\n");
            // The file uses "|" between fields, yet it loads as two columns, so the delimiter is
            // found from the content.
            Assert.Equal("Loaded 2 rows into table txt_items", DatabaseConnectionHelper.TakeText(DataExecuteReference.load_txt_data(db, "txt_items", txt)));
            Assert.Equal(new[,] { { "code", "label" }, { "A", "first" }, { "B", "second" } }, Behind.Execute(db, "SELECT * FROM txt_items ORDER BY code"));
        }

        [Fact]
        public void LoadXlsxReadsASheetThroughExcel()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_load");
            string xlsx = Path.Combine(Path.GetTempPath(), "obdanor-test-" + Guid.NewGuid().ToString("N") + ".xlsx");
            // The sheet is named `Data`, which `XlsxToTempCsv` is then asked for by name.
            WriteXlsx(xlsx, "Data", new[] { "item", "qty" }, new[] { "bolt", "7" }, new[] { "nut", "9" });
            // EX.LOAD.XLSX after its guard: the sheet through Excel to a temporary CSV, then the CSV load
            string csv = LoadDataFromFileDialog.XlsxToTempCsv(xlsx, "Data");
            // The temporary CSV is deleted even if the load assert fails.
            try { Assert.Equal("Loaded 2 rows into table xlsx_items", DatabaseConnectionHelper.TakeText(DataExecuteReference.load_csv_data(db, "xlsx_items", csv))); }
            finally { File.Delete(csv); }
            // Values come back as text; "7" sorts before "9" either way.
            Assert.Equal(new[,] { { "item", "qty" }, { "bolt", "7" }, { "nut", "9" } }, Behind.Execute(db, "SELECT * FROM xlsx_items ORDER BY qty"));
        }

        private static void WriteXlsx(string path, string sheet, params string[][] cells)
        {
            // Every value is written as an inline string cell, so "7" and "9" are text in the
            // sheet.
            string rows = string.Concat(cells.Select(row => "<row>" + string.Concat(row.Select(v => $"<c t=\"inlineStr\"><is><t>{v}</t></is></c>")) + "</row>"));
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Disposing the archive finishes the zip and closes the file before Excel opens it.
            // Each entry's writer is disposed before the next entry is created, since an archive
            // in Create mode allows only one open entry.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var (name, xml) in new[] {
                    ("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"{sheet}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                    ("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
                    ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{rows}</sheetData></worksheet>") })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        }

        [Fact]
        public void LoadXlsxRangeLoadsTheSheetCells()
        {
            var app = AddIn.Open();
            string db = Behind.DuckDb("wf_load");
            ((Excel.Worksheet)app.ActiveWorkbook.ActiveSheet).get_Range("A1:B3").Value2 =
                new object[,] { { "fruit", "count" }, { "apple", 3.0 }, { "pear", 5.0 } };
            // The sheet-qualified address "Sheet1!A1:B3" resolves to the cells just written.
            Assert.Equal("Loaded 2 rows into table range_items", Behind.LoadRange(db, "range_items", "Sheet1!A1:B3"));
            Assert.Equal(new[,] { { "fruit", "count" }, { "apple", "3" }, { "pear", "5" } }, Behind.Execute(db, "SELECT * FROM range_items ORDER BY fruit"));
        }

        [Fact]
        public void TopNReturnsTheFirstRows()
        {
            AddIn.Open();
            // N = 2 gives the header plus two rows, so 3 rows in all.
            var t = QueryBuilderUDF.CX_TopN(People(), "people", 2);
            Assert.Equal(3, t.GetLength(0));
            Assert.Equal(new[] { "id", "name", "city" }, Behind.Row(t, 0));
            Assert.Equal(new[] { "1", "Ann", "Oslo" }, Behind.Row(t, 1));
        }

        [Fact]
        public void TopNRejectsNAndUnknownTablesAndRefs()
        {
            AddIn.Open();
            string db = People();
            // N = 0 is refused before any query is built.
            Assert.Equal("ERROR: N must be greater than 0", QueryBuilderUDF.CX_TopN(db, "people", 0)[0, 0]);
            Assert.Matches("^ERROR: .*no_such_table", (string)QueryBuilderUDF.CX_TopN(db, "no_such_table", 1)[0, 0]);
            // This reference has no catalogue row, and `CX_TopN` reports it as "not connected",
            // unlike `Execute`'s "is not registered".
            Assert.Matches("^ERROR: .*not connected", (string)QueryBuilderUDF.CX_TopN("duckdb://wf_nowhere", "people", 1)[0, 0]);
        }

        [Fact]
        public void SelectReturnsTheNamedColumnsUpToTheLimit()
        {
            AddIn.Open();
            // Column names are separated by "|", and the limit 2 leaves Ann and Bob.
            Assert.Equal(new object[,] { { "name", "city" }, { "Ann", "Oslo" }, { "Bob", "Bergen" } },
                QueryBuilderUDF.CX_Select(People(), "people", "name|city", 2));
        }

        [Fact]
        public void SelectRejectsNoColumnsAndUnknownColumns()
        {
            AddIn.Open();
            string db = People();
            // A range whose cells are all empty or missing counts as no columns at all.
            Assert.Equal("ERROR: No column names provided",
                QueryBuilderUDF.CX_Select(db, "people", new object[,] { { ExcelEmpty.Value, ExcelMissing.Value } }, 0)[0, 0]);
            Assert.Equal("ERROR: Unknown column 'nope'", QueryBuilderUDF.CX_Select(db, "people", "name|nope", 0)[0, 0]);
        }

        [Fact]
        public void DistinctTakesColumnsFromARange()
        {
            AddIn.Open();
            // The empty cell in the column range is skipped, leaving only `city`.
            Assert.Equal(new object[,] { { "city" }, { "Bergen" }, { "Oslo" }, { "Tromso" } },
                QueryBuilderUDF.CX_Distinct(People(), "people", new object[,] { { "city", ExcelEmpty.Value } }, 0));
        }

        [Fact]
        public void SearchTableMatchesPartOfAValueIgnoringCase()
        {
            AddIn.Open();
            string db = People();
            // "OS" matches "Oslo" despite the case, giving Ann and Cid in the name column.
            var t = QueryBuilderUDF.CX_SearchTable(db, "people", "OS", "*", 0);
            Assert.Equal(new[] { "Ann", "Cid" }, new[] { t[1, 1], t[2, 1] });
            Assert.Equal(3, t.GetLength(0));
            Assert.Equal(1, QueryBuilderUDF.CX_SearchTable(db, "people", "zzz", "name|city", 0).GetLength(0));   // header only
        }

        [Fact]
        public void FilterTableAppliesConditionsAndSort()
        {
            AddIn.Open();
            string db = People();
            // Both conditions must hold: of the Oslo rows, Ann has no "i" and Cid does, so only
            // Cid is left.
            var t = QueryBuilderUDF.CX_FilterTable(db, "people", "city=Oslo|name LIKE %i%", "id DESC", 0);
            Assert.Equal(new object[,] { { "id", "name", "city" }, { "3", "Cid", "Oslo" } }, t);
            Assert.Equal("ERROR: Unknown column 'town'", QueryBuilderUDF.CX_FilterTable(db, "people", "town=Oslo", "", 0)[0, 0]);
        }

        [Fact]
        public void SortTableOrdersByEachColumnAndCapsRows()
        {
            AddIn.Open();
            // Sorted by city, then id descending within a city, the order is Bob (Bergen), Cid
            // (3), Ann (1), Dora (Tromso). The cap of 3 drops Dora, leaving 4 rows with the
            // header.
            var t = QueryBuilderUDF.CX_SortTable(People(), "people", "city ASC|id DESC", 3);
            Assert.Equal(new object[] { "Bob", "Cid", "Ann" }, new[] { t[1, 1], t[2, 1], t[3, 1] });
            Assert.Equal(4, t.GetLength(0));
        }

        [Fact]
        public void LookupReturnsTheFirstMatchOrAnError()
        {
            AddIn.Open();
            string db = People();
            // Oslo matches ids 1 and 3, and the expected value is Ann's.
            Assert.Equal("Ann", QueryBuilderUDF.CX_LOOKUP(db, "people", "Oslo", "city", "name"));
            Assert.Equal("ERROR: Value 'Paris' not found in column 'city'", QueryBuilderUDF.CX_LOOKUP(db, "people", "Paris", "city", "name"));
            // An unknown return column is reported the same way as an unknown filter column.
            Assert.Equal("ERROR: Unknown column 'age'", QueryBuilderUDF.CX_LOOKUP(db, "people", "Oslo", "city", "age"));
        }

        [Fact]
        public void RunSqlFromFileRunsTheScript()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_script");
            string sql = Behind.TempFile(".sql", "-- setup\nCREATE OR REPLACE TABLE s (a INTEGER);\nINSERT INTO s VALUES (1), (2);\n");
            // The "--" comment line is skipped, and "1" is the success result.
            Assert.Equal("1", DataExecuteUDF.DS_RunSQLFromFile(db, sql));
            Assert.Equal("2", Behind.Execute(db, "SELECT COUNT(*) AS n FROM s")[1, 0]);
        }

        [Theory]
        [InlineData(null, "Error: could not open the .sql file")]
        [InlineData("SELECT * FROM no_such_table;", "Error: a statement in the script failed")]
        [InlineData("CREATE TABLE u (a INTEGER)", "Error: the script ends with an unterminated statement (missing ';')")]
        public void RunSqlFromFileMapsTheEngineCodes(string script, string expected)
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_script");
            // A null script stands for a path that doesn't exist, which gives the cannot-open
            // message.
            string path = script == null ? "/nonexistent/script.sql" : Behind.TempFile(".sql", script);
            Assert.Equal(expected, DataExecuteUDF.DS_RunSQLFromFile(db, path));
        }

        [Fact]
        public void TableCountAndFileSizeDescribeTheDatabaseOrGiveValueError()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_meta");
            // `m1` gets 1000 rows, so the file has content to measure.
            Assert.Null(Behind.Execute(db, "CREATE OR REPLACE TABLE m1 AS SELECT range AS n FROM range(1000); CREATE OR REPLACE TABLE m2 (a INTEGER);"));
            DataExecuteReference.close_database_api(db);   // the functions reconnect from the catalogue row
            Assert.Equal(2, SystemConfigurationsUDF.DS_GetDatabaseTableCount(db));
            // The size comes back as a boxed long; `IsType` fails on any other type.
            var size = Assert.IsType<long>(SystemConfigurationsUDF.DS_GetDatabaseFileSize(db));
            // The reported size equals the database file's length on disk.
            Assert.Equal(new FileInfo(new DBPathHelper().GetInDiskDBPath("wf_meta")).Length, size);
            Assert.True(size > 0);
            // An unregistered reference gives Excel's `#VALUE!` from both functions, not an error
            // string.
            Assert.Equal(ExcelError.ExcelErrorValue, SystemConfigurationsUDF.DS_GetDatabaseTableCount("duckdb://wf_nowhere"));
            Assert.Equal(ExcelError.ExcelErrorValue, SystemConfigurationsUDF.DS_GetDatabaseFileSize("duckdb://wf_nowhere"));
        }

        [Fact]
        public void CpuCountComesFromTheEngine()
        {
            AddIn.Open();
            // The engine's count must agree with the .NET processor count.
            Assert.Equal(Environment.ProcessorCount, SystemConfigurationsUDF.DS_GetCPUCount());
        }

        [Fact]
        public void ConnectionManagerSaveAndDeleteReachTheCatalogue()
        {
            AddIn.Open();
            const string query = "SELECT engine_type, connection_string FROM connections WHERE connection_name = 'wf_conn'";
            Assert.Equal("Saved successfully.", Behind.ConnectionDialog("BtnSave_Click", "wf_conn", "db.example", "3307", "ann", "s3cret"));
            // The connection is stored as engine `mysql` with a string of the form
            // user:password@host:port.
            Assert.Equal(new[] { "mysql", "ann:s3cret@db.example:3307" }, Behind.Row(Behind.Catalogue(query), 1));
            // A non-numeric port is refused with a status message, and the row saved above is left
            // in place for the Delete.
            Assert.Equal("Port must be a valid number.", Behind.ConnectionDialog("BtnSave_Click", "wf_conn", "db.example", "x", "ann"));
            Assert.Equal("Deleted.", Behind.ConnectionDialog("BtnDelete_Click", "wf_conn"));
            // A single row means only the header is left after the delete.
            Assert.Equal(1, Behind.Catalogue(query).GetLength(0));
        }

        [Fact]
        public void AutoCloseShutsTheDatabases()
        {
            AddIn.Open();
            string db = Behind.DuckDb("wf_close");
            // `AutoClose` is called on a fresh `ExcelEntry`, which closes the open databases.
            new ExcelEntry().AutoClose();
            try
            {
                // The raw API call does not reconnect, so it must fail with no data and "not
                // connected".
                int rc = DataExecuteReference.execute_sql_query_api(db, "SELECT 1", out IntPtr v, out _, out _, "", out IntPtr err);
                Assert.Equal(IntPtr.Zero, v);
                Assert.NotEqual(0, rc);
                Assert.Contains("not connected", DatabaseConnectionHelper.TakeText(err));
                // `Execute` goes through `EnsureConnected`, which reopens the database from its
                // catalogue row.
                Assert.Equal("1", Behind.Execute(db, "SELECT 1 AS one")[1, 0]);   // reconnects from the catalogue
            }
            finally { new ExcelEntry().AutoOpen(); }   // the add-in stays loaded for the tests after this one
        }
    }
}
