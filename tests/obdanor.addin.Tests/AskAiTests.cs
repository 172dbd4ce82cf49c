using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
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
    /// <summary>The completion provider and the SQL IDE's Ask AI against the stubs/llm stand-in.</summary>
    public class AskAiTests : IDisposable
    {
        private readonly Process _llm;
        private readonly string _endpoint;

        public AskAiTests()
        {
            AddIn.Open();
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
            try { _llm.Kill(); } catch { }
            AIConfigService.Save(new AIConfiguration());
        }

        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        [Fact]
        public async void ProviderReturnsTheServersTextAndRaisesItsRefusal()
        {
            var request = new CompletionRequest { SystemPrompt = "Table: sales (id INTEGER)", UserPrompt = "all sales" };
            string sql = await CompletionProviderFactory.Create(new AIConfiguration { Endpoint = _endpoint, ApiKey = "k" }).CompleteAsync(request);
            Assert.Equal("SELECT * FROM sales LIMIT 10;", sql);

            var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
                CompletionProviderFactory.Create(new AIConfiguration { Endpoint = _endpoint }).CompleteAsync(request));
            Assert.Contains("401", refused.Message);
        }

        /// <summary>Fills the prompt of a new SQL IDE on the given database, presses Generate and waits for its answer.</summary>
        private static SqlIdeForm AskAi(string database)
        {
            var form = new SqlIdeForm();
            form.GetType().GetMethod("LoadDatabases", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            Field<ComboBox>(form, "_cmbDatabase").SelectedItem = database;
            var prompt = Field<TextBox>(form, "_txtAiPrompt");
            prompt.Text = "every order";
            prompt.ForeColor = Color.Black;
            // Mono installs WinForms' context when controls are made, and no message loop runs
            // here: without a context the answer is handled on the thread pool.
            SynchronizationContext.SetSynchronizationContext(null);
            form.GetType().GetMethod("BtnAiGenerate_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });
            var status = Field<Label>(form, "_lblAiStatus");
            for (var deadline = DateTime.Now.AddSeconds(20); status.Text.StartsWith("Generating") && DateTime.Now < deadline;)
                Thread.Sleep(20);
            return form;
        }

        [Fact]
        public void AskAiWithoutAKeySendsTheUserToAiSettings()
        {
            AIConfigService.Save(new AIConfiguration { Endpoint = _endpoint });
            using (var form = AskAi("ai_orders"))
                Assert.Equal("No API key configured. Open AI Settings from the ObdaNor ribbon first.", Field<Label>(form, "_lblAiStatus").Text);
        }

        [Fact]
        public void AskAiPutsSqlOverTheSelectedDatabaseIntoTheEditor()
        {
            string path = new DBPathHelper().GetInDiskDBPath("ai_orders");
            var db = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", path, 0);
            Behind.Sql(db.NativeHandle, "CREATE OR REPLACE TABLE orders(id INTEGER); INSERT INTO orders VALUES (1);");
            Behind.Register(db, "ai_orders", "DuckDB", path);
            AIConfigService.Save(new AIConfiguration { Endpoint = _endpoint, Model = "stub", ApiKey = "key" });

            using (var form = AskAi("ai_orders"))
            {
                Assert.Equal("SQL generated. Review, then press F5 to run.", Field<Label>(form, "_lblAiStatus").Text);
                Assert.Equal("SELECT * FROM orders LIMIT 10;", Field<RichTextBox>(form, "_rtbSql").Text);
            }
        }
    }
}
