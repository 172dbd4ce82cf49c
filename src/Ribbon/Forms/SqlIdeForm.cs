/*
 * Provides a maximized SQL editing window that lists the databases registered in a catalog, runs
 * either the highlighted text or the editor's last statement against the chosen one, and shows the
 * result in a grid that pages through large results. On Load, LoadDatabases fills the combo and
 * _dbInfo. BtnExecute_Click resolves a connection reference from _dbInfo, counts the rows, stores
 * the statement, reference and page counters in fields, and hands the first page to LoadPage;
 * NavigateToPage reuses those stored fields for later pages. An AI panel turns an English request
 * plus schema context into SQL that is appended to the editor, and "Add to Excel" writes the
 * editor's SQL as a worksheet formula into the active cell. _isDirty links editing, import, save
 * and the database-switch guard, which clears the editor once a switch is accepted.
 */
using obdanor.addin.Interop;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using obdanor.addin.Helpers;
using obdanor.addin.Logging;
using obdanor.addin.Models;
using obdanor.addin.Ribbon.FormHelpers;
using alvivel.ai.Models;
using alvivel.ai.Providers;
using alvivel.ai.Services;
using ExcelDna.Integration;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// All controls are created in code by BuildUI; no designer file is involved. A user close only
    /// hides the window, so one instance keeps its editor text, results and paging state between
    /// showings.
    /// </summary>
    public class SqlIdeForm : Form
    {
        private ComboBox _cmbDatabase;
        private LineNumberRichTextBox _rtbSql;
        private DataGridView _grid;
        private Button _btnExecute;
        private Button _btnAddToExcel;
        private Button _btnSave;
        private Button _btnImport;
        private Label _lblStatus;
        /// <summary>
        /// Null until an import or a successful save. While it is null, Save and Ctrl+S open a file
        /// dialog; once it is set, they overwrite this path directly.
        /// </summary>
        private string _currentFilePath;
        /// <summary>
        /// Set by every user edit and by AI generation; cleared by import, a successful save and a
        /// database switch. The switch guard reads it to decide whether to prompt.
        /// </summary>
        private bool _isDirty;
        private SplitContainer _split;

        // AI panel
        private Panel   _pnlAI;
        private TextBox _txtAiPrompt;
        private Button  _btnAiGenerate;
        private Label   _lblAiStatus;
        private Button  _btnAiToggle;
        /// <summary>
        /// Mirrors whether row 1 of _mainLayout currently has height; flipped only by
        /// BtnAiToggle_Click.
        /// </summary>
        private bool    _aiPanelVisible;

        // Syntax highlighting guard — prevents TextChanged re-entrancy during coloring
        private bool _highlightingInProgress;

        /// <summary>
        /// -1 means the combo has not yet had a selection, so the first SelectedIndexChanged only
        /// records the index and never prompts or clears.
        /// </summary>
        private int _previousDbIndex = -1;

        // ── Pagination ─────────────────────────────────────────────────────
        private const int PageSize = 1000; // rows per page
        /// <summary>
        /// Holds the statement without the paging wrapper, so each page wraps it again instead of
        /// nesting earlier wrappers.
        /// </summary>
        private string _pagedSql;          // original SQL stored for paged re-execution
        private string _pagedDbRef;        // db_ref stored for paged re-execution
        /// <summary>
        /// Zero-based page index; LoadPage adds 1 whenever it displays it.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Set to 1 when the result fits on one page, so navigation has no valid target beyond page
        /// 0.
        /// </summary>
        private int _totalPages;
        /// <summary>
        /// Comes from the count query, not from the rows actually fetched; the status line caps its
        /// "last row" figure with it.
        /// </summary>
        private long _totalRows;
        private Panel   _pnlPagination;
        private Button  _btnPrevPage;
        private Button  _btnNextPage;
        private Label   _lblPageInfo;
        private TableLayoutPanel _resultsLayout; // stored so we can adjust row styles

        // ------------------------------------------------------------------ //

        // Main layout stored as a field so BtnAiToggle_Click can insert the
        // AI panel between the toolbar row and the SplitContainer row.
        private TableLayoutPanel _mainLayout;

        // Result error message label — overlaid on the grid area on failure.
        private Label _lblResultError;

        /// <summary>
        /// The constructor only builds controls; sizing the splitter and querying the catalog wait
        /// for the Load event.
        /// </summary>
        public SqlIdeForm()
        {
            // BuildUI must run before the Load handler is attached, because the handler reads
            // _split, which BuildUI creates.
            BuildUI();
            // Sizing happens on Load so it uses the client height at that point, giving the editor
            // 40 %: a 1000 px client area puts the splitter at 400. LoadDatabases selects index 0,
            // and that first SelectedIndexChanged is absorbed by the -1 sentinel.
            Load += (s, e) => { _split.SplitterDistance = (int)(ClientSize.Height * 0.4); LoadDatabases(); };
        }

        // ------------------------------------------------------------------ //
        //  UI Construction
        // ------------------------------------------------------------------ //

        private void BuildUI()
        {
            Text        = "SQL IDE";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(800, 600);
            Font        = new Font("Segoe UI", 9f);
            BackColor   = Color.White;
            // KeyPreview lets the form see key events before the focused control does; F5 and
            // Ctrl+S themselves are caught in ProcessCmdKey.
            KeyPreview  = true;

            // ── Toolbar row ────────────────────────────────────────────── //
            var toolbar = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 8,
                RowCount    = 1,
                Padding     = new Padding(8, 8, 8, 4),
                BackColor   = Color.FromArgb(245, 246, 250)
            };
            // Seven fixed columns plus one percent spacer in column 2; the spacer takes whatever
            // width is left over, which pushes the five buttons to the right edge.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250)); // db label
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500)); // combo
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // spacer
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); // save
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); // import
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250)); // add to excel
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); // execute
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); // AI
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var lblDb = new Label
            {
                Text      = "Database:",
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            toolbar.Controls.Add(lblDb, 0, 0);

            // DropDownList stops users from typing free text, so SelectedItem is always one of the
            // names LoadDatabases also stored as a key in _dbInfo.
            _cmbDatabase = new ComboBox
            {
                Dock          = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = new Font("Segoe UI", 9f),
                Margin        = new Padding(0, 0, 8, 0)
            };
            toolbar.Controls.Add(_cmbDatabase, 1, 0);
            // The handler is attached before any items exist, so the selection made later in
            // LoadDatabases does raise it; the -1 sentinel makes that first call harmless.
            _cmbDatabase.SelectedIndexChanged += CmbDatabase_SelectedIndexChanged;

            // spacer
            toolbar.Controls.Add(new Panel { Dock = DockStyle.Fill }, 2, 0);

            _btnSave = new Button
            {
                Text      = "Save  Ctrl+S",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(108, 117, 125),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 0, 6, 0)
            };
            _btnSave.FlatAppearance.BorderSize = 0;
            // The dialog is forced only when no file path exists yet; otherwise SaveScript
            // overwrites _currentFilePath without asking.
            _btnSave.Click += (s, e) => SaveScript(forceDialog: string.IsNullOrEmpty(_currentFilePath));
            toolbar.Controls.Add(_btnSave, 3, 0);

            _btnImport = new Button
            {
                Text      = "Import .sql",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(142, 68, 173),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 0, 6, 0)
            };
            _btnImport.FlatAppearance.BorderSize = 0;
            _btnImport.Click += BtnImport_Click;
            toolbar.Controls.Add(_btnImport, 4, 0);

            // Starts disabled. LoadPage enables it only when a query returns at least one data
            // row; execution, errors and a database switch disable it again.
            _btnAddToExcel = new Button
            {
                Text      = "↓  Add to Excel",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(31, 97, 141),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 0, 6, 0),
                Enabled   = false
            };
            _btnAddToExcel.FlatAppearance.BorderSize = 0;
            _btnAddToExcel.Click += BtnAddToExcel_Click;
            toolbar.Controls.Add(_btnAddToExcel, 5, 0);

            // F5 in ProcessCmdKey calls the same handler this button uses.
            _btnExecute = new Button
            {
                Text      = "Run  ▶  F5",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(39, 174, 96),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += BtnExecute_Click;
            toolbar.Controls.Add(_btnExecute, 6, 0);

            _btnAiToggle = new Button
            {
                Text      = "✨ Ask AI",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(142, 68, 173),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            _btnAiToggle.FlatAppearance.BorderSize = 0;
            // Toggles the AI panel row; the panel itself is built further down by BuildAIPanel.
            _btnAiToggle.Click += BtnAiToggle_Click;
            toolbar.Controls.Add(_btnAiToggle, 7, 0);

            // ── AI panel (built first so _mainLayout can reference it) ──── //
            _pnlAI = BuildAIPanel();

            // ── Main layout: 3 rows — toolbar / AI panel (collapsed) / split
            _mainLayout = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                RowCount    = 3,
                ColumnCount = 1,
                Margin      = Padding.Empty,
                Padding     = Padding.Empty
            };
            _mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0 keeps the toolbar at a fixed 75 px; rows 1 and 2 share the rest of the height.
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));  // toolbar row
            // A zero-height row hides the AI panel without removing it; BtnAiToggle_Click replaces
            // this style with 110 px and back.
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));   // AI panel row (hidden)
            _mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // split fills rest

            _mainLayout.Controls.Add(toolbar,  0, 0);
            // The split container is added to row 2 only at the end of BuildUI, after both of its
            // panels are filled.
            _mainLayout.Controls.Add(_pnlAI,   0, 1);

            // ── SplitContainer: Editor (top) / Results (bottom) ─────────── //
            _split = new SplitContainer
            {
                Dock             = DockStyle.Fill,
                Orientation      = Orientation.Horizontal,
                Panel1MinSize    = 80,
                Panel2MinSize    = 80
            };

            // Editor panel
            var panelEditor = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                RowCount    = 2,
                ColumnCount = 1,
                Margin      = Padding.Empty,
                Padding     = Padding.Empty
            };
            panelEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The "SQL Editor" header row is fixed at 80 px, and the editor below it takes the
            // remaining height.
            panelEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            panelEditor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var lblEditor = new Label
            {
                Text      = "SQL Editor",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Padding   = new Padding(6, 0, 0, 0),
                BackColor = Color.FromArgb(245, 246, 250),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The subclass adds a ScrollChanged event, which the line-number gutter uses to
            // repaint when the view scrolls.
            _rtbSql = new LineNumberRichTextBox
            {
                Dock          = DockStyle.Fill,
                Font          = new Font("Courier New", 11f),
                AcceptsTab    = true,
                WordWrap      = false,
                ScrollBars    = RichTextBoxScrollBars.Both,
                BackColor     = Color.White,
                BorderStyle   = BorderStyle.None,
                Margin        = Padding.Empty
            };
            // The seed RTF sets Courier New at \fs22, which is half-points and so 11 pt, and
            // colors text with entry 1 of the color table through \cf1. Text typed later inherits
            // these formats.
            _rtbSql.Rtf = @"{\rtf1\ansi{\colortbl ;\red44\green62\blue80;}{\fonttbl\f0\fmodern Courier New;}\f0\fs22\cf1 }";
            // Registered before the gutter's TextChanged handler, so highlighting runs first and
            // the gutter repaints afterwards.
            _rtbSql.TextChanged += RtbSql_TextChanged;

            // The gutter repaints on scroll, text change and caret move, so the numbers follow the
            // visible lines and the current-line highlight.
            var lineNumbers = new LineNumberPanel(_rtbSql);
            _rtbSql.ScrollChanged += (s, e) => lineNumbers.Invalidate();
            _rtbSql.TextChanged   += (s, e) => lineNumbers.Invalidate();
            _rtbSql.SelectionChanged += (s, e) => lineNumbers.Invalidate();

            var editorPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            editorPanel.Controls.Add(_rtbSql);
            // WinForms docks the control added last first, so the Left-docked gutter takes its 52
            // px before the Fill-docked editor takes what remains.
            editorPanel.Controls.Add(lineNumbers);

            panelEditor.Controls.Add(lblEditor,  0, 0);
            panelEditor.Controls.Add(editorPanel, 0, 1);
            _split.Panel1.Controls.Add(panelEditor);

            // Results panel — 4 rows: header / grid / pagination bar / status
            _resultsLayout = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                RowCount    = 4,
                ColumnCount = 1,
                Margin      = Padding.Empty,
                Padding     = Padding.Empty
            };
            _resultsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Four fixed or flexible rows; the grid row is the only one that grows with the panel.
            _resultsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));    // Results header
            _resultsLayout.RowStyles.Add(new RowStyle(SizeType.Percent,  100));   // Grid
            // Starts at zero height. ShowPagination raises it to 36 px and HidePagination sets it
            // back to 0.
            _resultsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));     // Pagination (hidden initially)
            _resultsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));    // Status label

            var lblResults = new Label
            {
                Text      = "Results",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Padding   = new Padding(6, 0, 0, 0),
                BackColor = Color.FromArgb(245, 246, 250),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Read-only and not sortable by column, so the grid only displays pages. AllCells
            // sizes every column to fit each loaded cell, which means all rows of the current
            // page.
            _grid = new DataGridView
            {
                Dock                  = DockStyle.Fill,
                ReadOnly              = true,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.AllCells,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible     = false,
                EnableHeadersVisualStyles = false,
                BorderStyle           = BorderStyle.None,
                BackgroundColor       = Color.White,
                GridColor             = Color.FromArgb(220, 220, 220),
                DefaultCellStyle      =
                {
                    Font                = new Font("Segoe UI", 9f),
                    SelectionBackColor  = Color.FromArgb(52, 152, 219),
                    SelectionForeColor  = Color.White
                },
                AlternatingRowsDefaultCellStyle =
                {
                    BackColor = Color.FromArgb(245, 248, 250)
                },
                ColumnHeadersDefaultCellStyle =
                {
                    BackColor  = Color.FromArgb(52, 73, 94),
                    ForeColor  = Color.White,
                    Font       = new Font("Segoe UI", 9f, FontStyle.Bold)
                },
                ColumnHeadersHeight               = 30,
                ColumnHeadersHeightSizeMode       = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Margin                            = Padding.Empty
            };

            // Error display label — shown instead of the grid on query failure
            _lblResultError = new Label
            {
                Dock      = DockStyle.Fill,
                Visible   = false,
                Text      = string.Empty,
                ForeColor = Color.FromArgb(192, 57, 43),
                BackColor = Color.White,
                Font      = new Font("Segoe UI", 10f),
                Padding   = new Padding(24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Grid panel wraps both grid and error label (same cell, only one at a time)
            var gridPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The label is added first and starts hidden, so the grid shows until ShowResultError
            // brings the label to the front.
            gridPanel.Controls.Add(_lblResultError);
            gridPanel.Controls.Add(_grid);

            _lblStatus = new Label
            {
                Dock      = DockStyle.Fill,
                Text      = "Ready",
                ForeColor = Color.DimGray,
                Font      = new Font("Segoe UI", 8f),
                Padding   = new Padding(6, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // ── Pagination bar ───────────────────────────────────────────── //
            _pnlPagination = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 246, 250)
            };

            // The pagination controls are placed by hand: Prev spans 8–98 px, the page label
            // 106–326 and Next 334–424.
            _btnPrevPage = new Button
            {
                Text      = "◀  Prev",
                Width     = 90,
                Height    = 28,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(41, 128, 185),
                BackColor = Color.White,
                Cursor    = Cursors.Hand,
                Left      = 8,
                Top       = 4
            };
            _btnPrevPage.FlatAppearance.BorderColor = Color.FromArgb(41, 128, 185);
            // NavigateToPage rejects indexes outside the range, so a click that lands past either
            // end does nothing.
            _btnPrevPage.Click += (s, e) => NavigateToPage(_currentPage - 1);

            _lblPageInfo = new Label
            {
                AutoSize  = false,
                Width     = 220,
                Height    = 28,
                Top       = 4,
                Left      = 106,
                TextAlign = ContentAlignment.MiddleCenter,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(44, 62, 80)
            };

            _btnNextPage = new Button
            {
                Text      = "Next  ▶",
                Width     = 90,
                Height    = 28,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(41, 128, 185),
                BackColor = Color.White,
                Cursor    = Cursors.Hand,
                Left      = 334,
                Top       = 4
            };
            _btnNextPage.FlatAppearance.BorderColor = Color.FromArgb(41, 128, 185);
            // Next asks for _currentPage + 1; UpdatePaginationButtons disables it on the last
            // page.
            _btnNextPage.Click += (s, e) => NavigateToPage(_currentPage + 1);

            _pnlPagination.Controls.Add(_btnPrevPage);
            _pnlPagination.Controls.Add(_lblPageInfo);
            _pnlPagination.Controls.Add(_btnNextPage);

            _resultsLayout.Controls.Add(lblResults,     0, 0);
            _resultsLayout.Controls.Add(gridPanel,      0, 1);
            _resultsLayout.Controls.Add(_pnlPagination, 0, 2);
            _resultsLayout.Controls.Add(_lblStatus,     0, 3);

            _split.Panel2.Controls.Add(_resultsLayout);

            _mainLayout.Controls.Add(_split,  0, 2);
            Controls.Add(_mainLayout);
        }

        // ------------------------------------------------------------------ //
        //  AI Panel
        // ------------------------------------------------------------------ //

        private Panel BuildAIPanel()
        {
            // Starts invisible. BtnAiToggle_Click changes its visibility and its row height
            // together, so the panel never takes space while hidden.
            var panel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 232, 255),
                Visible   = false
            };

            var inner = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                RowCount    = 2,
                ColumnCount = 3,
                Padding     = new Padding(15, 15, 15, 15),
                BackColor   = Color.Transparent
            };
            // Column 0 holds the label, column 1 the prompt (flexible), column 2 the button; row 1
            // holds the status line across all three.
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 325));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var lblPrompt = new Label
            {
                Text      = "Describe in English:",
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(74, 20, 140)
            };
            inner.Controls.Add(lblPrompt, 0, 0);

            // The gray foreground is the only marker of the placeholder state: GotFocus clears the
            // text only when it is gray, and BtnAiGenerate_Click treats gray text as an empty
            // request.
            _txtAiPrompt = new TextBox
            {
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f),
                Margin    = new Padding(0, 4, 8, 4),
                Text      = "e.g. show me the top 10 rows ordered by revenue",
                ForeColor = Color.Gray
            };
            // Focusing a box that still shows the placeholder empties it and switches to black, so
            // typed text is never gray.
            _txtAiPrompt.GotFocus += (s, e) =>
            {
                if (_txtAiPrompt.ForeColor == Color.Gray)
                {
                    _txtAiPrompt.Text      = string.Empty;
                    _txtAiPrompt.ForeColor = Color.Black;
                }
            };
            // If only whitespace remains when focus leaves, the placeholder and its gray color
            // return.
            _txtAiPrompt.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtAiPrompt.Text))
                {
                    _txtAiPrompt.Text      = "e.g. show me the top 10 rows ordered by revenue";
                    _txtAiPrompt.ForeColor = Color.Gray;
                }
            };
            inner.Controls.Add(_txtAiPrompt, 1, 0);

            _btnAiGenerate = new Button
            {
                Text      = "Generate SQL",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(142, 68, 173),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 4, 0, 4),
                Height    = 80
            };
            _btnAiGenerate.FlatAppearance.BorderSize = 0;
            // Clicks are ignored while a request is running, because the handler disables this
            // button until it finishes.
            _btnAiGenerate.Click += BtnAiGenerate_Click;
            inner.Controls.Add(_btnAiGenerate, 2, 0);

            _lblAiStatus = new Label
            {
                Dock      = DockStyle.Fill,
                Text      = string.Empty,
                ForeColor = Color.DimGray,
                Font      = new Font("Segoe UI", 8f),
                TextAlign = ContentAlignment.MiddleLeft
            };
            inner.Controls.Add(_lblAiStatus, 0, 1);
            // The status label spans all three columns so long error messages are not cut at 325
            // px.
            inner.SetColumnSpan(_lblAiStatus, 3);

            panel.Controls.Add(inner);
            return panel;
        }

        /// <summary>
        /// Flips the flag and then applies it to the row height, the panel's visibility and the
        /// toggle's color.
        /// </summary>
        private void BtnAiToggle_Click(object sender, EventArgs e)
        {
            _aiPanelVisible = !_aiPanelVisible;

            // Modify the AI panel's row in _mainLayout — never touch Panel1Collapsed
            // since the SplitContainer lives in _mainLayout row 2, not in the panel row.
            _mainLayout.RowStyles[1] = new RowStyle(
                SizeType.Absolute, _aiPanelVisible ? 110f : 0f);
            _pnlAI.Visible = _aiPanelVisible;

            // The toggle keeps a separate back color while the panel is open, marking which state
            // it is in.
            _btnAiToggle.BackColor = _aiPanelVisible
                ? Color.FromArgb(108, 40, 140)
                : Color.FromArgb(142, 68, 173);

            // Focusing the prompt raises GotFocus, which clears the placeholder if it is still
            // shown.
            if (_aiPanelVisible)
                _txtAiPrompt.Focus();
        }

        /// <summary>
        /// async void as an event handler; after the await, WinForms resumes on the UI thread, so
        /// the editor and labels are updated directly.
        /// </summary>
        private async void BtnAiGenerate_Click(object sender, EventArgs e)
        {
            // Gray text is the placeholder, so it counts as empty even though the box has text in
            // it.
            var userIdea = _txtAiPrompt.ForeColor == Color.Gray ? string.Empty
                         : _txtAiPrompt.Text.Trim();

            // An empty request stops here, before settings are loaded or the button is disabled.
            if (string.IsNullOrWhiteSpace(userIdea))
            {
                _lblAiStatus.ForeColor = Color.OrangeRed;
                _lblAiStatus.Text      = "Please describe what you need in the text box.";
                return;
            }

            AIConfiguration cfg;
            try
            {
                // The active key is copied into ApiKey before the blank check, so the provider
                // factory later receives the same cfg object with the key filled in.
                cfg        = AIConfigService.Load();
                cfg.ApiKey = cfg.ActiveApiKey();
                if (string.IsNullOrWhiteSpace(cfg.ApiKey))
                {
                    _lblAiStatus.ForeColor = Color.OrangeRed;
                    _lblAiStatus.Text      = "No API key configured. Open AI Settings from the ObdaNor ribbon first.";
                    return;
                }
            }
            catch (Exception ex)
            {
                _lblAiStatus.ForeColor = Color.Red;
                _lblAiStatus.Text      = "Could not load AI settings: " + ex.Message;
                return;
            }

            // Disabled only after every early return, so each path that reaches this point goes
            // through the finally that turns it back on.
            _btnAiGenerate.Enabled = false;
            _lblAiStatus.ForeColor = Color.DimGray;
            _lblAiStatus.Text      = "Generating SQL…";

            // SelectedItem may be null when the combo is empty; the schema text comes from
            // GetSchemaContext with the name and the _dbInfo map.
            string schemaCtx = SqlEditorHelper.GetSchemaContext(
                _cmbDatabase.SelectedItem as string, _dbInfo);

            // With no schema text, the prompt is just the instruction; otherwise the table list
            // sits between the role line and the instruction to return bare SQL.
            string systemPrompt = string.IsNullOrWhiteSpace(schemaCtx)
                ? "You are a DuckDB SQL expert. Return only the SQL query. " +
                  "No explanation, no markdown code fences."
                : "You are a DuckDB SQL expert. The following tables are available:\n" +
                  schemaCtx +
                  "\nReturn only the SQL query. No explanation, no markdown code fences.";

            var request = new CompletionRequest
            {
                SystemPrompt = systemPrompt,
                UserPrompt   = userIdea
            };

            try
            {
                // A provider is created from cfg on every click, so changes to the AI settings
                // apply to the next request.
                var provider  = CompletionProviderFactory.Create(cfg);
                var sql       = await provider.CompleteAsync(request);
                // Code fences are removed before insertion, because the model may still wrap its
                // answer in them despite the prompt.
                sql           = SqlEditorHelper.StripCodeFences(sql);

                // Append below existing SQL with a blank-line separator.
                // Cursor is positioned at the START of the newly inserted block
                // (the first line of the new query) so the user can see exactly
                // where the generated code begins without scrolling.
                var existing = _rtbSql.Text;
                // An empty editor is simply replaced and the caret is not moved.
                if (string.IsNullOrWhiteSpace(existing))
                {
                    // Assigning Text raises TextChanged, which re-highlights the editor and marks
                    // it dirty.
                    _rtbSql.Text = sql;
                }
                else
                {
                    // Text without a closing ";" gets one, then a blank line, so the new query
                    // stays a statement of its own.
                    string separator = existing.TrimEnd().EndsWith(";") ? "\n\n" : ";\n\n";
                    _rtbSql.Text = existing.TrimEnd() + separator + sql;

                    // The offset is measured on the trimmed text, matching how the new text was built.
                    // With "SELECT 1;  " existing, the start is 9 + 2 = 11.
                    int newBlockStart = existing.TrimEnd().Length + separator.Length;
                    // A zero-length selection at the start of the new block puts the caret there,
                    // and ScrollToCaret brings it into view.
                    _rtbSql.SelectionStart  = newBlockStart;
                    _rtbSql.SelectionLength = 0;
                    _rtbSql.ScrollToCaret();
                }

                // Set explicitly as well, so the generated SQL counts as an unsaved change.
                _isDirty               = true;
                _lblAiStatus.ForeColor = Color.FromArgb(39, 174, 96);
                _lblAiStatus.Text      = "SQL generated. Review, then press F5 to run.";
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the status line shows only its
                // message.
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(BtnAiGenerate_Click)}: {ex}");
                _lblAiStatus.ForeColor = Color.Red;
                _lblAiStatus.Text      = "Error: " + ex.Message;
            }
            finally
            {
                _btnAiGenerate.Enabled = true;
            }
        }

        // ------------------------------------------------------------------ //
        //  Data Loading
        // ------------------------------------------------------------------ //

        // Maps database_name → (server_type, physical_location) so ExecuteSQL
        // can always call create_database_connection with the right ServerType
        // regardless of what is connected.
        private readonly Dictionary<string, (string ServerType, string Location)> _dbInfo
            = new Dictionary<string, (string, string)>();

        /// <summary>
        /// Runs only from the Load handler. It opens a catalog session, reads database_name,
        /// connection_name and physical_location, and fills the combo and _dbInfo in name order.
        /// </summary>
        private void LoadDatabases()
        {
            // Both collections are cleared together so combo items and dictionary keys stay
            // matched.
            _cmbDatabase.Items.Clear();
            _dbInfo.Clear();
            try
            {
                // The session is disposed when this block exits, including through the early
                // returns inside it.
                using (var session = CatalogSession.Open())
                {
                    // A session that fails to open shows its error text in the status line and
                    // leaves the combo empty.
                    if (!session.Ok)
                    {
                        _lblStatus.Text = session.Error;
                        return;
                    }

                    const string sql =
                        "SELECT database_name, connection_name, physical_location " +
                        "FROM databases ORDER BY database_name";

                    // The native result is a row-major table of UTF-8 string pointers in which row
                    // 0 holds the column headers.
                    DataExecuteReference.get_table_data_api(session.Handle, sql,
                        out var dataPtr, out int rows, out int cols,
                        out var errPtr);

                    // Zero rows or a null table means nothing is registered. A header-only table
                    // (rows == 1) passes this check, adds nothing in the loop and ends with
                    // "Ready" and an empty combo.
                    if (dataPtr == IntPtr.Zero || rows == 0)
                    {
                        if (dataPtr != IntPtr.Zero)
                            DataExecuteReference.free_table(dataPtr, rows, cols);
                        if (errPtr != IntPtr.Zero)
                            NativeLogger.Error(
                                "SqlIdeForm: catalog query failed — " + DatabaseConnectionHelper.TakeText(errPtr));
                        _lblStatus.Text = "No databases registered yet.";
                        return;
                    }

                    // rows * cols pointers are copied, and cell (i, c) sits at i * cols + c: with
                    // 3 columns, row 2 column 1 is index 7.
                    var cells = new IntPtr[rows * cols];
                    Marshal.Copy(dataPtr, cells, 0, cells.Length);

                    // Starts at 1 to skip the header row.
                    for (int i = 1; i < rows; i++)
                    {
                        var name    = NativeString.Utf8(cells[i * cols + 0])    ?? "";
                        var connRaw = NativeString.Utf8(cells[i * cols + 1])    ?? "";
                        var loc     = NativeString.Utf8(cells[i * cols + 2])    ?? "";
                        // Only a connection name equal to "MySQL" in any letter case maps to
                        // "mysql"; every other value, blank included, maps to "duckdb".
                        var server  = connRaw.Equals("MySQL", System.StringComparison.OrdinalIgnoreCase)
                                      ? "mysql" : "duckdb";

                        // Blank names are skipped. A repeated name overwrites the dictionary entry
                        // while the combo lists it again.
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            _dbInfo[name] = (server, loc);
                            _cmbDatabase.Items.Add(name);
                        }
                    }

                    // The table is freed here, and on the early return above.
                    DataExecuteReference.free_table(dataPtr, rows, cols);
                }

                // Selecting index 0 raises SelectedIndexChanged, which at this point only records
                // the index because _previousDbIndex is still -1.
                if (_cmbDatabase.Items.Count > 0)
                    _cmbDatabase.SelectedIndex = 0;

                _lblStatus.Text = "Ready";
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown in the status line; the combo keeps whatever
                // items had been added so far.
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(LoadDatabases)}: {ex}");
                _lblStatus.Text = "Error loading databases: " + ex.Message;
            }
        }

        // ------------------------------------------------------------------ //
        //  Execute SQL
        // ------------------------------------------------------------------ //

        private void BtnExecute_Click(object sender, EventArgs e)
        {
            // Null when nothing is selected, which the check below treats the same as an unknown
            // name.
            var dbName   = _cmbDatabase.SelectedItem as string;

            // If the user has highlighted text, run only that; otherwise run only
            // the last statement in the editor (separated by semicolons).
            bool hasSelection = _rtbSql.SelectionLength > 0
                             && !string.IsNullOrWhiteSpace(_rtbSql.SelectedText);
            // ExtractLastStatement is also applied to a selection, so a selection holding several
            // statements runs only its last one.
            var sql      = SqlEditorHelper.ExtractLastStatement(
                               hasSelection ? _rtbSql.SelectedText : _rtbSql.Text);

            // The database is checked before the SQL, so with neither present the user is asked
            // for the database first.
            if (string.IsNullOrWhiteSpace(dbName) || !_dbInfo.TryGetValue(dbName, out var info))
            {
                _lblStatus.Text = "Select a database first.";
                return;
            }
            // An editor that is blank or ends in an empty statement stops here.
            if (string.IsNullOrWhiteSpace(sql))
            {
                _lblStatus.Text = "Enter a SQL statement.";
                return;
            }

            // Add to Excel is disabled until LoadPage finds data rows again; Execute comes back in
            // the finally block.
            _btnExecute.Enabled   = false;
            _btnAddToExcel.Enabled = false;
            _lblStatus.Text       = hasSelection ? "Executing selection…" : "Executing…";
            // Clearing the columns matters because LoadPage builds headers only when the grid has
            // none.
            _grid.Columns.Clear();
            _grid.Rows.Clear();
            // Any bar and error from the previous run are removed before the new query starts.
            HidePagination();
            HideResultError();

            try
            {
                // MySQL connects with the location stored in the catalog, while DuckDB connects
                // with the on-disk path DBPathHelper derives from the database name.
                string dbLocation = info.ServerType == "mysql"
                                    ? info.Location
                                    : new DBPathHelper().GetInDiskDBPath(dbName);

                // A new connection reference is requested on every execution; a failed or empty
                // result is shown in the error label.
                var dbRefRaw = DataExecuteReference.CreateDatabaseConnectionApi(info.ServerType, dbLocation, 0);
                if (!dbRefRaw.Success || string.IsNullOrEmpty(dbRefRaw.Result))
                {
                    ShowResultError("Could not open database:\n" + dbRefRaw.Error);
                    return;
                }

                var dbRef = dbRefRaw.Result;

                // Check row count to decide whether pagination is needed.
                long totalRows = SqlEditorHelper.RunCountQuery(dbRef, sql);
                bool paginated = totalRows > PageSize;

                // Store state for page navigation.
                _pagedSql    = sql;
                _pagedDbRef  = dbRef;
                _currentPage = 0;
                _totalRows   = totalRows;
                _totalPages  = paginated ? (int)Math.Ceiling(totalRows / (double)PageSize) : 1;

                // Execute first page (or full result if small).
                string firstSql = paginated
                    ? $"SELECT * FROM ({sql}) AS __page LIMIT {PageSize} OFFSET 0"
                    : sql;

                // LoadPage reports its own errors; exceptions it throws fall to the catch below.
                LoadPage(dbRef, firstSql, paginated);
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(BtnExecute_Click)}: {ex}");
                ShowResultError("Exception:\n" + ex.Message);
            }
            finally
            {
                // Only Execute is re-enabled here; Add to Excel depends on what LoadPage found.
                _btnExecute.Enabled = true;
            }
        }

        // ── Page navigation ────────────────────────────────────────────── //

        private void NavigateToPage(int page)
        {
            // With _totalPages = 3, only pages 0–2 pass. The reference check also rejects calls
            // made before any query has run.
            if (page < 0 || page >= _totalPages ||
                string.IsNullOrEmpty(_pagedDbRef)) return;

            // Set before LoadPage, which reads _currentPage to compute the displayed row range.
            _currentPage = page;
            // Only rows are cleared; the columns built for the first page stay, so LoadPage skips
            // rebuilding the headers.
            _grid.Rows.Clear();
            _lblStatus.Text = $"Loading page {page + 1}…";

            try
            {
                // The offset is page * PageSize, so page index 2 fetches rows 2001–3000 with
                // OFFSET 2000.
                string pagedSql =
                    $"SELECT * FROM ({_pagedSql}) AS __page LIMIT {PageSize} OFFSET {page * PageSize}";

                LoadPage(_pagedDbRef, pagedSql, paginated: true);
                UpdatePaginationButtons();
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(NavigateToPage)}: {ex}");
                ShowResultError("Exception:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Executes <paramref name="sql"/> inside a WriteOriginScope tagged for this
        /// form and populates the grid with the result.
        /// </summary>
        private void LoadPage(string dbRef, string sql, bool paginated)
        {
            // Declared outside the using block so the results remain available after the scope is
            // disposed.
            int rc;
            int rows, cols;
            IntPtr dataPtr, errPtr;

            // The scope wraps only the native call and ends before the grid is filled.
            using (WriteOriginScope.ForForm(nameof(SqlIdeForm)))
            {
                rc = DataExecuteReference.execute_sql_query_api(dbRef, sql,
                    out dataPtr, out rows, out cols, "", out errPtr);
            }

            // A non-zero code means failure: the error text is read, then freed, then shown in
            // place of the grid.
            if (rc != 0)
            {
                string errMsg = errPtr != IntPtr.Zero
                    ? NativeString.Utf8(errPtr) : "Unknown error";
                if (errPtr != IntPtr.Zero)
                    DataExecuteReference.free_string(errPtr);
                ShowResultError("Error:\n" + errMsg);
                return;
            }

            // A successful statement with no table, such as one that returns nothing, reports
            // success and keeps Add to Excel off.
            if (dataPtr == IntPtr.Zero || rows == 0)
            {
                _lblStatus.Text        = "Query executed successfully. No rows returned.";
                _btnAddToExcel.Enabled = false;
                return;
            }

            // ── Feed the data grid ──────────────────────────────────────── //
            var cells = new IntPtr[rows * cols];
            // Same layout as the catalog table: row-major pointers with headers in row 0.
            Marshal.Copy(dataPtr, cells, 0, cells.Length);

            // Headers are built only on the first page; later pages reuse the columns that are
            // already there.
            if (_grid.Columns.Count == 0)
            {
                for (int c = 0; c < cols; c++)
                {
                    // A null header gets a positional name, so the third column becomes "col2".
                    var h = NativeString.Utf8(cells[c]) ?? $"col{c}";
                    _grid.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        HeaderText      = h,
                        SortMode        = DataGridViewColumnSortMode.NotSortable
                    });
                }
            }

            // Row 0 is the header; a null cell shows as an empty string.
            for (int r = 1; r < rows; r++)
            {
                var row = new string[cols];
                for (int c = 0; c < cols; c++)
                    row[c] = NativeString.Utf8(cells[r * cols + c]) ?? "";
                _grid.Rows.Add(row);
            }

            // Freed only after every cell has been converted to a managed string and added to the
            // grid.
            DataExecuteReference.free_table(dataPtr, rows, cols);

            // rows counts the header, so a header-only result gives 0 data rows, leaves Add to
            // Excel off and reports "0 rows returned."
            int dataRowCount        = rows - 1;
            _btnAddToExcel.Enabled  = dataRowCount > 0;

            if (paginated)
            {
                // The long cast keeps the product in 64 bits. On page index 2 of 2500 rows,
                // firstRow is 2001 and lastRow is min(2001 + 500 - 1, 2500) = 2500.
                long firstRow = _currentPage * (long)PageSize + 1;
                long lastRow  = Math.Min(firstRow + dataRowCount - 1, _totalRows);
                _lblStatus.Text =
                    $"Showing rows {firstRow:N0}–{lastRow:N0} of {_totalRows:N0}  •  " +
                    $"Page {_currentPage + 1} of {_totalPages}";
                ShowPagination();
            }
            else
            {
                // Only exactly one row uses the singular label.
                string rowLabel = dataRowCount == 1 ? "row" : "rows";
                _lblStatus.Text = $"{dataRowCount:N0} {rowLabel} returned.";
            }
        }

        // ── Pagination helpers ──────────────────────────────────────────── //

        private void ShowPagination()
        {
            // Give the pagination row 36px, shrinking the grid row
            _resultsLayout.RowStyles[2] = new RowStyle(SizeType.Absolute, 36);
            // The panel is shown together with the row height change so it appears at full height.
            _pnlPagination.Visible      = true;
            // PerformLayout applies the new row height at once, shrinking the grid row to make
            // room for the bar.
            _resultsLayout.PerformLayout();
            UpdatePaginationButtons();
        }

        /// <summary>
        /// Called before every execution and on errors, so a bar left from an earlier paged result
        /// never stays visible.
        /// </summary>
        private void HidePagination()
        {
            _resultsLayout.RowStyles[2] = new RowStyle(SizeType.Absolute, 0);
            _pnlPagination.Visible      = false;
            _resultsLayout.PerformLayout();
        }

        private void UpdatePaginationButtons()
        {
            // With 3 pages, page 0 enables only Next and page 2 enables only Prev.
            _btnPrevPage.Enabled = _currentPage > 0;
            _btnNextPage.Enabled = _currentPage < _totalPages - 1;
            // Shows the total from the count query next to the 1-based page number.
            _lblPageInfo.Text    = $"Page {_currentPage + 1} of {_totalPages}  ({_totalRows:N0} rows)";
        }

        // Shows the error as a label overlaid on the grid rather than a MessageBox.
        private void ShowResultError(string message)
        {
            // On failure the grid is emptied, the bar hidden and Add to Excel turned off, so no
            // partial result stays on screen with the error.
            _grid.Columns.Clear();
            _grid.Rows.Clear();
            HidePagination();
            _btnAddToExcel.Enabled = false;
            _lblResultError.Text     = message;
            _lblResultError.Visible  = true;
            // BringToFront puts the label above the grid, which shares its cell.
            _lblResultError.BringToFront();
            _lblStatus.Text = "Ready"; // status bar stays clean; detail is in the error label
        }

        private void HideResultError()
        {
            // Acts only when the label is visible; otherwise the grid is already in front.
            if (_lblResultError.Visible)
            {
                _lblResultError.Visible = false;
                _grid.BringToFront();
            }
        }

        // ------------------------------------------------------------------ //
        //  Add to Excel — injects =EX.EXECUTE.SQL.QUERY("dbRef","sql","") into the
        //  active cell.
        // ------------------------------------------------------------------ //

        private void BtnAddToExcel_Click(object sender, EventArgs e)
        {
            // Unlike Execute, this uses the whole editor text rather than the selection or the
            // last statement.
            var dbName = _cmbDatabase.SelectedItem as string;
            // "SELECT 1;;  " becomes "SELECT 1;;" after Trim, then "SELECT 1" once TrimEnd removes
            // every trailing semicolon.
            var sql    = _rtbSql.Text.Trim().TrimEnd(';').Trim();

            // Input problems are reported in message boxes here, not in the status line.
            if (string.IsNullOrWhiteSpace(dbName) || !_dbInfo.TryGetValue(dbName, out var info))
            {
                MessageBox.Show("Select a database first.",
                    "Add to Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(sql))
            {
                MessageBox.Show("Enter a SQL statement first.",
                    "Add to Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Resolves the connection exactly as Execute does, so the formula gets a reference
                // for the same database.
                string dbLocation = info.ServerType == "mysql"
                                    ? info.Location
                                    : new DBPathHelper().GetInDiskDBPath(dbName);

                var dbRefRaw = DataExecuteReference.CreateDatabaseConnectionApi(info.ServerType, dbLocation, 0);
                if (!dbRefRaw.Success || string.IsNullOrEmpty(dbRefRaw.Result))
                {
                    MessageBox.Show("Could not resolve database reference:\n" + dbRefRaw.Error,
                        "Add to Excel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var dbRef = dbRefRaw.Result;

                // Flatten multi-line SQL on one line before escaping.
                string sqlOneLine = Regex.Replace(
                    sql.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '),
                    @" {2,}", " ").Trim();

                // A quote inside a formula string literal is written as two quotes, so a"b becomes
                // a""b.
                string escapedDbRef  = dbRef.Replace("\"", "\"\"");
                string escapedSql    = sqlOneLine.Replace("\"", "\"\"");
                // For a reference R and the SQL SELECT 1, the result is
                // =EX.EXECUTE.SQL.QUERY("R","SELECT 1","").
                string formula       = "=EX.EXECUTE.SQL.QUERY(\"" + escapedDbRef + "\",\"" + escapedSql + "\",\"\")";

                // ExcelDnaUtil.Application is the raw Excel IDispatch — late-bound access
                // to ActiveCell and Formula works without adding a COM reference dependency.
                dynamic xlApp  = ExcelDnaUtil.Application;
                dynamic cell   = xlApp.ActiveCell;

                // A null ActiveCell stops here with a warning and nothing is written.
                if (cell == null)
                {
                    MessageBox.Show("Please click a cell in the Excel worksheet first, then try again.",
                        "Add to Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Try Formula2 first (Excel 365 dynamic arrays); fall back to Formula for
                // older builds.  The cell address is surfaced in the status label
                // so the user can see exactly where it landed.
                try   { cell.Formula2 = formula; }
                catch { cell.Formula  = formula; }

                // Address(false, false) returns the relative form, such as B3, without dollar
                // signs.
                _lblStatus.Text = $"Formula inserted into cell {(string)cell.Address(false, false)}.";
            }
            catch (Exception ex)
            {
                // A failure in COM or the connection is logged and reported in a message box; the
                // status line keeps its previous text.
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(BtnAddToExcel_Click)}: {ex}");
                MessageBox.Show("Could not insert formula:\n" + ex.Message,
                    "Add to Excel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------ //
        //  Database Switch Guard
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Fires after the user picks a new database. If there are unsaved edits,
        /// offer Save / Discard / Cancel before switching. On Cancel, revert the
        /// combo selection to the previous index.
        /// </summary>
        private void CmbDatabase_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex has already changed when this runs, so _previousDbIndex is the only
            // record of the old selection.
            int newIndex = _cmbDatabase.SelectedIndex;

            // Skip the first assignment during form load — _previousDbIndex is -1.
            if (_previousDbIndex == -1)
            {
                _previousDbIndex = newIndex;
                return;
            }

            // Reselecting the current item changes nothing and does not clear the editor.
            if (newIndex == _previousDbIndex) return;

            // A clean editor switches at once; only unsaved edits trigger the three-way prompt.
            if (_isDirty)
            {
                var answer = MessageBox.Show(
                    "You have unsaved changes. Save before switching databases?",
                    "Unsaved Changes",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);

                if (answer == DialogResult.Cancel)
                {
                    // Revert to previous database without re-triggering this handler.
                    _cmbDatabase.SelectedIndexChanged -= CmbDatabase_SelectedIndexChanged;
                    // Restoring the old index while the handler is detached avoids a second
                    // prompt.
                    _cmbDatabase.SelectedIndex         = _previousDbIndex;
                    _cmbDatabase.SelectedIndexChanged += CmbDatabase_SelectedIndexChanged;
                    return;
                }

                if (answer == DialogResult.Yes)
                {
                    // SaveScript leaves _isDirty set when its dialog is cancelled or the write
                    // fails; the check below relies on that to undo the switch.
                    SaveScript(forceDialog: string.IsNullOrEmpty(_currentFilePath));
                    // If user cancelled the save dialog, revert too.
                    if (_isDirty)
                    {
                        // Same detach, restore and reattach sequence as the Cancel branch.
                        _cmbDatabase.SelectedIndexChanged -= CmbDatabase_SelectedIndexChanged;
                        _cmbDatabase.SelectedIndex         = _previousDbIndex;
                        _cmbDatabase.SelectedIndexChanged += CmbDatabase_SelectedIndexChanged;
                        return;
                    }
                }
                // DialogResult.No → discard and continue switching
            }

            // The new index is recorded first, and then the editor is cleared, even when the
            // script was just saved.
            _previousDbIndex = newIndex;
            ClearEditorAndResults();
        }

        private void ClearEditorAndResults()
        {
            // Clear raises TextChanged, which sets _isDirty, so resetting the flag on the next
            // line must come afterwards.
            _rtbSql.Clear();
            _isDirty           = false;
            // Dropping the path means the next save asks for a file name instead of overwriting
            // the previous database's script.
            _currentFilePath   = null;
            _grid.Columns.Clear();
            _grid.Rows.Clear();
            HidePagination();
            HideResultError();
            _btnAddToExcel.Enabled = false;
            _lblStatus.Text    = "Ready";
        }

        // ------------------------------------------------------------------ //
        //  Syntax Highlighting
        // ------------------------------------------------------------------ //

        private void RtbSql_TextChanged(object sender, EventArgs e)
        {
            // Returns before touching _isDirty, so changes made by the highlighter itself never
            // mark the script dirty.
            if (_highlightingInProgress) return;
            _isDirty = true;

            // Re-apply syntax colors on every edit.
            // The _highlightingInProgress guard prevents the side-effects
            // of SqlSyntaxHighlighter.Apply() from triggering infinite recursion here.
            _highlightingInProgress = true;
            // The finally resets the guard even if Apply throws; without it, every later edit
            // would skip highlighting and dirty tracking.
            try
            {
                SqlSyntaxHighlighter.Apply(_rtbSql);
            }
            finally
            {
                _highlightingInProgress = false;
            }
        }

        // ------------------------------------------------------------------ //
        //  Import / Save
        // ------------------------------------------------------------------ //

        private void BtnImport_Click(object sender, EventArgs e)
        {
            // The dialog is disposed when the block ends, whether the user picks a file or
            // cancels.
            using (var dlg = new OpenFileDialog
            {
                Title  = "Import SQL Script",
                Filter = "SQL files (*.sql)|*.sql|All files (*.*)|*.*",
                DefaultExt = "sql"
            })
            {
                // Cancelling leaves the editor, path and dirty flag unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // ReadAllText detects a byte-order mark and otherwise reads UTF-8. Setting
                    // Text raises TextChanged, which marks the editor dirty, so the next line
                    // resets the flag.
                    _rtbSql.Text       = System.IO.File.ReadAllText(dlg.FileName);
                    _isDirty           = false;
                    // Recording the path makes a later Ctrl+S overwrite this file without a
                    // dialog.
                    _currentFilePath   = dlg.FileName;
                    _lblStatus.Text    = $"Imported: {dlg.FileName}";
                }
                catch (Exception ex)
                {
                    NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(BtnImport_Click)}: {ex}");
                    MessageBox.Show("Could not read file:\n" + ex.Message,
                        "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Every caller passes forceDialog as "no path yet", so the dialog appears only for unsaved
        /// scripts.
        /// </summary>
        private void SaveScript(bool forceDialog)
        {
            string path = _currentFilePath;

            if (forceDialog || string.IsNullOrEmpty(path))
            {
                using (var dlg = new SaveFileDialog
                {
                    Title      = "Save SQL Script",
                    Filter     = "SQL files (*.sql)|*.sql|All files (*.*)|*.*",
                    DefaultExt = "sql",
                    FileName   = string.IsNullOrEmpty(path)
                                     ? "query.sql"
                                     : System.IO.Path.GetFileName(path)
                })
                {
                    // A cancelled dialog returns with _isDirty unchanged, which the
                    // database-switch guard treats as "not saved".
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    path = dlg.FileName;
                }
            }

            try
            {
                // Store the raw text so the file looks normal in any text editor.
                System.IO.File.WriteAllText(path, _rtbSql.Text);
                // Path and clean state are updated only after the write succeeds; a failed write
                // keeps the old path and leaves the script dirty.
                _currentFilePath = path;
                _isDirty         = false;
                _lblStatus.Text  = $"Saved: {path}";
            }
            catch (Exception ex)
            {
                // The failure is logged and shown, and the method returns normally, so callers
                // detect it only through _isDirty.
                NativeLogger.Error($"{nameof(SqlIdeForm)}.{nameof(SaveScript)}: {ex}");
                MessageBox.Show("Could not save file:\n" + ex.Message,
                    "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------------ //
        //  Keyboard shortcuts
        // ------------------------------------------------------------------ //

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // keyData includes modifiers, so only F5 with no modifier matches; Shift+F5 goes on to
            // the base handler.
            if (keyData == Keys.F5)
            {
                BtnExecute_Click(this, EventArgs.Empty);
                // Returning true marks the key as handled, so the focused editor does not also
                // process it.
                return true;
            }
            // Requires exactly Ctrl+S; Ctrl+Shift+S does not match.
            if (keyData == (Keys.S | Keys.Control))
            {
                SaveScript(string.IsNullOrEmpty(_currentFilePath));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // When the user closes the form, hide it instead so the same instance
        // can be shown again. Other close reasons are left alone.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into Hide; closes for any other reason proceed normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------ //
        //  LineNumberRichTextBox — intercepts scroll messages
        // ------------------------------------------------------------------ //

        private sealed class LineNumberRichTextBox : RichTextBox
        {
            /// <summary>
            /// Raised for messages that may move the view; the gutter subscribes to it and
            /// repaints.
            /// </summary>
            public event EventHandler ScrollChanged;

            protected override void WndProc(ref Message m)
            {
                // The base handler runs first, so the scroll position has already changed when
                // listeners repaint.
                base.WndProc(ref m);
                // WM_VSCROLL / WM_MOUSEWHEEL / WM_KEYDOWN can cause the scroll position to change
                const int WM_VSCROLL     = 0x0115;
                const int WM_MOUSEWHEEL  = 0x020A;
                const int WM_KEYDOWN     = 0x0100;
                // Key presses are included because arrow and page keys can scroll the view without
                // a scroll message.
                if (m.Msg == WM_VSCROLL || m.Msg == WM_MOUSEWHEEL || m.Msg == WM_KEYDOWN)
                    ScrollChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // ------------------------------------------------------------------ //
        //  LineNumberPanel
        // ------------------------------------------------------------------ //

        private sealed class LineNumberPanel : Panel
        {
            /// <summary>
            /// Only read during painting, to find which lines are visible and where each one sits.
            /// </summary>
            private readonly RichTextBox _rtb;

            public LineNumberPanel(RichTextBox rtb)
            {
                _rtb = rtb;
                // Double buffering reduces flicker, because the gutter repaints on every
                // keystroke, scroll and caret move.
                DoubleBuffered  = true;
                Dock            = DockStyle.Left;
                // Fixed at 52 px; the numbers are right-aligned inside this width.
                Width           = 52;
                BackColor       = Color.FromArgb(245, 246, 250);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // An empty editor has no lines, and painting stops before the separator, so
                // nothing but the background is drawn.
                int lineCount = _rtb.Lines.Length;
                if (lineCount == 0) return;

                var g         = e.Graphics;
                // The numbers use the editor's font family and size, so they match the line height
                // of the text beside them.
                using (var numFont      = new Font(_rtb.Font.FontFamily, _rtb.Font.Size))
                using (var normalBrush  = new SolidBrush(Color.FromArgb(160, 160, 160)))
                using (var currentBrush = new SolidBrush(Color.FromArgb(41, 128, 185)))
                {
                    // The line that holds the caret is drawn with the highlight brush.
                    int cursorLine = _rtb.GetLineFromCharIndex(_rtb.SelectionStart);
                    // The characters at the top-left and bottom-left points of the editor mark the
                    // first and last visible lines.
                    int firstIdx   = _rtb.GetCharIndexFromPosition(new Point(1, 1));
                    int firstLine  = _rtb.GetLineFromCharIndex(firstIdx);
                    int lastIdx    = _rtb.GetCharIndexFromPosition(new Point(1, Math.Max(1, _rtb.Height - 1)));
                    int lastLine   = _rtb.GetLineFromCharIndex(lastIdx);

                    for (int i = firstLine; i <= Math.Min(lastLine + 1, lineCount - 1); i++)
                    {
                        int charIdx = _rtb.GetFirstCharIndexFromLine(i);
                        // A negative index means the line has no first character, so it is
                        // skipped.
                        if (charIdx < 0) continue;

                        Point p    = _rtb.GetPositionFromCharIndex(charIdx);
                        string num = (i + 1).ToString();
                        var size   = g.MeasureString(num, numFont);
                        // Right-aligned with a 6 px margin: a number 20 px wide in the 52 px
                        // gutter starts at x = 26.
                        float x    = Width - size.Width - 6f;
                        // Centers the number vertically within the editor's line height, starting
                        // from the line's y position.
                        float y    = p.Y + (_rtb.Font.Height - size.Height) / 2f;

                        Brush brush = (i == cursorLine) ? currentBrush : normalBrush;
                        g.DrawString(num, numFont, brush, x, y);
                    }
                }

                // Separator line on the right edge
                using (var pen = new Pen(Color.FromArgb(210, 210, 210)))
                    e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
            }
        }
    }
}
