/*
 * Shows one database table or view in a modal, paged grid that reads through native query calls,
 * with an optional filter row that turns typed cell text into a SQL WHERE clause. The Load event
 * runs a COUNT query to size the pages and then fetches the first page. The native result is a
 * row-major array of UTF-8 string pointers whose first row holds the column headers. The grid
 * columns and the matching filter grid are built once, on the first page that returns data; later
 * page loads, filter applies and clears only replace rows. Applying or clearing a filter rewrites
 * the shared WHERE clause and reruns both queries, and quoting switches between MySQL and other
 * engines based on the engine name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// Modal preview dialog for a single table or view. Displays the full dataset
    /// with pagination (PageSize rows per page) and a collapsible per-column filter
    /// row. Filter conditions are built natively for each database engine:
    ///   - Plain text → LIKE / ILIKE '%value%' on the column cast to text
    ///   - >, >=, <, <= followed by a number → native SQL numeric comparisons
    ///   - =, <> or != → comparison against the value as text; = with * or ? → pattern match
    ///   - The filter row starts collapsed; the Filter button shows/hides it.
    ///   - When the filter row is hidden and a filter had been applied, it is cleared.
    /// </summary>
    public class TablePreviewDialog : Form
    {
        /// <summary>
        /// Rows fetched per LIMIT/OFFSET query, and also the divisor for the page count.
        /// </summary>
        private const int PageSize = 1000;

        /// <summary>
        /// Native database handle passed to every DataExecuteReference query; the dialog only reads
        /// through it and never closes it.
        /// </summary>
        private readonly IntPtr _dbHandle;
        private readonly string _tableName;
        /// <summary>
        /// Engine name that picks quoting, LIKE vs ILIKE and the cast syntax; the constructor turns
        /// null into an empty string, so IsMySql never sees null.
        /// </summary>
        private readonly string _engine;

        private DataGridView _grid;
        private DataGridView _filterGrid;
        private Panel        _filterRowPanel;
        private Button       _btnApplyFilter;
        private Label        _lblStatus;
        private TableLayoutPanel _contentLayout;
        private Panel        _pnlPagination;
        private Button       _btnPrevPage;
        private Button       _btnNextPage;
        private Label        _lblPageInfo;
        private Button       _btnFilter;

        /// <summary>
        /// Zero-based page index; the label shows it as _currentPage + 1.
        /// </summary>
        private int _currentPage = 0;
        private long _totalRows = 0;
        /// <summary>
        /// At least 1, even for an empty result, so the NavigateToPage bounds check and the "Page x
        /// of y" label stay defined.
        /// </summary>
        private int _totalPages = 1;
        private bool _isFiltered = false;
        /// <summary>
        /// Filter conditions joined with AND, without the WHERE keyword; empty means unfiltered.
        /// RunCountQuery and LoadPage both read it, so the count and the pages describe the same
        /// row set.
        /// </summary>
        private string _whereClause = string.Empty;

        public TablePreviewDialog(IntPtr dbHandle, string tableName, string engine)
        {
            _dbHandle  = dbHandle;
            _tableName = tableName;
            _engine    = engine ?? string.Empty;

            // Only builds controls; no query runs until the Load event fires.
            BuildUI();
        }

        private void BuildUI()
        {
            this.Text          = "Preview  ·  " + _tableName;
            this.StartPosition = FormStartPosition.CenterParent;
            this.WindowState   = FormWindowState.Maximized;
            this.MinimumSize   = new Size(600, 380);
            this.Font          = new Font("Segoe UI", 9f);
            this.BackColor     = Color.White;

            // Top strip holding the title, the Filter toggle and Apply, in columns of auto width,
            // 150 px, 150 px and the remaining width.
            var filterButtonPanel = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 60,
                RowCount    = 1,
                ColumnCount = 4,
                BackColor   = Color.White,
                Padding     = new Padding(0),
                Margin      = new Padding(0)
            };
            filterButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            filterButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            filterButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var lblTitle = new Label
            {
                Text      = _tableName,
                AutoSize  = true,
                Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(12, 0, 12, 0),
                Anchor    = AnchorStyles.Left
            };

            _btnFilter = new Button
            {
                Text      = "⛛ Filter",
                Width     = 120,
                Height    = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(245, 245, 245),
                ForeColor = Color.FromArgb(52, 73, 94),
                Cursor    = Cursors.Hand,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Anchor    = AnchorStyles.None
            };
            _btnFilter.FlatAppearance.BorderColor = Color.FromArgb(52, 73, 94);
            _btnFilter.Click += ToggleFilter;

            filterButtonPanel.Controls.Add(lblTitle, 0, 0);
            filterButtonPanel.Controls.Add(_btnFilter, 1, 0);

            // Read-only data grid; LoadPage adds its columns on the first non-empty fetch, and its
            // width and scroll events keep the filter grid aligned.
            _grid = new DataGridView
            {
                Dock                            = DockStyle.Fill,
                ReadOnly                        = true,
                AllowUserToAddRows              = false,
                AllowUserToDeleteRows           = false,
                AllowUserToResizeRows            = false,
                AutoSizeColumnsMode             = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode                   = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor                 = Color.White,
                BorderStyle                     = BorderStyle.None,
                RowHeadersVisible               = false,
                ColumnHeadersHeightSizeMode     = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            _grid.ColumnHeadersDefaultCellStyle.Font       = new Font("Segoe UI", 9f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.BackColor  = Color.FromArgb(52, 73, 94);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor  = Color.White;
            _grid.EnableHeadersVisualStyles                = false;
            _grid.DefaultCellStyle.SelectionBackColor      = Color.FromArgb(52, 152, 219);
            _grid.DefaultCellStyle.SelectionForeColor      = Color.White;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(245, 248, 250);
            _grid.ColumnWidthChanged += OnGridColumnWidthChanged;
            _grid.Scroll += OnGridScroll;

            // Editable one-row grid whose cells hold the filter text for each column; its scroll
            // bars are off because OnGridScroll drives its horizontal offset from the main grid.
            _filterGrid = new DataGridView
            {
                Dock                        = DockStyle.Fill,
                ReadOnly                    = false,
                AllowUserToAddRows          = false,
                AllowUserToDeleteRows       = false,
                AllowUserToResizeRows       = false,
                ColumnHeadersVisible        = true,
                RowHeadersVisible           = false,
                BorderStyle                 = BorderStyle.None,
                ScrollBars                  = ScrollBars.None,
                BackgroundColor             = Color.FromArgb(255, 251, 224),
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            _filterGrid.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
            _filterGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(52, 73, 94);
            _filterGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _filterGrid.EnableHeadersVisualStyles               = false;
            _filterGrid.DefaultCellStyle.BackColor              = Color.FromArgb(255, 251, 224);
            _filterGrid.DefaultCellStyle.Font                   = new Font("Segoe UI", 8.5f);
            _filterGrid.DefaultCellStyle.ForeColor              = Color.FromArgb(44, 62, 80);
            // The 50 px row height is also added to the header height when ToggleFilter sizes the
            // filter strip.
            _filterGrid.RowTemplate.Height                      = 50;
            _filterGrid.KeyDown += FilterGrid_KeyDown;
            // The editing-control hook makes Enter and Escape work while a cell is being typed in,
            // not only while the grid itself has focus.
            _filterGrid.EditingControlShowing += FilterGrid_EditingControlShowing;

            _btnApplyFilter = new Button
            {
                Text      = "▶ Apply",
                Width     = 140,
                Height    = 30,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                Cursor    = Cursors.Hand,
                Anchor    = AnchorStyles.None
            };
            _btnApplyFilter.FlatAppearance.BorderSize = 0;
            _btnApplyFilter.Click += (s, e) => ApplyFilter();
            filterButtonPanel.Controls.Add(_btnApplyFilter, 2, 0);

            // Starts hidden in a zero-height layout row; ToggleFilter sizes and shows it.
            _filterRowPanel = new Panel
            {
                Dock    = DockStyle.Fill,
                Visible = false
            };
            _filterRowPanel.Controls.Add(_filterGrid);

            _lblStatus = new Label
            {
                Text      = "Loading…",
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font      = new Font("Segoe UI", 10f),
                ForeColor = Color.Gray,
                Visible   = false
            };

            // Grid and status label share this panel and are both docked Fill; ShowStatusMessage
            // and LoadPage toggle which one is visible.
            var gridPanel = new Panel { Dock = DockStyle.Fill };
            gridPanel.Controls.Add(_grid);
            gridPanel.Controls.Add(_lblStatus);

            // Stays hidden until ShowPagination gives layout row 2 a height of 36 px.
            _pnlPagination = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 246, 250),
                Visible   = false
            };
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
            // NavigateToPage rejects out-of-range targets, so this click cannot move before page
            // 0.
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
            _btnNextPage.Click += (s, e) => NavigateToPage(_currentPage + 1);

            _pnlPagination.Controls.AddRange(new Control[] { _btnPrevPage, _lblPageInfo, _btnNextPage });

            // Three rows: the filter strip (0 px until toggled), the grid (all remaining height)
            // and the pagination bar (0 px until needed). Other methods replace RowStyles[0] and
            // RowStyles[2] by index, so this order must stay.
            _contentLayout = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                RowCount    = 3,
                ColumnCount = 1,
                Padding     = new Padding(0)
            };
            _contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            _contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            _contentLayout.Controls.Add(_filterRowPanel, 0, 0);
            _contentLayout.Controls.Add(gridPanel, 0, 1);
            _contentLayout.Controls.Add(_pnlPagination, 0, 2);

            // The Fill layout is added before the Top-docked header panel so the header claims its
            // strip and the layout fills only what is left.
            this.Controls.Add(_contentLayout);
            this.Controls.Add(filterButtonPanel);
            // The first queries run on Load, after the constructor has returned and while the form
            // is being shown.
            Load += (s, e) => LoadPreview();
        }

        // -------------------------------------------------------------------------
        // Data loading
        // -------------------------------------------------------------------------

        private void LoadPreview()
        {
            // Only the initial load is wrapped here; any exception becomes a status message and a
            // log entry instead of escaping the Load handler.
            try
            {
                _totalRows = RunCountQuery();
                _currentPage = 0;
                // Ceiling division: 2,500 rows gives ceil(2.5) = 3 pages, while 1,000 or fewer
                // rows, including 0, gives 1 page.
                _totalPages = _totalRows > PageSize ? (int)Math.Ceiling((double)_totalRows / PageSize) : 1;
                LoadPage(0);
            }
            catch (Exception ex)
            {
                ShowStatusMessage("Error: " + ex.Message);
                NativeLogger.Error($"{nameof(TablePreviewDialog)}.{nameof(LoadPreview)}: {ex}");
            }
        }

        /// <summary>
        /// Returns the row count under the current _whereClause, or 0 on a native error, a missing
        /// result or any exception, so callers treat a failed count like an empty result.
        /// </summary>
        private long RunCountQuery()
        {
            try
            {
                string table = QuoteIdentifier(_tableName);
                string countSql = string.IsNullOrEmpty(_whereClause)
                    ? $"SELECT COUNT(*) FROM {table}"
                    : $"SELECT COUNT(*) FROM {table} WHERE {_whereClause}";

                int rc = DataExecuteReference.get_table_data_api(
                    _dbHandle, countSql, out IntPtr pTable, out int rows, out int cols, out IntPtr pErr);

                // A usable result needs the header row plus one value row, so fewer than 2 rows
                // means there is no count to read.
                if (rc != 0 || pTable == IntPtr.Zero || rows < 2)
                {
                    if (pErr != IntPtr.Zero)
                        DataExecuteReference.free_string(pErr);
                    return 0;
                }

                // The native table is rows × cols pointers in row-major order; copying them out
                // lets each cell be read by index before the native memory is freed.
                IntPtr[] arr = new IntPtr[rows * cols];
                Marshal.Copy(pTable, arr, 0, arr.Length);
                // arr[cols] is row 1, column 0: the first value after the header row, which is the
                // COUNT(*) result. A null cell reads as "0".
                string val = obdanor.addin.Interop.NativeString.Utf8(arr[cols])
                             ?? "0";

                DataExecuteReference.free_table(pTable, rows, cols);

                // Text that is not a number yields 0 instead of throwing.
                return long.TryParse(val, out long count) ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Fetches one page under the current filter and appends its rows to the grid; on a native
        /// error or an empty result it shows a status message and returns without adding rows.
        /// </summary>
        private void LoadPage(int page)
        {
            string table = QuoteIdentifier(_tableName);
            // The offset is computed in long: page 2 gives OFFSET 2000.
            long offset = (long)page * PageSize;

            // Uses the same table and WHERE clause as RunCountQuery, so the page count and the
            // page contents agree.
            string sql = string.IsNullOrEmpty(_whereClause)
                ? $"SELECT * FROM {table} LIMIT {PageSize} OFFSET {offset}"
                : $"SELECT * FROM {table} WHERE {_whereClause} LIMIT {PageSize} OFFSET {offset}";

            int getRc = DataExecuteReference.get_table_data_api(
                _dbHandle, sql, out IntPtr pTable, out int rows, out int cols, out IntPtr pErr);

            if (getRc != 0)
            {
                string err = pErr != IntPtr.Zero
                    ? obdanor.addin.Interop.NativeString.Utf8(pErr)
                      ?? "Unknown error"
                    : "Unknown error";
                if (pErr != IntPtr.Zero)
                    DataExecuteReference.free_string(pErr);
                ShowStatusMessage("Could not load data: " + err);
                return;
            }

            // A lone header row (rows == 1) means no matching rows; the table is freed before the
            // message because none of its data is used.
            if (pTable == IntPtr.Zero || rows <= 1)
            {
                if (pTable != IntPtr.Zero)
                    DataExecuteReference.free_table(pTable, rows, cols);
                ShowStatusMessage(_isFiltered ? "No rows match the filter." : "Table is empty.");
                return;
            }

            _lblStatus.Visible = false;
            _grid.Visible      = true;

            IntPtr[] arr = new IntPtr[rows * cols];
            Marshal.Copy(pTable, arr, 0, arr.Length);

            // Columns exist only after the first successful fetch, so an empty column set marks
            // the first load. Later loads keep the columns and only replace the rows.
            bool firstLoad = (_grid.Columns.Count == 0);
            if (firstLoad)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Row 0 of the result holds the column names, and a null name falls back to
                    // col0, col1 and so on. ApplyFilter later uses this header text as the column
                    // name in SQL.
                    string header = obdanor.addin.Interop.NativeString.Utf8(arr[c])
                                    ?? $"col{c}";
                    _grid.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        HeaderText     = header,
                        SortMode       = DataGridViewColumnSortMode.NotSortable
                    });
                }
            }
            else
            {
                _grid.Rows.Clear();
            }

            // Starts at 1 to skip the header row. arr[r * cols + c] addresses row r, column c;
            // with 3 columns, row 2 column 1 is index 7. Null cells show as empty strings.
            for (int r = 1; r < rows; r++)
            {
                var cells = new string[cols];
                for (int c = 0; c < cols; c++)
                    cells[c] = obdanor.addin.Interop.NativeString.Utf8(arr[r * cols + c])
                               ?? "";
                _grid.Rows.Add(cells);
            }

            // Native memory is released only after every string has been copied into the grid; an
            // exception from the free is swallowed.
            try { DataExecuteReference.free_table(pTable, rows, cols); } catch { }

            if (firstLoad)
            {
                // Columns are sized to their content once, and then BuildFilterGrid copies those
                // widths, so the filter grid exists only after a page with data has loaded.
                _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                BuildFilterGrid();
            }

            // The pagination bar is shown only when the count spans more than one page.
            if (_totalPages > 1)
                ShowPagination();
            else
                HidePagination();
        }

        // -------------------------------------------------------------------------
        // Pagination
        // -------------------------------------------------------------------------

        private void NavigateToPage(int page)
        {
            // Requests such as Prev on page 0 or Next on the last page are ignored and leave all
            // state unchanged.
            if (page < 0 || page >= _totalPages) return;
            _currentPage = page;
            LoadPage(page);
            UpdatePaginationButtons();
        }

        private void ShowPagination()
        {
            // Gives the pagination row a fixed 36 px; HidePagination sets it back to 0.
            _contentLayout.RowStyles[2] = new RowStyle(SizeType.Absolute, 36);
            _pnlPagination.Visible = true;
            // Forces the layout to be recomputed after the row style object is replaced.
            _contentLayout.PerformLayout();
            UpdatePaginationButtons();
        }

        private void HidePagination()
        {
            _contentLayout.RowStyles[2] = new RowStyle(SizeType.Absolute, 0);
            _pnlPagination.Visible      = false;
            _contentLayout.PerformLayout();
        }

        private void UpdatePaginationButtons()
        {
            // With 3 pages, index 2 disables Next (2 < 2 is false) and index 0 disables Prev.
            _btnPrevPage.Enabled = _currentPage > 0;
            _btnNextPage.Enabled = _currentPage < _totalPages - 1;

            // Shows a one-based page number and the total from the last count, e.g. "Page 1 of 3
            // (2,500 rows)".
            _lblPageInfo.Text  = $"Page {_currentPage + 1} of {_totalPages}  ({_totalRows:N0} rows)";
        }

        // -------------------------------------------------------------------------
        // Filter row
        // -------------------------------------------------------------------------

        private void BuildFilterGrid()
        {
            // Mirrors the main grid column by column, by index and header text, and adds one empty
            // row for input; ApplyFilter and the width and scroll syncing rely on this index
            // match.
            _filterGrid.Columns.Clear();
            _filterGrid.Rows.Clear();

            foreach (DataGridViewColumn col in _grid.Columns)
            {
                var filterCol = new DataGridViewTextBoxColumn
                {
                    HeaderText     = col.HeaderText,
                    Width          = col.Width,
                    SortMode       = DataGridViewColumnSortMode.NotSortable,
                    ToolTipText    = "Filter by " + col.HeaderText + " (press Enter to apply)"
                };
                filterCol.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 224);
                _filterGrid.Columns.Add(filterCol);
            }

            _filterGrid.Rows.Add();
            if (_filterGrid.Rows.Count > 0)
                _filterGrid.Rows[0].Height = 50;
        }

        /// <summary>
        /// Showing the filter hides the main grid's headers because the filter grid's own headers
        /// take their place directly above the data; column widths are copied first so the columns
        /// line up.
        /// </summary>
        private void ToggleFilter(object sender, EventArgs e)
        {
            bool show = !_filterRowPanel.Visible;
            _grid.ColumnHeadersVisible = !show;
            if (show)
            {
                for (int i = 0; i < _grid.Columns.Count && i < _filterGrid.Columns.Count; i++)
                    _filterGrid.Columns[i].Width = _grid.Columns[i].Width;
            }
            // Strip height is the main header height (26 if it is still 0) plus the 50 px filter
            // row plus 2, e.g. 26 + 50 + 2 = 78.
            int headerH = (_grid.ColumnHeadersHeight > 0 ? _grid.ColumnHeadersHeight : 26)
                          + _filterGrid.RowTemplate.Height + 2;
            _contentLayout.RowStyles[0] = new RowStyle(SizeType.Absolute, show ? headerH : 0);
            _filterRowPanel.Visible     = show;
            _contentLayout.PerformLayout();

            _btnFilter.BackColor       = show ? Color.FromArgb(52, 152, 219) : Color.FromArgb(245, 245, 245);
            _btnFilter.ForeColor       = show ? Color.White : Color.FromArgb(52, 73, 94);
            _btnFilter.FlatAppearance.BorderColor = show ? Color.FromArgb(41, 128, 185) : Color.FromArgb(52, 73, 94);

            // On show, focus goes to the first filter cell in edit mode so typing can start at
            // once; hiding the row while a filter is active clears it and reloads.
            if (show && _filterGrid.Rows.Count > 0 && _filterGrid.Columns.Count > 0)
            {
                _filterGrid.CurrentCell = _filterGrid.Rows[0].Cells[0];
                _filterGrid.BeginEdit(false);
            }
            else if (!show && _isFiltered)
            {
                // Filter row is hidden — clear any active filter
                ClearFilter();
            }
        }

        /// <summary>
        /// Enter applies the filter and Escape clears it; SuppressKeyPress keeps Enter from also
        /// moving the current cell down.
        /// </summary>
        private void FilterGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ApplyFilter();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                ClearFilter();
            }
        }

        private void FilterGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Wire up key events on the editing text box so Enter / Escape work while editing
            e.Control.KeyDown -= FilterEditControl_KeyDown;
            // Removing the handler first keeps exactly one attached when the grid shows the same
            // editing control again.
            e.Control.KeyDown += FilterEditControl_KeyDown;
        }

        /// <summary>
        /// Same key handling as FilterGrid_KeyDown, for keys that reach the text box while a cell
        /// is being edited.
        /// </summary>
        private void FilterEditControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ApplyFilter();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                ClearFilter();
            }
        }

        private void ApplyFilter()
        {
            // Commits a cell that is still being edited so its typed text is in Value before the
            // cells are read.
            if (_filterGrid.IsCurrentCellInEditMode)
                _filterGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);

            var conditions = new System.Collections.Generic.List<string>();

            if (_filterGrid.Rows.Count > 0)
            {
                for (int c = 0; c < _filterGrid.Columns.Count; c++)
                {
                    // Cells holding only whitespace count as empty and add no condition.
                    string val = _filterGrid.Rows[0].Cells[c].Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;

                    string colName = _filterGrid.Columns[c].HeaderText;
                    conditions.Add(BuildFilterCondition(colName, val));
                }
            }

            // Conditions are ANDed: "Age" set to ">= 30" and "Name" set to "bob" give
            // TRY_CAST("Age" AS DOUBLE) >= 30 AND CAST("Name" AS VARCHAR) ILIKE '%bob%' on a
            // non-MySQL engine.
            _whereClause = conditions.Count > 0 ? string.Join(" AND ", conditions) : string.Empty;
            _isFiltered  = conditions.Count > 0;

            // Any filter change goes back to page 1 with a fresh count, because the old page count
            // no longer applies.
            ReloadFromFirstPage();
        }

        /// <summary>
        /// Empties every filter cell and reloads without a filter; the reload happens even when no
        /// filter was active.
        /// </summary>
        private void ClearFilter()
        {
            if (_filterGrid.Rows.Count > 0)
                foreach (DataGridViewCell cell in _filterGrid.Rows[0].Cells)
                    cell.Value = string.Empty;

            _whereClause = string.Empty;
            _isFiltered  = false;

            ReloadFromFirstPage();
        }

        /// <summary>
        /// Builds a SQL condition for the given column (identified by its display name)
        /// and user-entered filter text. Text without a prefix is matched with LIKE (MySQL)
        /// or ILIKE (other engines) with wildcards. The prefixes >, >=, <, <= followed by a
        /// number give numeric comparisons; = with * or ? gives a pattern match; any other
        /// prefixed value is compared as text.
        /// </summary>
        private string BuildFilterCondition(string colName, string value)
        {
            string quotedCol = QuoteIdentifier(colName);
            // MySQL gets LIKE and CAST AS CHAR; other engines get ILIKE and CAST AS VARCHAR.
            string like = IsMySql ? "LIKE" : "ILIKE";
            string text = IsMySql ? "CHAR" : "VARCHAR";

            string trimmed = value.Trim();

            // Check for comparison prefixes: >=, <=, !=, <>, >, <, =
            string? prefix = null;
            string operand = trimmed;

            // Two-character operators are tested before their one-character prefixes so ">=5" is
            // not read as ">" with operand "=5"; "!=" becomes "<>".
            if (trimmed.StartsWith(">="))      { prefix = ">=";  operand = trimmed.Substring(2).Trim(); }
            else if (trimmed.StartsWith("<="))  { prefix = "<=";  operand = trimmed.Substring(2).Trim(); }
            else if (trimmed.StartsWith("<>"))  { prefix = "<>";  operand = trimmed.Substring(2).Trim(); }
            else if (trimmed.StartsWith("!="))  { prefix = "<>";  operand = trimmed.Substring(2).Trim(); }
            else if (trimmed.StartsWith(">"))   { prefix = ">";   operand = trimmed.Substring(1).Trim(); }
            else if (trimmed.StartsWith("<"))   { prefix = "<";   operand = trimmed.Substring(1).Trim(); }
            else if (trimmed.StartsWith("="))   { prefix = "=";   operand = trimmed.Substring(1).Trim(); }

            // If no prefix, treat the whole thing as a text search
            if (prefix == null)
            {
                // The whole input becomes a contains-search, so "bob" turns into CAST(col AS
                // VARCHAR) ILIKE '%bob%'.
                string escaped = EscapeLiteral(trimmed);
                return $"CAST({quotedCol} AS {text}) {like} '%{escaped}%'";
            }

            // "=ab*" becomes LIKE 'ab%' and "=a?c" becomes LIKE 'a_c'; quotes are escaped before
            // the wildcards are substituted.
            if (prefix == "=" && (operand.Contains("*") || operand.Contains("?")))
            {
                // Wildcard equality → convert to LIKE
                string pattern = EscapeLiteral(operand).Replace("*", "%").Replace("?", "_");
                return $"CAST({quotedCol} AS {text}) {like} '{pattern}'";
            }

            // Try parsing as number for numeric comparison
            if (double.TryParse(operand, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double numVal)
                && prefix != "=" && prefix != "<>")
            {
                // Numeric comparison — only when prefix is a genuine comparison operator
                string colExpr = IsMySql ? quotedCol : $"TRY_CAST({quotedCol} AS DOUBLE)";
                // Non-MySQL engines wrap the column in TRY_CAST, so text that is not a number
                // gives NULL and the row is left out; MySQL compares the column directly. "> 2.5"
                // becomes TRY_CAST("Price" AS DOUBLE) > 2.5. "=5", "<>5" and operands that are not
                // numbers fall through to the text comparison, e.g. "Price" = '5'.
                return $"{colExpr} {prefix} {numVal.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            }

            // Fallback: compare against the value as a text literal
            return $"{quotedCol} {prefix} '{EscapeLiteral(operand)}'";
        }

        /// <summary>
        /// Backticks for MySQL and double quotes otherwise, with embedded quote characters doubled:
        /// a"b becomes "a""b", and a`b becomes `a``b` on MySQL.
        /// </summary>
        private string QuoteIdentifier(string name)
        {
            string q = IsMySql ? "`" : "\"";
            return q + (name ?? string.Empty).Replace(q, q + q) + q;
        }

        private string EscapeLiteral(string value)
        {
            // MySQL treats a backslash as an escape in string literals by default, so it is
            // doubled there. Single quotes are doubled for every engine, so O'Brien becomes
            // O''Brien.
            string s = IsMySql ? value.Replace("\\", "\\\\") : value;
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Keeps the grid's columns and the filter grid, clears the rows, then repeats the count
        /// and page math of LoadPreview for the current WHERE clause.
        /// </summary>
        private void ReloadFromFirstPage()
        {
            _grid.Rows.Clear();
            _totalRows  = RunCountQuery();
            _currentPage = 0;
            _totalPages  = _totalRows > PageSize ? (int)Math.Ceiling((double)_totalRows / PageSize) : 1;
            LoadPage(0);
        }

        private void OnGridColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            // Matches columns by index because BuildFilterGrid gives both grids the same order;
            // the null check covers events raised before _filterGrid is assigned.
            int idx = e.Column.Index;
            if (_filterGrid != null && idx < _filterGrid.Columns.Count)
                _filterGrid.Columns[idx].Width = e.Column.Width;
        }

        private void OnGridScroll(object sender, ScrollEventArgs e)
        {
            // Only horizontal scrolling is mirrored, and only while the filter row is shown; any
            // exception from setting the offset is swallowed.
            if (_filterRowPanel.Visible && e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
            {
                try { _filterGrid.HorizontalScrollingOffset = _grid.HorizontalScrollingOffset; }
                catch { }
            }
        }

        /// <summary>
        /// Case-insensitive match on "mysql"; every other engine name, including an empty one,
        /// takes the double-quote, ILIKE and TRY_CAST path.
        /// </summary>
        private bool IsMySql =>
            _engine.Equals("mysql", StringComparison.OrdinalIgnoreCase);

        private void ShowStatusMessage(string message)
        {
            // Swaps the grid for the status label and removes the pagination bar, so an error or
            // an empty result leaves no page controls showing.
            _grid.Visible      = false;
            _lblStatus.Text    = message;
            _lblStatus.Visible = true;
            HidePagination();
        }
    }
}
