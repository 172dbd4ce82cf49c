using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Ribbon.Forms
{
    public class LoadDataFromFileDialog : Form
    {
        /// <summary>
        /// Opens the workbook read-only through Excel, writes the used range of the named sheet (or
        /// the first one) to a temporary CSV file, closes the workbook and returns the file's path.
        /// </summary>
        public static string XlsxToTempCsv(string path, string sheetName)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var workbook = app.Workbooks.Open(path, ReadOnly: true);
            try
            {
                var sheet = (Excel.Worksheet)workbook.Sheets[string.IsNullOrWhiteSpace(sheetName) ? (object)1 : sheetName];
                var used = sheet.UsedRange.Value2;
                var values = used as object[,] ?? new object[,] { { used } };
                var csv = new StringBuilder();
                for (int r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
                {
                    var cells = Enumerable.Range(values.GetLowerBound(1), values.GetLength(1))
                        .Select(c => CsvField(values[r, c]));
                    csv.Append(string.Join(",", cells)).Append('\n');
                }
                string tempCsv = Path.Combine(Path.GetTempPath(), "obdanor-" + Guid.NewGuid().ToString("N") + ".csv");
                File.WriteAllText(tempCsv, csv.ToString(), new UTF8Encoding(false));
                return tempCsv;
            }
            finally
            {
                workbook.Close(false);
            }
        }

        private static string CsvField(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + text.Replace("\"", "\"\"") + "\""
                : text;
        }
    }
}
