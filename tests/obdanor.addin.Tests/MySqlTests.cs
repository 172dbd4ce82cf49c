/*
 * Runs the key worksheet jobs against a MySQL-compatible server, through a connection saved with
 * the Manage Connections dialog. Each test gets its own database name. Host, port, user and
 * password come from `OBDANOR_MYSQL_*` environment variables, with local defaults. `MySql` saves
 * the connection and registers the database in the catalogue. `People` adds a four-row `people`
 * table that the query tests count on: two rows in Oslo, one each in Bergen and Tromso.
 */
using System;
using System.Reflection;
using obdanor.addin.Functions;
using obdanor.addin.Helpers;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Tests
{
    /// <summary>The key jobs on MySQL (the local MariaDB), through a saved connection.</summary>
    public class MySqlTests
    {
        /// <summary>
        /// Returns the environment variable when it is set and non-empty, else the fallback. For
        /// example, an unset `OBDANOR_MYSQL_PORT` gives "3306".
        /// </summary>
        private static string Env(string name, string fallback) =>
            Environment.GetEnvironmentVariable(name) is string v && v != "" ? v : fallback;

        /// <summary>
        /// Manage Connections saves the server; EX.CREATE.DATABASE.CONNECTION("mysql", db, , "wf_mysql")
        /// after its guard: the saved connection string plus "/db", connect, register as 'MySQL'.
        /// </summary>
        private static string MySql(string database)
        {
            AddIn.Open();
            // Saves the server under the connection name `wf_mysql` through the dialog's own Save
            // handler, so the catalogue row is written by the add-in's code.
            Behind.ConnectionDialog("BtnSave_Click", "wf_mysql",
                Env("OBDANOR_MYSQL_HOST", "127.0.0.1"), Env("OBDANOR_MYSQL_PORT", "3306"),
                Env("OBDANOR_MYSQL_USER", "obdanor"), Env("OBDANOR_MYSQL_PASSWORD", "obdanor"));
            // `LookupMySqlConnectionString` is private, so it is reached by reflection; a rename
            // would make `lookup` null and the test fail here.
            var lookup = typeof(DataExecuteUDF).GetMethod("LookupMySqlConnectionString", BindingFlags.NonPublic | BindingFlags.Static);
            string location = (string)lookup.Invoke(null, new object[] { "wf_mysql" }) + "/" + database;
            return Behind.Register(DataExecuteReference.CreateDatabaseConnectionApi("mysql", location, 0), database, "MySQL", location);
        }

        internal static string People()
        {
            // `DROP TABLE IF EXISTS` lets the setup rerun on a server that kept the table from an
            // earlier run.
            string db = MySql("obdanor_wf_people");
            // The script does not start with SELECT, so `Execute` sends it unwrapped, and null
            // means no result set came back.
            Assert.Null(Behind.Execute(db, "DROP TABLE IF EXISTS people; CREATE TABLE people (id INT, name VARCHAR(20), city VARCHAR(20)); " +
                "INSERT INTO people VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Bergen'), (3, 'Cid', 'Oslo'), (4, 'Dora', 'Tromso');"));
            return db;
        }

        [Fact]
        public void ConnectionRegistersAMySqlRowThatReconnects()
        {
            string db = MySql("obdanor_wf_connect");
            Assert.Equal("mysql://obdanor_wf_connect", db);
            // `Catalogue` puts the column names in row 0, so the data row is row 1.
            var row = Behind.Catalogue("SELECT connection_name, physical_location FROM databases WHERE database_name = 'obdanor_wf_connect'");
            Assert.Equal("MySQL", row[1, 0]);
            Assert.EndsWith(":" + Env("OBDANOR_MYSQL_PORT", "3306") + "/obdanor_wf_connect", row[1, 1]);
            // Closing the connection makes the next `Execute` reconnect through `EnsureConnected`
            // from the catalogue row. `DATABASE()` then shows that the "/db" suffix picked the
            // right schema.
            DataExecuteReference.close_database_api(db);
            Assert.Equal("obdanor_wf_connect", Behind.Execute(db, "SELECT DATABASE() AS db")[1, 0]);
        }

        [Fact]
        public void ExecuteSqlQueryReturnsRowsStoresAndDeletesATable()
        {
            string db = People();
            // Ids 3 and 4 are the only ones above 2, giving Cid and Dora below the header.
            Assert.Equal(new[,] { { "name", "city" }, { "Cid", "Oslo" }, { "Dora", "Tromso" } },
                Behind.Execute(db, "SELECT name, city FROM people WHERE id > 2 ORDER BY id"));
            // a closing semicolon, and a join's duplicate names that the subquery wrap cannot hold
            Assert.Equal(new[,] { { "name", "name" }, { "Ann", "Ann" } },
                Behind.Execute(db, "SELECT p.name, q.name FROM people p JOIN people q ON q.id = p.id WHERE p.id = 1;"));
            // With an output table named, `Execute` does not wrap the SELECT, and the rows go into
            // `city_counts` instead of coming back.
            Assert.Null(Behind.Execute(db, "SELECT city, COUNT(*) AS n FROM people GROUP BY city", "city_counts"));
            // Only Oslo has two people, so it is the single row with n > 1, and its count comes
            // back as the text "2".
            Assert.Equal(new[] { "Oslo", "2" }, Behind.Row(Behind.Execute(db, "SELECT * FROM city_counts WHERE n > 1"), 1));
            // `QuoteIdent` takes the database reference, so the quoting follows that database's
            // engine.
            Assert.Null(Behind.Execute(db, "DROP TABLE " + Helpers.SqlDialect.QuoteIdent(db, "city_counts")));
            // Once the table is dropped, `CX_TopN` reports the failure as text in cell [0,0]
            // instead of throwing.
            Assert.StartsWith("ERROR: ", (string)QueryBuilderUDF.CX_TopN(db, "city_counts", 1)[0, 0]);
        }

        [Fact]
        public void LoadCsvAndRangeGiveTheRowsAndColumnsOfTheInput()
        {
            var app = AddIn.Open();
            string db = MySql("obdanor_wf_load");
            // The header line gives the column names and the two data lines give the row count in
            // the message.
            string csv = Behind.TempFile(".csv", "id,name,price\n1,pen,1.5\n2,ink,2.25\n");
            Assert.Equal("Loaded 2 rows into table csv_items", DatabaseConnectionHelper.TakeText(DataExecuteReference.load_csv_data(db, "csv_items", csv)));
            // Every value comes back as text, so 1.5 is compared as "1.5".
            Assert.Equal(new[,] { { "id", "name", "price" }, { "1", "pen", "1.5" }, { "2", "ink", "2.25" } }, Behind.Execute(db, "SELECT * FROM csv_items ORDER BY id"));


            ((Excel.Worksheet)app.ActiveWorkbook.ActiveSheet).get_Range("D1:E3").Value2 =
                new object[,] { { "fruit", "count" }, { "apple", 3.0 }, { "pear", 5.0 } };
            // An address without a sheet name resolves as well; the other test file passes
            // "Sheet1!A1:B3". The header row is not counted, so three rows give "Loaded 2 rows".
            Assert.Equal("Loaded 2 rows into table range_items", Behind.LoadRange(db, "range_items", "D1:E3"));
            // The cells hold doubles, and 3.0 becomes "3" through `ToString` in `LoadRange`.
            Assert.Equal(new[,] { { "fruit", "count" }, { "apple", "3" }, { "pear", "5" } }, Behind.Execute(db, "SELECT * FROM range_items ORDER BY fruit"));
        }

        [Fact]
        public void QueryBuildersAndLookupWork()
        {
            string db = People();
            // N = 1 gives the header plus the first row.
            Assert.Equal(new object[] { "1", "Ann", "Oslo" }, Behind.Row(QueryBuilderUDF.CX_TopN(db, "people", 1), 1));
            // The limit 2 caps the rows to Ann and Bob below the header.
            Assert.Equal(new object[,] { { "name" }, { "Ann" }, { "Bob" } }, QueryBuilderUDF.CX_Select(db, "people", "name", 2));
            // A limit of 0 returns every distinct city, here three, in alphabetical order.
            Assert.Equal(new object[,] { { "city" }, { "Bergen" }, { "Oslo" }, { "Tromso" } }, QueryBuilderUDF.CX_Distinct(db, "people", "city", 0));
            // "os" matches the two Oslo rows, so there are 3 rows counting the header.
            Assert.Equal(3, QueryBuilderUDF.CX_SearchTable(db, "people", "os", "*", 0).GetLength(0));
            // Conditions are joined by "|". Both Oslo rows have id >= 1, and "id DESC" puts Cid
            // (3) before Ann (1).
            Assert.Equal(new object[,] { { "id", "name", "city" }, { "3", "Cid", "Oslo" }, { "1", "Ann", "Oslo" } },
                QueryBuilderUDF.CX_FilterTable(db, "people", "city=Oslo|id>=1", "id DESC", 0));
            // Sorted by name descending, Dora is first; column 1 is name.
            Assert.Equal("Dora", QueryBuilderUDF.CX_SortTable(db, "people", "name DESC", 1)[1, 1]);
            Assert.Equal("Bob", QueryBuilderUDF.CX_LOOKUP(db, "people", "2", "id", "name"));
            // A missing key is returned as an "ERROR:" string naming the value and column.
            Assert.Equal("ERROR: Value '9' not found in column 'id'", QueryBuilderUDF.CX_LOOKUP(db, "people", "9", "id", "name"));
            Assert.Equal("ERROR: Unknown column 'nope'", QueryBuilderUDF.CX_Select(db, "people", "nope", 0)[0, 0]);
        }

        [Fact]
        public void RunSqlFromFileRunsAScriptOrReportsTheFailedStatement()
        {
            string db = MySql("obdanor_wf_script");
            // The script opens with a "#" comment line, which the MySQL run has to skip.
            string ok = Behind.TempFile(".sql", "# setup\nDROP TABLE IF EXISTS s;\nCREATE TABLE s (a INT);\nINSERT INTO s VALUES (1), (2);\n");
            // "1" is what the function returns for a script that ran through.
            Assert.Equal("1", DataExecuteUDF.DS_RunSQLFromFile(db, ok));
            Assert.Equal("2", Behind.Execute(db, "SELECT COUNT(*) AS n FROM s")[1, 0]);
            // A failing statement gives a fixed message, not the engine's error text.
            Assert.Equal("Error: a statement in the script failed",
                DataExecuteUDF.DS_RunSQLFromFile(db, Behind.TempFile(".sql", "SELECT * FROM no_such_table;")));
        }

        [Fact]
        public void TableCountAndSizeDescribeTheDatabase()
        {
            string db = MySql("obdanor_wf_meta");
            // The database is expected to hold only these two tables, so the count below is
            // exactly 2.
            Assert.Null(Behind.Execute(db, "DROP TABLE IF EXISTS m1, m2; CREATE TABLE m1 (a INT); CREATE TABLE m2 (b INT);"));
            // Closing first means both metadata functions must reconnect from the catalogue row
            // themselves.
            DataExecuteReference.close_database_api(db);
            Assert.Equal(2, SystemConfigurationsUDF.DS_GetDatabaseTableCount(db));
            Assert.True((long)SystemConfigurationsUDF.DS_GetDatabaseFileSize(db) > 0);
        }
    }
}
