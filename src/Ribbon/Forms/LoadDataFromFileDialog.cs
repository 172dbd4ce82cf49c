/*
 * Reads a delimited text file or an Excel workbook and loads it into a table of the connected
 * DuckDB or MySQL database, then closes with OK and a result message. The plain path hands the
 * file to the native CSV or TXT loader; XLSX is first converted to a temporary CSV. The typed path
 * parses the file itself and stages every cell as text through Stage. An analysis query over the
 * staged cells suggests a type per column in the grid. On Load, the file is staged again, the
 * chosen date formats are checked, and the target is built from the staging table. For MySQL,
 * staging runs in a scratch DuckDB database and CopyToMySql sends the typed rows across in
 * batches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using obdanor.addin.Helpers;
using obdanor.addin.Ribbon.FormHelpers;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// Loads a CSV, TXT or XLSX file into a table of the selected database. Plainly, the native
    /// loaders detect the types; typed ("(Datatype)"), the rows are staged as text, a type is
    /// suggested per column and the user can change each type and date format before the load.
    /// </summary>
    public class LoadDataFromFileDialog : Form
    {
        /// <summary>For a MySQL target the staging and analysis run in this scratch DuckDB database.</summary>
        private const string ScratchDuckDb = "__cx_mysql_stage";
        /// <summary>
        /// Number of rows per INSERT statement sent to MySQL.
        /// </summary>
        private const int InsertBatch = 500;

        private readonly string _dbRef;
        private readonly IntPtr _handle;
        private readonly string _kind;   // "CSV", "TXT" or "XLSX"
        private readonly bool _typed;
        private readonly bool _mysql;
        // Per grid row: with no format, the column parses as TIMESTAMP but not as DATE.
        private readonly List<bool> _autoTimestamp = new List<bool>();

        internal TextBox _txtFile = null!;
        internal TextBox _txtTable = null!;
        /// <summary>
        /// Created only for XLSX, so readers use ?. on it; a blank or null name means the first
        /// sheet.
        /// </summary>
        internal TextBox _txtSheet;
        /// <summary>
        /// Created only for a typed load, which is the only case in which the form's buttons reach
        /// Analyze and LoadTyped.
        /// </summary>
        internal DataGridView _grid;
        internal Label _lblStatus = null!;

        /// <summary>The engine's message after a successful load.</summary>
        public string ResultMessage { get; private set; }

        public LoadDataFromFileDialog(string dbRef, IntPtr handle, string kind, bool typed)
        {
            _dbRef = dbRef;
            _handle = handle;
            // Upper-cased so the comparisons with "CSV", "TXT" and "XLSX" ignore case; null
            // becomes CSV.
            _kind = (kind ?? "CSV").ToUpperInvariant();
            _typed = typed;
            _mysql = dbRef != null && dbRef.StartsWith("mysql://", StringComparison.Ordinal);
            BuildUI();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "Load " + _kind + (_typed ? " (Datatype)" : "") + "  ·  " + _dbRef;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Size = _typed ? new Size(960, 780) : new Size(760, 460);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(20, 14, 20, 14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each call appends a row style and places the control in the next row by incrementing
            // RowCount, so controls appear in call order.
            void AddRow(Control c, SizeType type, float height)
            {
                layout.RowStyles.Add(new RowStyle(type, height));
                layout.Controls.Add(c, 0, layout.RowCount++);
            }

            AddRow(ConnectionManagerDialog.MakeFieldLabel("File"), SizeType.Absolute, 28);
            var fileRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            _txtFile = ConnectionManagerDialog.MakeInput();
            var browse = MakeButton("Browse...", Color.FromArgb(52, 152, 219));
            browse.Dock = DockStyle.Fill;
            browse.Click += Browse_Click;
            fileRow.Controls.Add(_txtFile, 0, 0);
            fileRow.Controls.Add(browse, 1, 0);
            AddRow(fileRow, SizeType.Absolute, 36);

            AddRow(ConnectionManagerDialog.MakeFieldLabel("Table name"), SizeType.Absolute, 28);
            _txtTable = ConnectionManagerDialog.MakeInput();
            AddRow(_txtTable, SizeType.Absolute, 34);

            if (_kind == "XLSX")
            {
                AddRow(ConnectionManagerDialog.MakeFieldLabel("Sheet (blank: the first sheet)"), SizeType.Absolute, 28);
                _txtSheet = ConnectionManagerDialog.MakeInput();
                AddRow(_txtSheet, SizeType.Absolute, 34);
            }

            if (_typed)
            {
                var analyze = MakeButton("Analyze", Color.FromArgb(22, 160, 133));
                analyze.Width = 140;
                analyze.Click += (s, e) => Analyze();
                AddRow(analyze, SizeType.Absolute, 44);

                _grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    BackgroundColor = Color.White,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = DataGridViewSelectionMode.CellSelect
                };
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Column", ReadOnly = true });
                var typeColumn = new DataGridViewComboBoxColumn { HeaderText = "Type", FlatStyle = FlatStyle.Flat };
                // The type choices are the names of CsvColumnType, which LoadTyped parses back
                // with Enum.Parse.
                typeColumn.Items.AddRange(Enum.GetNames(typeof(CsvColumnType)));
                _grid.Columns.Add(typeColumn);
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date format (e.g. %d/%m/%Y; blank: automatic)" });
                AddRow(_grid, SizeType.Percent, 100);
            }
            else
            {
                AddRow(new Panel { Dock = DockStyle.Fill }, SizeType.Percent, 100);
            }

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            AddRow(_lblStatus, SizeType.Absolute, 48);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var cancel = MakeButton("Cancel", Color.White);
            cancel.ForeColor = Color.Black;
            cancel.FlatAppearance.BorderColor = Color.Gainsboro;
            cancel.FlatAppearance.BorderSize = 1;
            cancel.DialogResult = DialogResult.Cancel;
            var load = MakeButton("Load", Color.FromArgb(39, 174, 96));
            // Load sets no DialogResult itself; LoadData sets OK only after a successful load,
            // which closes the modal dialog.
            load.Click += (s, e) => LoadData();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(load);
            AddRow(buttons, SizeType.Absolute, 50);

            Controls.Add(layout);
            // Escape clicks Cancel, which closes the dialog with DialogResult.Cancel.
            CancelButton = cancel;
        }

        private static Button MakeButton(string text, Color back)
        {
            var b = new Button
            {
                Text = text,
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = back,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private void ShowStatus(string text, bool error)
        {
            _lblStatus.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.FromArgb(39, 174, 96);
            _lblStatus.Text = text ?? "";
        }

        // ── Handlers ──────────────────────────────────────────────────────────

        private void Browse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = _kind == "XLSX" ? "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*"
                              : _kind == "TXT" ? "Text files (*.txt;*.tsv)|*.txt;*.tsv|All files (*.*)|*.*"
                              : "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    SetFile(dialog.FileName);
            }
        }

        /// <summary>The file is chosen: the table name defaults to its name; typed, it is analysed.</summary>
        internal void SetFile(string path)
        {
            _txtFile.Text = path;
            // The table name defaults to the file name without its extension and is overwritten on
            // every choice, even if it was edited.
            _txtTable.Text = Path.GetFileNameWithoutExtension(path);
            if (_typed) Analyze();
        }

        /// <summary>Load: checks the inputs, loads, and closes with OK when the engine reports success.</summary>
        internal bool LoadData()
        {
            // Cleared first, so a failed attempt leaves no earlier message for the caller.
            ResultMessage = null;
            string path = _txtFile.Text.Trim(), table = _txtTable.Text.Trim();
            if (path == "" || !File.Exists(path)) { ShowStatus("Choose an existing file.", true); return false; }
            if (table == "") { ShowStatus("A table name is required.", true); return false; }
            string message;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Any exception becomes an "ERROR: " message and is logged, so the rule below
                // treats it like an engine error.
                message = _typed ? LoadTyped(table) : LoadPlain(table, path);
            }
            catch (Exception ex)
            {
                message = "ERROR: " + ex.Message;
                NativeLogger.Error($"{nameof(LoadDataFromFileDialog)}.{nameof(LoadData)}: {ex}");
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Success means any non-null message not starting with "ERROR". Then ResultMessage
            // carries the text to the caller and DialogResult OK closes the dialog.
            bool ok = message != null && !message.StartsWith("ERROR", StringComparison.Ordinal);
            ShowStatus(message, !ok);
            if (ok)
            {
                ResultMessage = message;
                DialogResult = DialogResult.OK;
            }
            return ok;
        }

        // ── Plain load ────────────────────────────────────────────────────────

        private string LoadPlain(string table, string path)
        {
            // Only XLSX goes through a temporary CSV, and the finally deletes it even when the
            // load throws.
            string temp = _kind == "XLSX" ? XlsxToTempCsv(path, _txtSheet?.Text.Trim()) : null;
            try
            {
                // TXT goes to the TXT loader with the original path; CSV and converted XLSX go to
                // the CSV loader. A null answer becomes an error text.
                IntPtr result = _kind == "TXT"
                    ? DataExecuteReference.load_txt_data(_dbRef, table, path)
                    : DataExecuteReference.load_csv_data(_dbRef, table, temp ?? path);
                return DatabaseConnectionHelper.TakeText(result) ?? "ERROR: the engine gave no answer";
            }
            finally
            {
                if (temp != null) File.Delete(temp);
            }
        }

        // ── Typed load ────────────────────────────────────────────────────────

        /// <summary>
        /// Stages the file's rows as text in CsvTypeLoadHelper.StageTable (the target DuckDB, or the
        /// scratch DuckDB for MySQL); gives the staging handle, the column names and the data rows.
        /// </summary>
        private string Stage(out IntPtr stageHandle, out List<string> columns, out int dataRows)
        {
            // Outputs are set before the file is read, so the empty-file return gives a zero
            // handle, no columns and no rows. The return value is null on success and an error
            // text otherwise.
            stageHandle = IntPtr.Zero;
            columns = new List<string>();
            dataRows = 0;
            List<string[]> rows = ReadRows(_txtFile.Text.Trim());
            if (rows.Count == 0) return "The file is empty.";

            // For DuckDB, the rows are staged in the target database itself.
            string stageRef = _dbRef;
            stageHandle = _handle;
            if (_mysql)
            {
                var scratch = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath(ScratchDuckDb), 0);
                if (!scratch.Success) return scratch.Error;
                stageRef = scratch.Result;
                stageHandle = scratch.NativeHandle;
            }

            // The header row fixes the width. Cells are flattened row by row with the header
            // included; shorter rows are padded with empty strings and longer ones are cut.
            // Example: header a,b and a row x give the cells a, b, x, "" for 2 rows of 2.
            int cols = rows[0].Length;
            var cells = new string[rows.Count * cols];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols; c++)
                    cells[r * cols + c] = c < rows[r].Length ? rows[r][c] : "";
            // Named as the loader names them: trimmed, a blank header becomes columnN.
            for (int c = 0; c < cols; c++)
                columns.Add(cells[c].Trim() == "" ? "column" + (c + 1) : cells[c].Trim());
            // The header is not counted as a data row.
            dataRows = rows.Count - 1;

            string message = DatabaseConnectionHelper.TakeText(DataExecuteReference.load_excel_selection(stageRef, CsvTypeLoadHelper.StageTable, cells, rows.Count, cols));
            // Null means the rows are staged. A null or ERROR answer from the loader is returned
            // as the error, with a fallback text for null.
            return message == null || message.StartsWith("ERROR", StringComparison.Ordinal) ? message ?? "Staging failed." : null;
        }

        /// <summary>Stages the file and suggests Text / Number / Date per column in the grid.</summary>
        internal bool Analyze()
        {
            // Grid and timestamp flags are cleared first, so a failed analysis leaves an empty
            // grid, and LoadTyped then analyses again.
            _grid.Rows.Clear();
            _autoTimestamp.Clear();
            if (!File.Exists(_txtFile.Text.Trim())) { ShowStatus("Choose an existing file.", true); return false; }
            IntPtr stage = IntPtr.Zero;
            try
            {
                string error = Stage(out stage, out List<string> columns, out int dataRows);
                if (error != null) { ShowStatus(error, true); return false; }
                var result = DatabaseConnectionHelper.Query(stage, CsvTypeLoadHelper.BuildAnalysisSql(columns), out error);
                if (result == null || result.Count == 0) { ShowStatus("Analysis failed: " + error, true); return false; }
                // The result is one row with four counts per column, in order: absent values, then
                // values that fail as number, as date and as timestamp. A count that does not
                // parse reads as 0.
                long Count(int k) => long.TryParse(result[0][k], out long v) ? v : 0;
                for (int i = 0; i < columns.Count; i++)
                {
                    long absent = Count(4 * i), badNumber = Count(4 * i + 1), badDate = Count(4 * i + 2), badTimestamp = Count(4 * i + 3);
                    CsvColumnType type = CsvColumnType.Text;
                    bool timestamp = false;
                    // A column whose values are all absent stays Text. Otherwise the first type
                    // with no failures wins: Number, then Date, then Date flagged as timestamp.
                    // Example: 10 data rows with 2 absent, 3 bad numbers, 3 bad dates and 0 bad
                    // timestamps give Date with the timestamp flag.
                    if (absent < dataRows)
                    {
                        if (badNumber == 0) type = CsvColumnType.Number;
                        else if (badDate == 0) type = CsvColumnType.Date;
                        else if (badTimestamp == 0) { type = CsvColumnType.Date; timestamp = true; }
                    }
                    _grid.Rows.Add(columns[i], type.ToString(), "");
                    _autoTimestamp.Add(timestamp);
                }
                ShowStatus($"{columns.Count} columns, {dataRows} rows. Check the types and date formats, then Load.", false);
                return true;
            }
            catch (Exception ex)
            {
                ShowStatus("Analysis failed: " + ex.Message, true);
                return false;
            }
            finally
            {
                // The staging table is dropped however the analysis ended, on the handle Stage
                // returned.
                if (stage != IntPtr.Zero) DatabaseConnectionHelper.Exec(stage, CsvTypeLoadHelper.BuildDropStageSql());
            }
        }

        private string LoadTyped(string table)
        {
            // An empty grid is analysed first; if that fails, its status text becomes the error.
            if (_grid.Rows.Count == 0 && !Analyze()) return "ERROR: " + _lblStatus.Text;
            var specs = new List<(string name, CsvColumnType type, string dateFormatOrNull, bool autoAsTimestamp)>();
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                DataGridViewRow row = _grid.Rows[i];
                // A blank type cell counts as Text; the date format is trimmed, and blank means
                // automatic.
                var type = (CsvColumnType)Enum.Parse(typeof(CsvColumnType), Convert.ToString(row.Cells[1].Value) is string t && t != "" ? t : "Text");
                string format = Convert.ToString(row.Cells[2].Value)?.Trim();
                specs.Add((Convert.ToString(row.Cells[0].Value), type, string.IsNullOrEmpty(format) ? null : format, _autoTimestamp[i]));
            }

            IntPtr stage = IntPtr.Zero;
            try
            {
                // The file is read and staged again, so the load uses its current content. If its
                // column names no longer match the grid, the user must analyse again.
                string error = Stage(out stage, out List<string> columns, out int dataRows);
                if (error != null) return "ERROR: " + error;
                if (!columns.SequenceEqual(specs.Select(s => s.name))) return "ERROR: The file's columns have changed; analyse it again.";

                // Dates that will not parse are reported before anything is made.
                var dates = specs.Where(s => s.type == CsvColumnType.Date).Select(s => (s.name, s.dateFormatOrNull)).ToList();
                if (dates.Count > 0)
                {
                    // One query returns, for each date column in order, how many values fail to
                    // parse with the given format or automatically. Any count above zero stops the
                    // load before the target table is dropped.
                    var failures = DatabaseConnectionHelper.Query(stage, CsvTypeLoadHelper.BuildPerColumnDateFailureSql(dates), out error);
                    if (failures == null || failures.Count == 0) return "ERROR: " + error;
                    var bad = new List<string>();
                    for (int i = 0; i < dates.Count; i++)
                        if (long.TryParse(failures[0][i], out long n) && n > 0)
                            bad.Add($"'{dates[i].name}': {n} value(s) do not parse as dates" + (dates[i].dateFormatOrNull != null ? " with format " + dates[i].dateFormatOrNull : ""));
                    if (bad.Count > 0) return "ERROR: " + string.Join("; ", bad) + ". Change the format or the type.";
                }

                // An all-Text load renames the staging table to the target; otherwise the target
                // is built from the stage with BuildCtasSql and the specs. The drop runs first,
                // and the second statement runs only if the drop returned no error.
                bool allText = specs.All(s => s.type == CsvColumnType.Text);
                error = DatabaseConnectionHelper.Exec(stage, CsvTypeLoadHelper.BuildDropTableSql(table))
                     ?? DatabaseConnectionHelper.Exec(stage, allText ? CsvTypeLoadHelper.BuildRenameStageSql(table) : CsvTypeLoadHelper.BuildCtasSql(table, specs));
                if (error != null) return "ERROR: " + error;
                if (_mysql)
                {
                    // For MySQL, the typed table in the scratch database is copied over and then
                    // dropped there, whether or not the copy worked.
                    error = CopyToMySql(stage, table, specs);
                    DatabaseConnectionHelper.Exec(stage, CsvTypeLoadHelper.BuildDropTableSql(table));
                    if (error != null) return "ERROR: " + error;
                }
                return $"Loaded {dataRows} rows into table {table}";
            }
            finally
            {
                if (stage != IntPtr.Zero) DatabaseConnectionHelper.Exec(stage, CsvTypeLoadHelper.BuildDropStageSql());
            }
        }

        /// <summary>Makes the MySQL table and fills it in batches from the typed scratch table.</summary>
        private string CopyToMySql(IntPtr scratch, string table,
            List<(string name, CsvColumnType type, string dateFormatOrNull, bool autoAsTimestamp)> specs)
        {
            // All typed rows are read into memory at once from the scratch table.
            var rows = DatabaseConnectionHelper.Query(scratch, "SELECT * FROM " + CsvTypeLoadHelper.Quote(table), out string error);
            if (rows == null) return error;
            // Each column records whether it is a date with a time part: taken from an explicit
            // format via FormatHasTime, otherwise from the flag Analyze set.
            var cols = specs.Select(s => (s.name, s.type,
                s.type == CsvColumnType.Date && (s.dateFormatOrNull != null ? CsvTypeLoadHelper.FormatHasTime(s.dateFormatOrNull) : s.autoAsTimestamp))).ToList();
            var names = specs.Select(s => s.name).ToList();
            var types = specs.Select(s => s.type).ToList();
            // The MySQL table is replaced: dropped, created from the column types, then filled.
            // Each step runs only if the previous one returned null.
            error = MySqlExec("DROP TABLE IF EXISTS " + MySqlLoadHelper.Quote(table))
                 ?? MySqlExec(MySqlLoadHelper.BuildCreateTableSql(table, cols));
            // Batches of InsertBatch rows stop at the first error; 1200 rows give inserts of 500,
            // 500 and 200.
            for (int i = 0; i < rows.Count && error == null; i += InsertBatch)
                error = MySqlExec(MySqlLoadHelper.BuildInsertBatchSql(table, names, types, rows.Skip(i).Take(InsertBatch).ToList()));
            return error;
        }

        private string MySqlExec(string sql)
        {
            // Runs through the reference, not the handle. Any returned table is freed, and a
            // non-zero code is an error, with a fallback text when the engine sent none.
            int rc = DataExecuteReference.execute_sql_query_api(_dbRef, sql, out IntPtr values, out int rows, out int cols, null, out IntPtr err);
            if (values != IntPtr.Zero) DataExecuteReference.free_table(values, rows, cols);
            string error = DatabaseConnectionHelper.TakeText(err);
            return rc == 0 ? null : error ?? "native returned " + rc;
        }

        // ── Reading the file ──────────────────────────────────────────────────

        /// <summary>The rows of the file (header first); XLSX through XlsxToTempCsv.</summary>
        private List<string[]> ReadRows(string path)
        {
            // XLSX is converted to a temporary CSV, parsed with commas, and the temporary file is
            // deleted.
            if (_kind == "XLSX")
            {
                string temp = XlsxToTempCsv(path, _txtSheet?.Text.Trim());
                try { return ParseDelimited(File.ReadAllText(temp, Encoding.UTF8), ','); }
                finally { File.Delete(temp); }
            }
            string text = File.ReadAllText(path, Encoding.UTF8);
            // Only the first line, up to the first \n, decides the separator.
            string first = text.Split('\n')[0];
            // The separator is the one the header line uses most: tab, |, ; or comma.
            char delimiter = new[] { '\t', '|', ';', ',' }.OrderByDescending(d => first.Count(ch => ch == d)).ThenBy(d => d == ',' ? 0 : 1).First();
            // Ties prefer the comma. A header with none of the four characters falls back to tab
            // for TXT and comma otherwise. Example: "a;b;c" has two semicolons and no commas, so
            // ';' is used.
            if (first.Count(ch => ch == delimiter) == 0) delimiter = _kind == "TXT" ? '\t' : ',';
            return ParseDelimited(text, delimiter);
        }

        /// <summary>Splits delimited text into rows; double quotes enclose fields, "" is a quote; blank lines are skipped.</summary>
        internal static List<string[]> ParseDelimited(string text, char delimiter)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            // quoted is true inside a quoted field; wasQuoted keeps a row holding only "" from
            // being dropped as blank.
            bool quoted = false, wasQuoted = false;
            void EndRow()
            {
                row.Add(field.ToString());
                field.Clear();
                // A row holding one empty, unquoted field is a blank line and is dropped.
                if (row.Count > 1 || row[0] != "" || wasQuoted) rows.Add(row.ToArray());
                row.Clear();
                wasQuoted = false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Inside quotes every character is data, line breaks included. A doubled quote
                // adds one quote, and a lone quote ends quoting. Example: a,"b""c" parses as a and
                // b"c.
                if (quoted)
                {
                    if (ch != '"') field.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (ch == '"' && field.Length == 0) { quoted = wasQuoted = true; }
                else if (ch == delimiter) { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // \r\n, a lone \r and a lone \n each end exactly one row.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRow();
                }
                else field.Append(ch);
            }
            // A last row with no line break is still ended; text that ends in a line break leaves
            // nothing pending.
            if (field.Length > 0 || row.Count > 0 || wasQuoted) EndRow();
            return rows;
        }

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
                // A blank name selects sheet 1, since Excel's sheet indexes start at 1.
                var sheet = (Excel.Worksheet)workbook.Sheets[string.IsNullOrWhiteSpace(sheetName) ? (object)1 : sheetName];
                var used = sheet.UsedRange.Value2;
                // A single used cell yields a scalar rather than an array, so it is wrapped. The
                // loops use the array's own bounds, so both the 1-based Excel array and this
                // 0-based one work.
                var values = used as object[,] ?? new object[,] { { used } };
                var csv = new StringBuilder();
                for (int r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
                {
                    var cells = Enumerable.Range(values.GetLowerBound(1), values.GetLength(1))
                        .Select(c => CsvField(values[r, c]));
                    csv.Append(string.Join(",", cells)).Append('\n');
                }
                // A unique name in the temp folder, written as UTF-8 without a byte order mark and
                // with \n line ends.
                string tempCsv = Path.Combine(Path.GetTempPath(), "obdanor-" + Guid.NewGuid().ToString("N") + ".csv");
                File.WriteAllText(tempCsv, csv.ToString(), new UTF8Encoding(false));
                return tempCsv;
            }
            finally
            {
                // The workbook is closed without saving, even when reading fails.
                workbook.Close(false);
            }
        }

        private static string CsvField(object value)
        {
            // Invariant culture keeps the decimal point as '.'. A field holding a comma, quote or
            // line break is quoted with its inner quotes doubled, so 1,5 becomes "1,5".
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + text.Replace("\"", "\"\"") + "\""
                : text;
        }
    }
}
