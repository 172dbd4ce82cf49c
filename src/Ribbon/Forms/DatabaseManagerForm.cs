/*
 * Lists the catalogue's databases in a side list and, when one is selected, opens a native
 * connection to it and fills the overview cards, details and tables grid from its metadata.
 * LoadDatabases reads the catalogue into DbEntry items. Selecting one calls SelectDatabase, which
 * stores the connection reference, native handle and engine in shared fields, enables the action
 * buttons and calls RefreshDetails. The action and Preview buttons read those fields to write the
 * reference into Excel's active cell, open the file-load dialog or open the table preview. A
 * successful load calls AfterLoad, which refreshes the details. All messages go to one status
 * label taken from the overview tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using obdanor.addin.Helpers;
using obdanor.addin.Interop;
using obdanor.addin.Ribbon.FormHelpers;
using Excel = Microsoft.Office.Interop.Excel;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// Database Manager: the databases of the catalogue on the left; for the one selected, the
    /// overview cards and details with the Excel and load actions, and its tables with Preview.
    /// Messages go to the status line at the bottom.
    /// </summary>
    public class DatabaseManagerForm : Form
    {
        /// <summary>
        /// One catalogue row. The fields hold the name, connection (engine) name, stored location
        /// and creation time, in the column order of LoadDatabases' query. ToString gives the text
        /// the list box shows, e.g. "sales  (duckdb)".
        /// </summary>
        internal sealed class DbEntry
        {
            public string Name, Engine, Location, Created;
            public override string ToString() => Name + "  (" + Engine + ")";
        }

        internal ListBox _list = null!;
        internal Label _title = null!;
        internal OverviewTabResult _overview = null!;
        internal TablesTabResult _tables = null!;
        internal Label _status = null!;

        /// <summary>
        /// Connection reference of the selected database, or null when none is connected; every
        /// action checks it before doing anything.
        /// </summary>
        internal string _dbRef;
        /// <summary>
        /// Native handle of the same connection, passed to metadata queries, the preview and the
        /// load dialog; zero until a connection succeeds.
        /// </summary>
        internal IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Lower-cased in SelectDatabase, so the comparisons with "duckdb" and "mysql" ignore the
        /// catalogue's casing.
        /// </summary>
        internal string _engine;   // "duckdb" or "mysql"

        public DatabaseManagerForm()
        {
            // BuildUI must run first, because LoadDatabases fills _list and may report through
            // _status, both created there.
            BuildUI();
            LoadDatabases();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "Database Manager";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 950);
            MinimumSize = new Size(900, 600);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var left = new TableLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 280,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12),
                BackColor = Color.FromArgb(245, 247, 250)
            };
            // A fixed header strip, the list taking all remaining height, and a fixed row for the
            // Refresh button.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            left.Controls.Add(new Label
            {
                Text = "DATABASES",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(127, 140, 141),
                TextAlign = ContentAlignment.BottomLeft
            }, 0, 0);
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(245, 247, 250)
            };
            _list.SelectedIndexChanged += List_SelectedIndexChanged;
            left.Controls.Add(_list, 0, 1);
            var refresh = new Button
            {
                Text = "Refresh",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 4, 0, 0)
            };
            refresh.FlatAppearance.BorderColor = Color.Gainsboro;
            // Refresh rereads the whole catalogue; the connection fields of the current database
            // are left as they are.
            refresh.Click += (s, e) => LoadDatabases();
            left.Controls.Add(refresh, 0, 2);

            Panel main = DatabaseManagerViewHelper.CreateMainPanel();
            _title = DatabaseManagerViewHelper.CreateDatabaseTitleLabel();
            TabControl tabs = DatabaseManagerViewHelper.CreateTabControl();
            _overview = DatabaseManagerViewHelper.CreateOverviewTab();
            _overview.TabPage.AutoScroll = true;
            _tables = DatabaseManagerViewHelper.CreateTablesTab();
            tabs.TabPages.Add(_overview.TabPage);
            tabs.TabPages.Add(_tables.TabPage);

            // The helper leaves its status label unplaced; it becomes the form's status line.
            _status = _overview.Controls.StatusValue;
            // WinForms lays out the last-added docked control first, so the status line, added to
            // main last, claims its bottom strip before the tabs and title share the rest.
            _status.Dock = DockStyle.Bottom;
            _status.Height = 36;
            _status.Font = new Font("Segoe UI", 9.5F);
            _status.AutoEllipsis = true;

            main.Controls.Add(tabs);
            main.Controls.Add(_title);
            main.Controls.Add(_status);

            OverviewDetailsControls c = _overview.Controls;
            c.LinkToCellButton.Click += (s, e) => LinkToSelectedCell();
            c.LoadCsvButton.Click += (s, e) => OpenLoadDialog("CSV", false);
            c.LoadTxtButton.Click += (s, e) => OpenLoadDialog("TXT", false);
            c.LoadXlsxButton.Click += (s, e) => OpenLoadDialog("XLSX", false);
            c.LoadCsvTypedButton.Click += (s, e) => OpenLoadDialog("CSV", true);
            c.LoadTxtTypedButton.Click += (s, e) => OpenLoadDialog("TXT", true);
            c.LoadXlsxTypedButton.Click += (s, e) => OpenLoadDialog("XLSX", true);

            // main is added before left, so left is laid out first and takes its 280-pixel strip,
            // and main gets what remains.
            Controls.Add(main);
            Controls.Add(left);
        }

        /// <summary>
        /// The seven Excel and load buttons, switched off and on together by SelectDatabase so none
        /// can act without a connection.
        /// </summary>
        private Button[] ActionButtons()
        {
            OverviewDetailsControls c = _overview.Controls;
            return new[] { c.LinkToCellButton, c.LoadCsvButton, c.LoadCsvTypedButton, c.LoadTxtButton,
                           c.LoadTxtTypedButton, c.LoadXlsxButton, c.LoadXlsxTypedButton };
        }

        private void ShowStatus(string text, bool error)
        {
            // Errors show red, other messages green; a null text clears the line.
            _status.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.FromArgb(39, 174, 96);
            _status.Text = text ?? "";
        }

        // ── Catalogue and selection ───────────────────────────────────────────

        internal void LoadDatabases()
        {
            // Cleared first so a refresh replaces the entries instead of appending; if the
            // catalogue cannot be opened or queried, the list stays empty and the error is shown.
            _list.Items.Clear();
            // The session is disposed when the block ends, including on the early returns.
            using (var session = CatalogSession.Open())
            {
                if (!session.Ok) { ShowStatus(session.Error, true); return; }
                var rows = DatabaseConnectionHelper.Query(session.Handle,
                    "SELECT database_name, connection_name, physical_location, created_on FROM databases ORDER BY database_name",
                    out string error);
                if (rows == null) { ShowStatus(error, true); return; }
                foreach (var r in rows)
                    _list.Items.Add(new DbEntry { Name = r[0], Engine = r[1] ?? "", Location = r[2], Created = r[3] });
            }
        }

        private void List_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a DbEntry selection acts; an empty selection does nothing.
            if (_list.SelectedItem is DbEntry entry)
                SelectDatabase(entry);
        }

        internal void SelectDatabase(DbEntry entry)
        {
            // Buttons and connection fields are reset before connecting. A failed connection
            // therefore leaves the actions disabled and no reference set, while the cards of the
            // previous database stay as they were.
            foreach (Button b in ActionButtons()) b.Enabled = false;
            _dbRef = null;
            _handle = IntPtr.Zero;
            _engine = entry.Engine.ToLowerInvariant();
            bool duck = _engine == "duckdb";
            // A DuckDB database lives on disk at a path derived from its name; a MySQL one is
            // reached through the location stored in the catalogue.
            string location = duck ? new DBPathHelper().GetInDiskDBPath(entry.Name) : entry.Location;

            // A null location is passed as an empty string.
            var result = DataExecuteReference.CreateDatabaseConnectionApi(_engine, location ?? "", 0);
            if (!result.Success)
            {
                _title.Text = entry.Name;
                ShowStatus("Cannot connect: " + result.Error, true);
                return;
            }
            _dbRef = result.Result;
            _handle = result.NativeHandle;

            _title.Text = entry.Name + "  ·  " + entry.Engine;
            // The MySQL location can carry credentials, so it is shown through MaskPassword; the
            // DuckDB file path is shown unchanged.
            _overview.Controls.PathValue.Text = duck ? location : MaskPassword(location);
            _overview.Controls.CreatedValue.Text = entry.Created ?? "—";
            foreach (Button b in ActionButtons()) b.Enabled = true;
            ShowStatus("Connected: " + _dbRef, false);
            // RefreshDetails needs _dbRef and _handle, so it runs last.
            RefreshDetails();
        }

        /// <summary>user:password@host:port/db is shown as user@host:port/db.</summary>
        private static string MaskPassword(string location)
        {
            // Cuts from the first colon up to the last @, so "user:pw@host:3306/db" becomes
            // "user@host:3306/db". Without a password, as in "user@host:3306/db", the first colon
            // comes after the @, so the text is kept unchanged.
            int colon = location.IndexOf(':'), at = location.LastIndexOf('@');
            return colon >= 0 && at > colon ? location.Substring(0, colon) + location.Substring(at) : location;
        }

        /// <summary>Fills the cards and the Tables tab from the engine's metadata.</summary>
        internal void RefreshDetails()
        {
            // Nothing is shown until a database is connected.
            if (_dbRef == null) return;
            DatabaseMetaData meta = SystemConfigurationsReference.GetDatabaseMetadataByRef(_dbRef);
            OverviewCardsControls cards = _overview.Cards;
            // A negative TableCount is treated as missing metadata, so both the size and objects
            // cards show a dash.
            cards.SizeValue.Text = meta != null && meta.TableCount >= 0 ? FormatSize(meta.FileSizeBytes) : "—";
            cards.ObjectsFoundValue.Text = meta != null && meta.TableCount >= 0 ? meta.TableCount.ToString() : "—";
            cards.LastModifiedValue.Text = LastModified();

            // Table or view, by name; the metadata has no type.
            var types = new Dictionary<string, string>();
            // Each engine's information schema is asked for the table types of the current
            // database (for DuckDB, only the main schema). A failed query is ignored, and every
            // table is then labelled Table.
            var typeRows = DatabaseConnectionHelper.Query(_handle, _engine == "mysql"
                ? "SELECT TABLE_NAME, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()"
                : "SELECT table_name, table_type FROM information_schema.tables WHERE table_catalog = current_database() AND table_schema = 'main'",
                out _);
            if (typeRows != null)
                foreach (var r in typeRows)
                    if (r[0] != null) types[r[0]] = r[1] == "VIEW" ? "View" : "Table";

            TableLayoutPanel grid = _tables.TablesGrid;
            // Layout is suspended while all rows are rebuilt, then applied once.
            grid.SuspendLayout();
            grid.Controls.Clear();
            grid.RowStyles.Clear();
            // Reset to the header row alone; data rows start at index 1, and each one adds a
            // 44-pixel row. With no metadata, the grid keeps just its header.
            grid.RowCount = 1;
            DatabaseManagerViewHelper.AddTableHeaderRow(grid);
            int row = 1;
            foreach (TableInfo t in meta?.Tables ?? new List<TableInfo>())
            {
                grid.RowCount = row + 1;
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                grid.Controls.Add(Cell(t.Name, ContentAlignment.MiddleLeft), 0, row);
                grid.Controls.Add(Cell(types.TryGetValue(t.Name, out string type) ? type : "Table", ContentAlignment.MiddleCenter), 1, row);
                // "N0" groups thousands, so 1234567 shows as 1,234,567 under an English culture.
                grid.Controls.Add(Cell(t.RowCount.ToString("N0"), ContentAlignment.MiddleCenter), 2, row);
                grid.Controls.Add(Cell(t.ColCount.ToString(), ContentAlignment.MiddleCenter), 3, row);
                var preview = new Button
                {
                    Text = "Preview",
                    Tag = t.Name,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(20, 6, 20, 6),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(52, 152, 219),
                    Cursor = Cursors.Hand
                };
                preview.FlatAppearance.BorderSize = 0;
                string name = t.Name;
                // The button opens a modal preview of that row's table on the current connection.
                preview.Click += (s, e) => PreviewTable(name);
                grid.Controls.Add(preview, 4, row);
                row++;
            }
            grid.ResumeLayout();
        }

        private static Label Cell(string text, ContentAlignment align) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = align,
            Font = new Font("Segoe UI", 10F),
            Margin = new Padding(1),
            AutoEllipsis = true
        };

        private string LastModified()
        {
            if (_engine == "duckdb")
            {
                string path = new DBPathHelper().GetInDiskDBPath(_dbRef.Substring("duckdb://".Length));
                return File.Exists(path) ? File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm") : "—";
            }
            var rows = DatabaseConnectionHelper.Query(_handle, "SELECT MAX(UPDATE_TIME) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()", out _);
            return rows != null && rows.Count > 0 && rows[0][0] != null ? rows[0][0] : "—";
        }

        internal static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int u = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. So 1536 gives "1.5
            // KB" and 500 gives "500 B", and anything from 1024 TB up stays in TB. Plain bytes
            // keep the integer form.
            while (size >= 1024 && u < units.Length - 1) { size /= 1024; u++; }
            return u == 0 ? bytes + " B" : size.ToString("0.0") + " " + units[u];
        }

        // ── Actions ───────────────────────────────────────────────────────────

        internal TablePreviewDialog CreatePreview(string table) => new TablePreviewDialog(_handle, table, _engine);

        private void PreviewTable(string table)
        {
            // The preview is modal and is disposed once closed.
            using (var dialog = CreatePreview(table))
                dialog.ShowDialog(this);
        }

        internal void LinkToSelectedCell()
        {
            if (_dbRef == null) { ShowStatus("Select a database first.", true); return; }
            try
            {
                // Excel's COM object model is reached through Excel-DNA; any exception while
                // writing is caught below and shown in the status line, not thrown.
                var app = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Range cell = app?.ActiveCell;
                if (cell == null) { ShowStatus("No active cell in Excel.", true); return; }
                cell.Value2 = _dbRef;
                ShowStatus("Wrote " + _dbRef + " into the selected cell.", false);
            }
            catch (Exception ex)
            {
                ShowStatus("Cannot write to the selected cell: " + ex.Message, true);
            }
        }

        internal LoadDataFromFileDialog CreateLoadDialog(string kind, bool typed) =>
            new LoadDataFromFileDialog(_dbRef, _handle, kind, typed);

        private void OpenLoadDialog(string kind, bool typed)
        {
            if (_dbRef == null) { ShowStatus("Select a database first.", true); return; }
            using (var dialog = CreateLoadDialog(kind, typed))
            {
                // Only an OK close refreshes the details; LoadDataFromFileDialog gives OK only
                // after a successful load.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    AfterLoad(dialog.ResultMessage);
            }
        }

        /// <summary>Shows the engine's message and refreshes the cards and tables.</summary>
        internal void AfterLoad(string message)
        {
            // Messages beginning with "ERROR" are shown as errors, the same convention the load
            // dialog uses; the details are refreshed in either case.
            ShowStatus(message, message != null && message.StartsWith("ERROR", StringComparison.Ordinal));
            RefreshDetails();
        }
    }
}
