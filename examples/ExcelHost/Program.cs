// ExcelHost: does Excel's part for the ObdaNor add-in and no more. It sets up the Excel stand-in
// with a workbook, loads the add-in (AutoOpen), evaluates worksheet formulas read from standard
// input into the active cell, shows the ribbon's controls in a window, and calls AutoClose at the
// end of input.
//   =NAME(args)   evaluate a formula into the active cell and print its result
//   select B3     make B3 the active cell
//   show B3       print B3's formula and value (a formula put there by a form is evaluated)
//   ribbon        open the ribbon's window; input goes on when it is closed
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using obdanor.addin;
using obdanor.addin.Ribbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    /// <summary>
    /// Main fills the function table and the application field before reading any command, and
    /// every helper below reads both.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keys are the ExcelFunction name, or the method name when the attribute gives none,
        /// compared case-insensitively, so "=foo(1)" and "=FOO(1)" find the same method; a later
        /// method with the same key replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once in Main; Sheet and every cell read or write go through it.
        /// </summary>
        private static Excel.Application _app;

        /// <summary>
        /// Windows Forms windows and the COM Excel application are used from this one thread, which
        /// runs as a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // UTF8Encoding(false) writes no byte order mark at the start of the output.
            Console.OutputEncoding = new UTF8Encoding(false);
            _app = new Excel.Application();
            // An optional first argument is a workbook path to open; without it a new blank
            // workbook is added.
            if (args.Length > 0)
                _app.Workbooks.Open(args[0]);
            else
                _app.Workbooks.Add();

            string addinFolder = Path.GetDirectoryName(typeof(ExcelEntry).Assembly.Location);
            // These ExcelDnaUtil values are set before AutoOpen, so add-in code that reads them
            // during start-up sees this application, path and window.
            ExcelDnaUtil.Application = _app;
            ExcelDnaUtil.XllPath = Path.Combine(addinFolder, "obdanor.addin.xll");
            // The form is never shown; reading its Handle creates the native window that stands as
            // Excel's main window.
            var excelWindow = new Form { Text = "Excel" };
            ExcelDnaUtil.WindowHandle = excelWindow.Handle;

            // Every public static method of every type in the add-in assembly is checked, and only
            // those with ExcelFunctionAttribute enter the table.
            foreach (var method in typeof(ExcelEntry).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                var attribute = method.GetCustomAttribute<ExcelFunctionAttribute>();
                if (attribute != null)
                    Functions[attribute.Name ?? method.Name] = method;
            }

            var addin = new ExcelEntry();
            // AutoOpen runs before any input is read and is outside the try, so an exception from
            // it ends the program.
            addin.AutoOpen();
            // One ribbon object is created here and reused by every "ribbon" command.
            var ribbon = new ObdaNorRibbon();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                try
                {
                    // Splits at the first space into at most two parts; "select  B3" gives
                    // "select" and " B3", which is why the address is trimmed before use.
                    var command = line.Split(new[] { ' ' }, 2);
                    // The "=" test comes first, so any line starting with "=" is a formula even if
                    // the rest looks like a command.
                    if (line.StartsWith("="))
                    {
                        var cell = _app.ActiveCell;
                        // The formula is stored in the active cell first, because Evaluate reads
                        // it back from the cell.
                        cell.Formula = line;
                        Print(Evaluate(cell));
                    }
                    else if (command[0] == "select" && command.Length == 2)
                        Sheet.get_Range(command[1].Trim()).Select();
                    else if (command[0] == "show" && command.Length == 2)
                    {
                        var cell = Sheet.get_Range(command[1].Trim());
                        Console.WriteLine(cell.Formula);
                        // A cell whose formula starts with "=" is evaluated again, which also
                        // rewrites its value; any other cell prints its stored Value2.
                        Print(cell.Formula.StartsWith("=") ? Evaluate(cell) : cell.Value2);
                    }
                    else if (line == "ribbon")
                        ShowRibbon(ribbon);
                    else
                        Console.WriteLine("? commands: =FORMULA(...), select A1, show A1, ribbon");
                }
                catch (Exception ex)
                {
                    // Any exception from one command is printed and the loop goes on with the next
                    // line.
                    Console.WriteLine("host error: " + ex.Message);
                }
            }

            // AutoClose runs only when ReadLine returns null at the end of input.
            addin.AutoClose();
            return 0;
        }

        /// <summary>
        /// Read on each use, so it follows whichever sheet is active in the active workbook at that
        /// moment.
        /// </summary>
        private static Excel.Worksheet Sheet => (Excel.Worksheet)_app.ActiveWorkbook.ActiveSheet;

        /// <summary>Evaluates the cell's formula and stores its result from that cell on, as Excel spills it.</summary>
        private static object Evaluate(Excel.Range cell)
        {
            // A name of letters, digits, underscores and dots, then everything up to the last ")"
            // as arguments; "=OBDA.Q(\"a\", B3)" gives name OBDA.Q and arguments "\"a\", B3".
            var m = Regex.Match(cell.Formula, @"^=\s*([A-Za-z0-9_.]+)\s*\((.*)\)\s*$", RegexOptions.Singleline);
            object result;
            // A line that does not match, or a name not in the table, gives #NAME?.
            if (!m.Success || !Functions.TryGetValue(m.Groups[1].Value, out var method))
                result = ExcelError.ExcelErrorName;
            else
            {
                try
                {
                    var parameters = method.GetParameters();
                    var given = SplitArguments(m.Groups[2].Value);
                    // The array is sized by the method's parameters: trailing parameters with no
                    // given argument get ExcelMissing, and extra given arguments are ignored.
                    var values = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                        values[i] = Coerce(i < given.Count ? ParseArgument(given[i]) : ExcelMissing.Value, parameters[i].ParameterType);
                    // Any exception from parsing, coercion or the call itself, including one
                    // wrapped by Invoke, is caught below and gives #VALUE!.
                    result = method.Invoke(null, values);
                }
                catch (Exception)
                {
                    result = ExcelError.ExcelErrorValue;
                }
            }
            // The result is written to the cell even when it is an error value.
            cell.Value2 = result;
            return result;
        }

        /// <summary>
        /// Splits at commas that are outside quotes and braces: "\"a,b\", {1,2}, C3" gives
        /// "\"a,b\"", "{1,2}" and "C3". Blank text gives an empty list, and "1," gives "1" and an
        /// empty piece.
        /// </summary>
        private static List<string> SplitArguments(string text)
        {
            var args = new List<string>();
            if (text.Trim().Length == 0)
                return args;
            var current = new StringBuilder();
            bool inString = false;
            int depth = 0;
            foreach (char ch in text)
            {
                // Each quote flips the string state and is kept in the piece, so a doubled quote
                // leaves the state unchanged.
                if (ch == '"') inString = !inString;
                else if (!inString && ch == '{') depth++;
                else if (!inString && ch == '}') depth--;
                if (ch == ',' && !inString && depth == 0)
                {
                    args.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                    current.Append(ch);
            }
            // The text after the last top-level comma is added here, even when it is empty.
            args.Add(current.ToString().Trim());
            return args;
        }

        /// <summary>A literal, an inline array {"a","b";1,2}, or a cell reference read from the active sheet.</summary>
        private static object ParseArgument(string arg)
        {
            // An empty piece, as in the middle of "1,,3", counts as an omitted argument.
            if (arg.Length == 0)
                return ExcelMissing.Value;
            // Strips the outer quotes and turns each doubled quote into one, so "\"a\"\"b\"" gives
            // a"b.
            if (arg.StartsWith("\"") && arg.EndsWith("\"") && arg.Length >= 2)
                return arg.Substring(1, arg.Length - 2).Replace("\"\"", "\"");
            if (arg.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || arg.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return arg.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            // Numbers use the invariant culture, so "1.5" and "1e3" parse in any locale.
            if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            if (arg.StartsWith("{") && arg.EndsWith("}"))
            {
                // Rows split at ';' and items at top-level commas, each item parsed recursively;
                // {"a","b";1,2} gives a 2 by 2 array.
                var rows = arg.Substring(1, arg.Length - 2).Split(';').Select(r => SplitArguments(r).Select(ParseArgument).ToArray()).ToArray();
                // The array is as wide as the longest row; a shorter row leaves null in its
                // missing cells.
                var array = new object[rows.Length, rows.Max(r => r.Length)];
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        array[r, c] = rows[r][c];
                return array;
            }
            // Anything else is taken as a range address on the active sheet; one cell gives its
            // value, several give a 1-based block.
            object value = Sheet.get_Range(arg).Value2;
            if (value is object[,] block)
            {
                // Excel-DNA hands a block over 0-based.
                var array = new object[block.GetLength(0), block.GetLength(1)];
                for (int r = 0; r < array.GetLength(0); r++)
                    for (int c = 0; c < array.GetLength(1); c++)
                        array[r, c] = block[r + 1, c + 1] ?? ExcelEmpty.Value;
                return array;
            }
            return value ?? ExcelEmpty.Value;
        }

        /// <summary>What Excel-DNA passes for a parameter of the given type.</summary>
        private static object Coerce(object value, Type type)
        {
            bool missing = value is ExcelMissing || value is ExcelEmpty;
            // Object parameters receive the parsed value unchanged, including arrays and missing
            // or empty markers.
            if (type == typeof(object))
                return value;
            if (type == typeof(string))
                return missing ? "" : Convert.ToString(value is object[,] a ? a[0, 0] : value, CultureInfo.InvariantCulture);
            if (type == typeof(int) || type == typeof(double) || type == typeof(bool))
                return missing ? Activator.CreateInstance(type) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return value;
        }

        private static void Print(object result)
        {
            if (result is object[,] block)
            {
                // Lower bounds are read so both 0-based arrays from the add-in and 1-based blocks
                // from Excel print in full.
                int r0 = block.GetLowerBound(0), c0 = block.GetLowerBound(1);
                for (int r = 0; r < block.GetLength(0); r++)
                    Console.WriteLine(string.Join("\t", Enumerable.Range(0, block.GetLength(1)).Select(c => Text(block[r0 + r, c0 + c]))));
            }
            else
                Console.WriteLine(Text(result));
        }

        /// <summary>
        /// Error values print as Excel shows them, and any code not listed prints as #VALUE!.
        /// </summary>
        private static string Text(object value)
        {
            if (value is ExcelError error)
                return error switch
                {
                    ExcelError.ExcelErrorNull => "#NULL!",
                    ExcelError.ExcelErrorDiv0 => "#DIV/0!",
                    ExcelError.ExcelErrorRef => "#REF!",
                    ExcelError.ExcelErrorName => "#NAME?",
                    ExcelError.ExcelErrorNum => "#NUM!",
                    ExcelError.ExcelErrorNA => "#N/A",
                    _ => "#VALUE!"
                };
            // Invariant culture keeps decimal points fixed; null prints as an empty line.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Carries only the Id that ribbon callbacks receive for the clicked control.
        /// </summary>
        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
        }

        /// <summary>A window with the ribbon's buttons and labels, read from its custom UI XML.</summary>
        private static void ShowRibbon(ExcelRibbon ribbon)
        {
            var window = new Form { Text = "ObdaNor ribbon", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            window.Controls.Add(panel);
            // Elements are visited in document order, so the window shows buttons and labels as
            // the XML lists them; other element kinds add nothing.
            foreach (var element in XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook")).Descendants())
            {
                string id = (string)element.Attribute("id"), label = (string)element.Attribute("label");
                if (element.Name.LocalName == "button")
                {
                    var button = new Button { Name = id, Text = label, AutoSize = true };
                    // The onAction attribute names a method looked up on the ribbon's runtime
                    // type; a button with no onAction attribute makes GetMethod throw, which Main
                    // reports as a host error.
                    var callback = ribbon.GetType().GetMethod((string)element.Attribute("onAction"));
                    button.Click += (s, e) =>
                    {
                        try { callback.Invoke(ribbon, new object[] { new RibbonControl(id) }); }
                        catch (Exception ex) { MessageBox.Show((ex.InnerException ?? ex).Message, label); }
                    };
                    panel.Controls.Add(button);
                }
                else if (element.Name.LocalName == "labelControl")
                    panel.Controls.Add(new Label { Name = id, Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            }
            // Application.Run blocks until the window is closed, and only then does Main read the
            // next input line.
            Application.Run(window);
        }
    }
}
