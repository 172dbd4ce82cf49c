/*
 * Tests the SQL IDE's AI generation, query run and Add to Excel paths, and the AI Settings dialog,
 * against a local Python LLM server. xUnit makes a new instance for each test, so each test starts
 * its own server and learns its address from the first line it prints. Dispose kills that server
 * and saves an empty AIConfiguration, so an endpoint or key saved by one test is not seen by the
 * next. The form tests set private controls by name, call the click handlers directly, and then
 * read the status labels the handlers fill.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using alvivel.ai.Models;
using alvivel.ai.Providers;
using alvivel.ai.Services;
using obdanor.addin.Helpers;
using obdanor.addin.Ribbon.Forms;
using Xunit;

namespace obdanor.addin.Tests
{
    /// <summary>The SQL IDE (Run, Add to Excel, Ask AI against the stubs/llm stand-in) and AI Settings.</summary>
    public class AskAiTests : IDisposable
    {
        /// <summary>
        /// Server process started in the constructor and killed in Dispose.
        /// </summary>
        private readonly Process _llm;
        /// <summary>
        /// Base URL taken from the server's banner and saved into each test's AIConfiguration.
        /// </summary>
        private readonly string _endpoint;

        public AskAiTests()
        {
            AddIn.Open();
            // The trailing 0 is passed to the script, and the real port is never assumed: it is
            // read back from the banner below.
            _llm = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(AddIn.RepoRoot, "stubs", "llm", "llm_server.py")}\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // "llm stub listening on http://127.0.0.1:<port>"
            string banner = _llm.StandardOutput.ReadLine();
            _endpoint = banner.Substring(banner.IndexOf("http://", StringComparison.Ordinal)).Trim();
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; that is ignored so the settings reset
            // below still runs.
            try { _llm.Kill(); } catch { }
            AIConfigService.Save(new AIConfiguration());
        }

        [Fact]
        public async void ProviderReturnsTheServersTextAndRaisesItsRefusal()
        {
            var request = new CompletionRequest { SystemPrompt = "Table: sales (id INTEGER)", UserPrompt = "all sales" };
            // With a key set, the server answers with its fixed SQL for the sales prompt.
            string sql = await CompletionProviderFactory.Create(new AIConfiguration { Endpoint = _endpoint, ApiKey = "k" }).CompleteAsync(request);
            Assert.Equal("SELECT * FROM sales LIMIT 10;", sql);

            // The same request with no ApiKey is refused; the provider surfaces that as an
            // HttpRequestException whose message carries the 401 status.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
                CompletionProviderFactory.Create(new AIConfiguration { Endpoint = _endpoint }).CompleteAsync(request));
            Assert.Contains("401", refused.Message);
        }

        /// <summary>A new SQL IDE as the ribbon opens it, on the given database, with the editor holding the given text.</summary>
        private static SqlIdeForm Ide(string database, string editor = "")
        {
            var form = new SqlIdeForm();
            // Fills the database list first, so the name set on the next line is among its items.
            Behind.Call(form, "LoadDatabases");
            Behind.Field<ComboBox>(form, "_cmbDatabase").SelectedItem = database;
            Behind.Field<RichTextBox>(form, "_rtbSql").Text = editor;
            return form;
        }

        /// <summary>
        /// Passes a null sender and EventArgs.Empty, which fits every (object, EventArgs) click
        /// handler used here.
        /// </summary>
        private static void Click(object form, string handler) => Behind.Call(form, handler, null, EventArgs.Empty);

        /// <summary>Fills the prompt of a new SQL IDE on the given database, presses Generate and waits for its answer.</summary>
        private static SqlIdeForm AskAi(string database, string editor = "")
        {
            var form = Ide(database, editor);
            var prompt = Behind.Field<TextBox>(form, "_txtAiPrompt");
            prompt.Text = "every order";
            prompt.ForeColor = Color.Black;
            // Mono installs WinForms' context when controls are made, and no message loop runs
            // here: without a context the answer is handled on the thread pool.
            SynchronizationContext.SetSynchronizationContext(null);
            Click(form, "BtnAiGenerate_Click");
            var status = Behind.Field<Label>(form, "_lblAiStatus");
            // Polls every 20 ms while the status still starts with "Generating" and stops after 20
            // seconds; the form is returned either way, and the callers' assertions show where it
            // stopped.
            for (var deadline = DateTime.Now.AddSeconds(20); status.Text.StartsWith("Generating") && DateTime.Now < deadline;)
                Thread.Sleep(20);
            return form;
        }

        /// <summary>The DuckDB database "ai_orders" with one order, registered as EX.CREATE.DATABASE.CONNECTION does.</summary>
        private static void Orders()
        {
            string path = new DBPathHelper().GetInDiskDBPath("ai_orders");
            // The 0 is passed to the connection API as it stands.
            var db = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", path, 0);
            // CREATE OR REPLACE means each call leaves exactly one order row, however many tests
            // call this.
            Behind.Sql(db.NativeHandle, "CREATE OR REPLACE TABLE orders(id INTEGER); INSERT INTO orders VALUES (1);");
            // Registering under "ai_orders" is what lets Ide select it in the database list.
            Behind.Register(db, "ai_orders", "DuckDB", path);
        }

        [Fact]
        public void AskAiWithoutAKeySendsTheUserToAiSettings()
        {
            // An endpoint but no key: the form must stop before any request and point to AI
            // Settings.
            AIConfigService.Save(new AIConfiguration { Endpoint = _endpoint });
            using (var form = AskAi("ai_orders"))
                Assert.Equal("No API key configured. Open AI Settings from the ObdaNor ribbon first.", Behind.Field<Label>(form, "_lblAiStatus").Text);
        }

        [Fact]
        public void AskAiPutsSqlOverTheSelectedDatabaseIntoTheEditor()
        {
            Orders();
            AIConfigService.Save(new AIConfiguration { Endpoint = _endpoint, Model = "stub", ApiKey = "key" });

            using (var form = AskAi("ai_orders"))
            {
                Assert.Equal("SQL generated. Review, then press F5 to run.", Behind.Field<Label>(form, "_lblAiStatus").Text);
                // The editor is replaced by the server's answer, not appended to.
                Assert.Equal("SELECT * FROM orders LIMIT 10;", Behind.Field<RichTextBox>(form, "_rtbSql").Text);
            }
        }

        [Fact]
        public void AskAiAfterAQueryWithoutSemicolonLeavesF5RunningTheGeneratedQuery()
        {
            Orders();
            AIConfigService.Save(new AIConfiguration { Endpoint = _endpoint, Model = "stub", ApiKey = "key" });
            // The editor starts with a query that has no semicolon; Execute must then run only the
            // generated last statement, so the grid's first column is "id" from orders, not
            // "answer".
            using (var form = AskAi("ai_orders", "SELECT 42 AS answer"))
            {
                Click(form, "BtnExecute_Click");
                var grid = Behind.Field<DataGridView>(form, "_grid");
                Assert.Equal("1 row returned.", Behind.Field<Label>(form, "_lblStatus").Text);
                Assert.Equal("id", grid.Columns[0].HeaderText);
            }
        }

        [Fact]
        public void RunFillsTheGridAndAddToExcelWritesTheQueryFormula()
        {
            var app = AddIn.Open();
            Orders();
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)app.ActiveWorkbook.ActiveSheet;
            // Add to Excel writes into the selected cell, so E2 is selected first.
            sheet.get_Range("E2").Select();
            using (var form = Ide("ai_orders", "SELECT id * 10 AS tens FROM orders;"))
            {
                Click(form, "BtnExecute_Click");
                // The single order has id 1, so tens is 1 * 10 = "10".
                Assert.Equal("10", Convert.ToString(Behind.Field<DataGridView>(form, "_grid").Rows[0].Cells[0].Value));
                Click(form, "BtnAddToExcel_Click");
                Assert.Equal("Formula inserted into cell E2.", Behind.Field<Label>(form, "_lblStatus").Text);
            }
            // The formula takes the db ref, the query with its trailing semicolon removed, and an
            // empty third argument.
            Assert.Equal("=EX.EXECUTE.SQL.QUERY(\"duckdb://ai_orders\",\"SELECT id * 10 AS tens FROM orders\",\"\")", sheet.get_Range("E2").Formula);
        }

        [Fact]
        public void AiSettingsSavesWhatIsTypedAndShowsItWhenOpenedAgain()
        {
            using (var dialog = new AISettingsDialog())
            {
                // The spaces around the endpoint must be trimmed on save, as the second dialog
                // shows.
                Behind.Field<TextBox>(dialog, "_txtEndpoint").Text = " http://127.0.0.1:9/v1 ";
                Behind.Field<TextBox>(dialog, "_txtModel").Text = "m1";
                Behind.Field<TextBox>(dialog, "_txtApiKey").Text = "secret";
                Click(dialog, "BtnSave_Click");
            }
            // A fresh dialog loads its fields only from the saved configuration, which proves the
            // save round-trip.
            using (var dialog = new AISettingsDialog())
                Assert.Equal(new[] { "http://127.0.0.1:9/v1", "m1", "secret" },
                    new[] { "_txtEndpoint", "_txtModel", "_txtApiKey" }.Select(f => Behind.Field<TextBox>(dialog, f).Text).ToArray());
        }
    }
}
