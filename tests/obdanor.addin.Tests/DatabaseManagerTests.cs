/*
 * Tests the Database Manager form and its load dialog by building them as the ribbon does and
 * calling their handlers and fields directly. Each test registers its own database, usually a
 * DuckDB file under a test-specific name, and then opens the form with that entry selected. Loads
 * go through Dialog (create the dialog, set a temp file) and Load (name the table, run LoadData,
 * pass the result to the form), and their effects are checked against information_schema column
 * types, the rows read back, and the labels in the form's table grid. The MariaDB tests need a
 * server reachable through the OBDANOR_MYSQL_* variables or their defaults.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using obdanor.addin.Ribbon.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Tests
{
    /// <summary>The Database Manager and its load dialog, driven through their own handlers as the ribbon opens them.</summary>
    public class DatabaseManagerTests
    {
        /// <summary>
        /// The second row's price is "NA", which a typed load stores as null.
        /// </summary>
        private const string Csv = "id,name,price,day\n1,pen,1.5,2024-01-05\n2,ink,NA,2024-02-10\n";

        /// <summary>
        /// Uses the variable only when it is set and non-empty; an empty value falls back like an
        /// unset one.
        /// </summary>
        private static string Env(string name, string fallback) =>
            Environment.GetEnvironmentVariable(name) is string v && v != "" ? v : fallback;

        /// <summary>The form as the ribbon opens it, with the database selected in its list.</summary>
        private static DatabaseManagerForm Open(string name)
        {
            var form = new DatabaseManagerForm();
            // Finds the entry by its Name; FindIndex gives -1 when it is absent, which the next
            // assertion reports by name.
            int i = form._list.Items.Cast<DatabaseManagerForm.DbEntry>().ToList().FindIndex(e => e.Name == name);
            Assert.True(i >= 0, name + " is not listed");
            form._list.SelectedIndex = i;
            // Selecting the list entry is what sets _dbRef; a null here means the selection did
            // not take.
            Assert.NotNull(form._dbRef);
            return form;
        }

        /// <summary>Load (plain or typed) through the dialog: choose the file, name the table, press Load.</summary>
        private static LoadDataFromFileDialog Dialog(DatabaseManagerForm form, bool typed, string content, string ext = ".csv")
        {
            // A .txt file opens the TXT kind of dialog, and every other extension opens CSV.
            var dialog = form.CreateLoadDialog(ext == ".txt" ? "TXT" : "CSV", typed);
            dialog.SetFile(Behind.TempFile(ext, content));
            return dialog;
        }

        private static string Load(DatabaseManagerForm form, LoadDataFromFileDialog dialog, string table)
        {
            dialog._txtTable.Text = table;
            // AfterLoad runs only when LoadData succeeds, so a failed load never reaches the
            // form's status or table list; the dialog's status is returned in both cases.
            if (dialog.LoadData()) form.AfterLoad(dialog.ResultMessage);
            return dialog._lblStatus.Text;
        }

        /// <summary>
        /// information_schema in MySQL covers every schema on the server, so that query is limited
        /// to DATABASE(); the DuckDB query filters by table name alone.
        /// </summary>
        private static string[] Types(string db, string table) =>
            Column(Behind.Execute(db, db.StartsWith("mysql")
                ? $"SELECT DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}' ORDER BY ORDINAL_POSITION"
                : $"SELECT data_type FROM information_schema.columns WHERE table_name = '{table}' ORDER BY ordinal_position"));

        /// <summary>
        /// Returns column 0 without the header row: {{"d"},{"2024-01-05"}} gives {"2024-01-05"},
        /// and a header-only result gives an empty array.
        /// </summary>
        private static string[] Column(string[,] t) => Enumerable.Range(1, t.GetLength(0) - 1).Select(r => t[r, 0]).ToArray();

        /// <summary>
        /// Table names, kinds and row counts all sit in one flat list of label texts, so tests
        /// check them with Contains.
        /// </summary>
        private static string[] TableCells(DatabaseManagerForm form) =>
            form._tables.TablesGrid.Controls.OfType<Label>().Select(l => l.Text).ToArray();

        [Fact]
        public void ListShowsARegisteredDuckDbWithItsCardsAndTables()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_list");
            // Execute returns null for statements that yield no rows; the table and the view make
            // two objects.
            Assert.Null(Behind.Execute(db, "CREATE OR REPLACE TABLE items AS SELECT * FROM range(3) r(id); CREATE OR REPLACE VIEW v_items AS SELECT id FROM items"));
            using (var form = Open("dbm_list"))
            {
                Assert.Contains("dbm_list", form._title.Text);
                Assert.Equal("2", form._overview.Cards.ObjectsFoundValue.Text);
                // "—" is what a card shows when no value is known.
                Assert.NotEqual("—", form._overview.Cards.SizeValue.Text);
                Assert.NotEqual("—", form._overview.Cards.LastModifiedValue.Text);
                Assert.EndsWith("dbm_list.duckdb", form._overview.Controls.PathValue.Text);
                Assert.NotEqual("", form._overview.Controls.CreatedValue.Text);
                Assert.True(form._overview.Controls.LoadCsvTypedButton.Enabled);
                var cells = TableCells(form);
                Assert.Contains("items", cells);
                Assert.Contains("v_items", cells);
                Assert.Contains("View", cells);
                // "3" is the row count of items, from range(3).
                Assert.Contains("3", cells);
                // Both the table and the view get a Preview button.
                Assert.Equal(2, form._tables.TablesGrid.Controls.OfType<Button>().Count(b => b.Text == "Preview"));
            }
        }

        [Fact]
        public void PreviewOpensOnATable()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_preview");
            Assert.Null(Behind.Execute(db, "CREATE OR REPLACE TABLE people AS SELECT * FROM (VALUES (1, 'Ann'), (2, 'Bob')) t(id, name)"));
            using (var form = Open("dbm_preview"))
            using (var preview = form.CreatePreview("people"))
            {
                Behind.Call(preview, "LoadPreview");
                var grid = Behind.Field<DataGridView>(preview, "_grid");
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal("Bob", Convert.ToString(grid.Rows[1].Cells[1].Value));
            }
        }

        [Fact]
        public void PreviewTextFilterOnAMariaDbTableShowsTheMatchingRows()
        {
            MySqlTests.People();
            using (var form = Open("obdanor_wf_people"))
            using (var preview = form.CreatePreview("people"))
            {
                Behind.Call(preview, "LoadPreview");
                // Row 0 of the filter grid holds the filters; "Oslo" goes into its cell 2, and
                // only Ann and Cid match.
                Behind.Field<DataGridView>(preview, "_filterGrid").Rows[0].Cells[2].Value = "Oslo";
                Behind.Call(preview, "ApplyFilter");
                var grid = Behind.Field<DataGridView>(preview, "_grid");
                Assert.Equal(new[] { "Ann", "Cid" }, grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)).ToArray());
            }
        }

        [Fact]
        public void PlainAndTypedCsvLoadsIntoDuckDbGiveTheirTypesAndRows()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_load");
            using (var form = Open("dbm_load"))
            {
                // A plain load leaves type inference to the database: BIGINT, VARCHAR, DOUBLE and
                // DATE.
                var plain = Dialog(form, false, "id,name,price,day\n1,pen,1.5,2024-01-05\n2,ink,2.25,2024-02-10\n");
                Assert.Equal("Loaded 2 rows into table plain_items", Load(form, plain, "plain_items"));
                Assert.Equal("Loaded 2 rows into table plain_items", form._status.Text);
                Assert.Equal(new[] { "BIGINT", "VARCHAR", "DOUBLE", "DATE" }, Types(db, "plain_items"));

                var typed = Dialog(form, true, Csv);
                // Cell 1 of each row in the typed dialog holds the proposed type, one row per CSV
                // column.
                Assert.Equal(new[] { "Number", "Text", "Number", "Date" },
                    typed._grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToArray());
                // Overriding id to Text makes that column VARCHAR in the loaded table.
                typed._grid.Rows[0].Cells[1].Value = "Text";
                Assert.Equal("Loaded 2 rows into table typed_items", Load(form, typed, "typed_items"));
                Assert.Equal(new[] { "VARCHAR", "VARCHAR", "DOUBLE", "DATE" }, Types(db, "typed_items"));
                Assert.Equal(new[,] { { "id", "name", "price", "day" }, { "1", "pen", "1.5", "2024-01-05" }, { "2", "ink", null, "2024-02-10" } },
                    Behind.Execute(db, "SELECT * FROM typed_items ORDER BY id"));
                Assert.Contains("typed_items", TableCells(form));
                // The staging table used by a typed load must be gone once the load finishes.
                Assert.DoesNotContain("__cx_load_stage", TableCells(form));

                // A tab-separated .txt file with one data row; both of its columns load as
                // VARCHAR.
                var text = Dialog(form, true, "code\tlabel\nA\tfirst\n", ".txt");
                Assert.Equal("Loaded 1 rows into table txt_items", Load(form, text, "txt_items"));
                Assert.Equal(new[] { "VARCHAR", "VARCHAR" }, Types(db, "txt_items"));
            }
        }

        [Fact]
        public void XlsxSheetLoadsPlainlyAndTyped()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_xlsx");
            using (var form = Open("dbm_xlsx"))
            {
                // Both passes load into "sales"; the second pass still finding exactly two rows
                // shows that a load replaces the table.
                foreach (bool typed in new[] { false, true })
                {
                    var dialog = form.CreateLoadDialog("XLSX", typed);
                    dialog._txtSheet.Text = "Sales";
                    dialog.SetFile(EditorAndXlsxTests.MakeXlsx());
                    Assert.Equal("Loaded 2 rows into table sales", Load(form, dialog, "sales"));
                    Assert.Equal(new[] { "VARCHAR", "DOUBLE" }, Types(db, "sales"));
                    // Ordered by amount descending, 12.5 comes before 7; the comma inside "North,
                    // East" survives the trip through CSV.
                    Assert.Equal(new[] { "North, East", "South" }, Column(Behind.Execute(db, "SELECT region FROM sales ORDER BY amount DESC")));
                }
            }
        }

        [Fact]
        public void ADateColumnWhoseFormatFailsIsReported()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_dates");
            using (var form = Open("dbm_dates"))
            {
                // With %m/%d/%Y, "05/01/2024" reads as 1 May, but "31/12/2024" has month 31 and
                // fails: 1 bad value, no ResultMessage, and no table created.
                var dialog = Dialog(form, true, "d,n\n05/01/2024,1\n31/12/2024,2\n");
                // Row 0 is column d; cell 1 sets its type and cell 2 its date format.
                dialog._grid.Rows[0].Cells[1].Value = "Date";
                dialog._grid.Rows[0].Cells[2].Value = "%m/%d/%Y";
                string status = Load(form, dialog, "dated");
                Assert.StartsWith("ERROR: 'd': 1 value(s) do not parse as dates with format %m/%d/%Y", status);
                Assert.Null(dialog.ResultMessage);
                Assert.DoesNotContain("dated", TableCells(form));

                // With day first, the values become 2024-01-05 and 2024-12-31, and the dialog can
                // be retried without reopening.
                dialog._grid.Rows[0].Cells[2].Value = "%d/%m/%Y";
                Assert.Equal("Loaded 2 rows into table dated", Load(form, dialog, "dated"));
                Assert.Equal(new[] { "2024-01-05", "2024-12-31" }, Column(Behind.Execute(db, "SELECT d FROM dated ORDER BY n")));
                Assert.Equal(new[] { "DATE", "DOUBLE" }, Types(db, "dated"));
            }
        }

        [Fact]
        public void TypedLoadIntoMariaDbGivesDecimalDateAndText()
        {
            AddIn.Open();
            // Builds user:password@host:port/database from the environment, with local defaults.
            string location = $"{Env("OBDANOR_MYSQL_USER", "obdanor")}:{Env("OBDANOR_MYSQL_PASSWORD", "obdanor")}@" +
                              $"{Env("OBDANOR_MYSQL_HOST", "127.0.0.1")}:{Env("OBDANOR_MYSQL_PORT", "3306")}/obdanor_dbm_typed";
            string db = Behind.Register(DataExecuteReference.CreateDatabaseConnectionApi("mysql", location, 0), "obdanor_dbm_typed", "MySQL", location);
            using (var form = Open("obdanor_dbm_typed"))
            {
                // The path card must not show the password part of the location.
                Assert.DoesNotContain(":" + Env("OBDANOR_MYSQL_PASSWORD", "obdanor") + "@", form._overview.Controls.PathValue.Text);
                // "NaN" in amount and both the empty and the "NA" day are stored as nulls; the
                // decimals come back with ten fractional digits.
                var dialog = Dialog(form, true, "amount,day,note\n1.5,2024-01-05,a\n2.25,,b\nNaN,NA,c\n");
                Assert.Equal("Loaded 3 rows into table typed_mysql", Load(form, dialog, "typed_mysql"));
                Assert.Equal(new[] { "decimal", "date", "text" }, Types(db, "typed_mysql"));
                Assert.Equal(new[,] { { "amount", "day", "note" }, { "1.5000000000", "2024-01-05", "a" }, { "2.2500000000", null, "b" }, { null, null, "c" } },
                    Behind.Execute(db, "SELECT * FROM typed_mysql ORDER BY amount IS NULL, amount"));
                Assert.Contains("typed_mysql", TableCells(form));
            }
        }

        [Fact]
        public void LinkToSelectedCellWritesTheDbRef()
        {
            var app = AddIn.Open();
            Behind.DuckDb("dbm_link");
            var sheet = (Excel.Worksheet)app.ActiveWorkbook.ActiveSheet;
            sheet.get_Range("C4").Select();
            using (var form = Open("dbm_link"))
                form.LinkToSelectedCell();
            Assert.Equal("duckdb://dbm_link", sheet.get_Range("C4").Value2);
        }

        [Fact]
        public void ALoadWithAnEmptyTableNameIsRefused()
        {
            AddIn.Open();
            string db = Behind.DuckDb("dbm_empty");
            using (var form = Open("dbm_empty"))
            {
                var dialog = Dialog(form, false, Csv);
                // A table name of only spaces counts as empty and is refused before anything is
                // loaded.
                Assert.Equal("A table name is required.", Load(form, dialog, "  "));
                Assert.Null(dialog.ResultMessage);
                // Row 1, column 0 is the count under the header; "0" means no table was created in
                // this database.
                Assert.Equal("0", Behind.Execute(db, "SELECT COUNT(*) FROM information_schema.tables WHERE table_catalog = current_database()")[1, 0]);
            }
        }
    }
}
