/*
 * Checks the add-in from the host's side. One test parses the ribbon XML and checks that every
 * onAction names a ribbon callback and that a label shows the version. The other runs the built
 * ExcelHost under Mono, feeds it a script on standard input, and compares each non-empty output
 * line in order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;
using obdanor.addin.Ribbon;
using Xunit;

namespace obdanor.addin.Tests
{
    public class HostTests
    {
        [Fact]
        public void EveryRibbonButtonNamesACallbackOfTheRibbon()
        {
            var ribbon = new ObdaNorRibbon();
            // The ribbon's XML for the workbook ribbon id, parsed to find each onAction.
            var ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            var actions = ui.Descendants().Select(e => (string)e.Attribute("onAction")).Where(a => a != null).ToList();
            Assert.Contains("OnSqlIde", actions);
            foreach (string action in actions)
            {
                // GetMethod without binding flags finds only public methods, so each callback must
                // be public and take one IRibbonControl.
                var method = typeof(ObdaNorRibbon).GetMethod(action, new[] { typeof(IRibbonControl) });
                Assert.True(method != null, action + " is not a callback of the ribbon");
            }
            Assert.Contains(ui.Descendants().Where(e => e.Name.LocalName == "labelControl"),
                e => ((string)e.Attribute("label")).Contains(ObdaNorRibbon.Version));
        }

        [Fact]
        public void HostEvaluatesFormulasIntoCells()
        {
            // Needs the Debug net48 build of ExcelHost in place before the test runs.
            string host = Path.Combine(AddIn.RepoRoot, "examples", "ExcelHost", "bin", "Debug", "net48", "ExcelHost.exe");
            var start = new ProcessStartInfo("mono", $"\"{host}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // A data folder of its own, so the host's catalogue is not shared with this process.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            using (var process = Process.Start(start))
            {
                // Formulas are entered one per line, interleaved with "select B3" and "show B3"
                // commands; the whole script goes in at once.
                process.StandardInput.Write(string.Join("\n",
                    "=EX.SHOW.XLLPATH()",
                    "=EX.GET.CPUCOUNT()",
                    "=EX.CREATE.DATABASE.CONNECTION(\"duckdb\",\"sales\")",
                    "select B3",
                    "=EX.GET.DB.TABLE.COUNT(\"duckdb://nowhere\")",
                    "show B3",
                    "=EX.TOPN(\"duckdb://nowhere\",\"t\",5)") + "\n");
                // Closing input ends the script, so the host can finish and exit.
                process.StandardInput.Close();
                // Empty lines are removed before comparing, so only the host's printed results
                // count.
                string[] lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Gives the host up to 60 seconds to exit.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(new[]
                {
                    Path.Combine(Path.GetDirectoryName(host), "obdanor.addin.xll"),
                    Environment.ProcessorCount.ToString(),
                    "Please check the license",
                    "#VALUE!",
                    "=EX.GET.DB.TABLE.COUNT(\"duckdb://nowhere\")",
                    "#VALUE!",
                    "ERROR: Database 'duckdb://nowhere' is not connected (unknown db_ref)"
                }, lines);
            }
        }
    }
}
