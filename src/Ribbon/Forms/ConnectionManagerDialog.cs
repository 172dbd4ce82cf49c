/*
 * Shows the MySQL entries of the catalog's connections table in a list, lets the user edit one in
 * a form, and writes changes back as an upsert or a delete. The constructor builds the controls
 * and then fills the list. Picking a list item parses its stored user:password@host:port string
 * into the text boxes. Save and Delete each open their own catalog session, run one SQL statement,
 * then reload the list. _connectionMap is rebuilt on every load and is the only place the
 * selection handler reads connection strings from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using obdanor.addin.Helpers;
using obdanor.addin.Interop;
using obdanor.addin.Logging;

namespace obdanor.addin.Ribbon.Forms
{
    /// <summary>
    /// Modal dialog for managing stored database connections (CRUD).
    /// Supports New, View/Edit, and Delete operations on any MySQL
    /// connection stored in the <c>connections</c> table.
    /// </summary>
    public class ConnectionManagerDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Assigned in BuildUI, which the constructor runs before any handler or LoadConnections
        /// can touch them.
        /// </summary>
        private ListBox _listConnections = null!;
        private TextBox _txtName    = null!;
        private TextBox _txtHost    = null!;
        private TextBox _txtPort    = null!;
        private TextBox _txtUser    = null!;
        private TextBox _txtPassword = null!;
        private Button _btnSave   = null!;
        private Button _btnDelete = null!;
        private Button _btnNew    = null!;
        private Button _btnClose  = null!;
        private Label  _lblStatus = null!;

        // Stored connection_name → connection_string for every listed item
        private readonly Dictionary<string, string> _connectionMap = new Dictionary<string, string>();

        /// <summary>
        /// BuildUI must come first, because LoadConnections writes into _listConnections and
        /// _lblStatus.
        /// </summary>
        public ConnectionManagerDialog()
        {
            BuildUI();
            LoadConnections();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            // Form: slightly larger, clean border for native-like feel
            this.Text = "Manage Connections";
            // A fixed border with no maximize or minimize box keeps the window at the 1200x840
            // size set below.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1200, 840);
            this.Font = new Font("Segoe UI", 9F);
            this.BackColor = Color.White;

            var split = new SplitContainer { Dock = DockStyle.Fill, IsSplitterFixed = true, BorderStyle = BorderStyle.None };
            // These sizes are set on Load, once the docked split container has the form's full
            // width; at its initial small size, minimum sizes of 300 and 380 plus a distance of
            // 300 would not fit.
            Load += (s, e) => { split.Panel1MinSize = 300; split.Panel2MinSize = 380; split.SplitterDistance = 300; };

            // ── Left panel: connection list ────────────────────────────────────
            var leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(16,16,8,16),
                BackColor = Color.FromArgb(245,247,250)
            };
            // Three rows: a 50px caption, the list filling the remaining height, and a 50px button
            // row.
            leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,50F));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,50F));

            leftPanel.Controls.Add(new Label
            {
                Text = "SAVED CONNECTIONS",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(127,140,141),
                TextAlign = ContentAlignment.BottomLeft
            }, 0,0);

            // Each item is a connection name string, which is also the key into _connectionMap.
            _listConnections = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(245,247,250),
                SelectionMode = SelectionMode.One
            };
            // Selecting an item copies its parsed values into the right-hand fields.
            _listConnections.SelectedIndexChanged += ListConnections_SelectedIndexChanged;
            leftPanel.Controls.Add(_listConnections, 0,1);

            _btnNew = new Button
            {
                Text = "+ New Connection",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(52,152,219),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0,4,0,0)
            };
            // A zero border width gives the flat button no outline, leaving only the blue fill.
            _btnNew.FlatAppearance.BorderSize = 0;
            _btnNew.Click += BtnNew_Click;
            leftPanel.Controls.Add(_btnNew, 0,2);

            split.Panel1.Controls.Add(leftPanel);

            // ── Right panel: details form ──────────────────────────────────────
            var rightPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 13,
                ColumnCount = 1,
                Padding = new Padding(28,16,28,16),
                BackColor = Color.White
            };
            rightPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));

            // Header
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,44F));
            // Separator
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,12F));

            // rows: 2=label, 3=input, 4=label, 5=input, 6=label(port), 7=input,
            //       8=label, 9=input, 10=label, 11=input, 12=buttons
            for (int i = 0; i<10; i++)
                rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            // Two fixed rows plus ten 40px rows plus this fill row give the 13 rows declared in
            // RowCount; row 12, which holds the buttons, takes the leftover height.
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Title
            rightPanel.Controls.Add(new Label
            {
                Text = "Connection Details",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44,62,80),
                TextAlign = ContentAlignment.MiddleLeft
            }, 0,0);

            // An empty panel fills row 1 and acts as a 12px spacer under the title.
            rightPanel.Controls.Add(new Panel { Dock=DockStyle.Fill }, 0,1);

            rightPanel.Controls.Add(MakeFieldLabel("Connection Name"), 0,2);
            _txtName = MakeInput();
            rightPanel.Controls.Add(_txtName, 0,3);

            rightPanel.Controls.Add(MakeFieldLabel("Host"), 0,4);
            // The same host and port defaults are restored by BtnNew_Click, and
            // TryParseConnectionString also falls back to port 3306.
            _txtHost = MakeInput("localhost");
            rightPanel.Controls.Add(_txtHost, 0,5);

            rightPanel.Controls.Add(MakeFieldLabel("Port"), 0,6);
            _txtPort = MakeInput("3306");
            rightPanel.Controls.Add(_txtPort, 0,7);

            rightPanel.Controls.Add(MakeFieldLabel("Username"), 0,8);
            _txtUser = MakeInput();
            rightPanel.Controls.Add(_txtUser, 0,9);

            rightPanel.Controls.Add(MakeFieldLabel("Password"), 0,10);
            _txtPassword = MakeInput();
            // Only the display is masked; Text still holds the real password that
            // BuildConnectionString writes into the stored string.
            _txtPassword.PasswordChar = '●';
            rightPanel.Controls.Add(_txtPassword, 0,11);

            // Buttons area
            var buttonPanel = new TableLayoutPanel
            {
                Dock=DockStyle.Fill,
                ColumnCount=1,
                RowCount=2,
                Padding=new Padding(0,10,0,0)
            };
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            buttonPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,26F));
            buttonPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));

            // Red by default; Save switches it to green on success, and both Save and Delete reset
            // it to red at their start.
            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI",8.5F),
                ForeColor = Color.FromArgb(192,57,43),
                TextAlign = ContentAlignment.MiddleLeft
            };
            buttonPanel.Controls.Add(_lblStatus, 0,0);

            // With right-to-left flow the first control added sits rightmost, so the order on
            // screen is Save, Delete, Close from left to right.
            var buttonsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            // Setting DialogResult closes the form when it is shown modally, so Close needs no
            // Click handler.
            _btnClose = new Button
            {
                Text = "Close",
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI",9F),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            _btnClose.FlatAppearance.BorderColor = Color.Gainsboro;

            _btnDelete = new Button
            {
                Text = "Delete",
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI",9F,FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(192,57,43),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0,0,8,0)
            };
            _btnDelete.FlatAppearance.BorderSize = 0;
            _btnDelete.Click += BtnDelete_Click;

            _btnSave = new Button
            {
                Text = "Save",
                Width = 110,
                Height = 38,
                Font = new Font("Segoe UI",9F,FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(39,174,96),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0,0,8,0)
            };
            _btnSave.FlatAppearance.BorderSize = 0;
            _btnSave.Click += BtnSave_Click;

            buttonsRow.Controls.Add(_btnClose);
            buttonsRow.Controls.Add(_btnDelete);
            buttonsRow.Controls.Add(_btnSave);

            buttonPanel.Controls.Add(buttonsRow, 0, 1);

            rightPanel.Controls.Add(buttonPanel, 0, 12);

            split.Panel2.Controls.Add(rightPanel);

            this.Controls.Add(split);
        }

        /// <summary>
        /// Bottom-aligned text places the caption directly above the input in the next row.
        /// </summary>
        internal static Label MakeFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44,62,80),
                TextAlign = ContentAlignment.BottomLeft
            };
        }

        /// <summary>
        /// Each call creates a new fill-docked text box, optionally prefilled with defaultText.
        /// </summary>
        internal static TextBox MakeInput(string defaultText = "")
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                Text = defaultText
            };
        }

        // ── Load / CRUD ───────────────────────────────────────────────────────

        private void LoadConnections()
        {
            // Both are cleared together so the list and the map stay in step; on any early return
            // below the list is left empty.
            _connectionMap.Clear();
            _listConnections.Items.Clear();

            // The session is disposed when the method returns, after the finally block has freed
            // the native buffers.
            using var session = CatalogSession.Open();
            if (!session.Ok) { _lblStatus.Text = session.Error!; return; }

            const string sql =
                "SELECT connection_name, connection_string FROM connections "
              + "WHERE engine_type = 'mysql' ORDER BY connection_name";

            // The native call returns a grid whose first row is a header row, so rows counts the
            // header too.
            int rc = DataExecuteReference.get_table_data_api(
                session.Handle, sql,
                out IntPtr ptr, out int rows, out int cols, out IntPtr errPtr);
            try
            {
                // Returning from inside try still runs the finally block, so errPtr is freed after
                // its text is read.
                if (rc != 0) { _lblStatus.Text = "Could not load connections: " + (NativeString.Utf8(errPtr) ?? $"native returned {rc}"); return; }
                // Zero or one row means no data rows, only a header at most.
                if (ptr == IntPtr.Zero || rows <= 1) return;

                // The buffer is read as a row-major array of rows*cols string pointers; for
                // example rows=3, cols=2 gives 6 pointers, and data row 1 sits at indices 2 and 3.
                IntPtr[] cells = new IntPtr[rows * cols];
                Marshal.Copy(ptr, cells, 0, cells.Length);

                // Starting at 1 skips the header row.
                for (int r = 1; r < rows; r++)
                {
                    // A null cell becomes an empty string; rows with a blank name are skipped
                    // below.
                    string name = NativeString.Utf8(cells[r * cols])    ?? "";
                    string cs   = NativeString.Utf8(cells[r * cols + 1])?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // If a name appears twice, the map keeps the later string but the list shows
                    // the name twice.
                    _connectionMap[name] = cs;
                    _listConnections.Items.Add(name);
                }
            }
            finally
            {
                // free_table receives the same row and column counts the read returned, and each
                // pointer is freed only if the native side set it.
                if (ptr    != IntPtr.Zero) DataExecuteReference.free_table(ptr, rows, cols);
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        /// <summary>Parses a connection_string of form user:password@host:port.</summary>
        private bool TryParseConnectionString(string cs,
            out string user, out string password, out string host, out string port)
        {
            // Every out value must be assigned before any return, so all four start empty.
            user = password = host = port = "";
            // Taking the last '@' and the first ':' lets a password contain both characters; for
            // "root:p@ss:x@db1:3307", user is "root", password is "p@ss:x", host is "db1" and port
            // is "3307".
            int atIdx = cs.LastIndexOf('@');
            int colonIdx = cs.IndexOf(':');
            // Rejects strings with no '@', with no ':', or whose first ':' falls after the last
            // '@'.
            if (atIdx < 0 || colonIdx < 0 || colonIdx >= atIdx) return false;

            user     = cs.Substring(0, colonIdx);
            password = cs.Substring(colonIdx + 1, atIdx - colonIdx - 1);
            string rest = cs.Substring(atIdx + 1);
            int portIdx = rest.IndexOf(':');
            // With no colon after the '@', the whole rest is the host and the port defaults to
            // 3306; with several colons, everything after the first one becomes the port.
            if (portIdx < 0) { host = rest; port = "3306"; }
            else { host = rest.Substring(0, portIdx); port = rest.Substring(portIdx + 1); }
            return true;
        }

        /// <summary>Builds the connection string from form fields.</summary>
        private string BuildConnectionString()
            => $"{_txtUser.Text.Trim()}:{_txtPassword.Text}@{_txtHost.Text.Trim()}:{_txtPort.Text.Trim()}";

        // ── Events ────────────────────────────────────────────────────────────

        private void ListConnections_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // The pattern also rejects a null SelectedItem, so ClearSelected, which raises this
            // event with no selection, leaves the fields as they are.
            if (_listConnections.SelectedItem is not string name) return;
            if (!_connectionMap.TryGetValue(name, out string? cs)) return;

            _txtName.Text = name;
            // If the stored string does not parse, only the name changes and the other fields keep
            // their previous values.
            if (TryParseConnectionString(cs,
                    out string user, out string pass,
                    out string host, out string port))
            {
                _txtHost.Text     = host;
                _txtPort.Text     = port;
                _txtUser.Text     = user;
                _txtPassword.Text = pass;
            }
            _lblStatus.Text = string.Empty;
        }

        private void BtnNew_Click(object? sender, EventArgs e)
        {
            // Clearing the selection first keeps the selection handler from refilling the fields
            // that are reset below.
            _listConnections.ClearSelected();
            _txtName.Text     = "";
            _txtHost.Text     = "localhost";
            _txtPort.Text     = "3306";
            _txtUser.Text     = "";
            _txtPassword.Text = "";
            _lblStatus.Text   = string.Empty;
            _txtName.Focus();
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // The colour is reset on every attempt because an earlier successful save left it
            // green.
            _lblStatus.ForeColor = Color.FromArgb(192, 57, 43);
            _lblStatus.Text      = string.Empty;

            string cName = _txtName.Text.Trim();
            string host  = _txtHost.Text.Trim();
            string port  = _txtPort.Text.Trim();
            string user  = _txtUser.Text.Trim();

            if (string.IsNullOrWhiteSpace(cName)) { _lblStatus.Text = "Connection name is required."; return; }
            if (string.IsNullOrWhiteSpace(host))  { _lblStatus.Text = "Host is required.";            return; }
            if (string.IsNullOrWhiteSpace(user))  { _lblStatus.Text = "Username is required.";        return; }
            // Only positive integers pass, so "0" and "abc" are rejected, while no upper bound is
            // checked and "70000" is accepted.
            if (!int.TryParse(port, out int portNum) || portNum <= 0)
                                                   { _lblStatus.Text = "Port must be a valid number."; return; }

            // BuildConnectionString trims the same fields read above and takes the password
            // exactly as typed.
            string cs = BuildConnectionString();

            // UPSERT on connection_name
            string esc_name = cName.Replace("'", "''");
            // Doubling each single quote keeps the value inside the SQL literal; for example
            // O'Brien becomes O''Brien.
            string esc_cs   = cs.Replace("'", "''");
            // An existing name is updated in place; a changed name is inserted as a new row and
            // the row under the old name stays.
            string sql =
                "\r\n                INSERT INTO connections (connection_name, engine_type, connection_string)\r\n                VALUES ('" + esc_name + "', 'mysql', '" + esc_cs + "')\r\n                ON CONFLICT(connection_name) DO UPDATE SET\r\n                    engine_type       = excluded.engine_type,\r\n                    connection_string = excluded.connection_string;";

            // Declared outside the using block so the result and error pointer are still available
            // after the session is disposed.
            int res;
            IntPtr errPtr;
            using (var session = CatalogSession.Open())
            {
                if (!session.Ok) { _lblStatus.Text = session.Error!; return; }
                // The write runs inside a scope labelled with the form and action name, and the
                // scope ends as soon as the call returns.
                using (WriteOriginScope.ForForm(nameof(ConnectionManagerDialog) + ".Save"))
                    res = DataExecuteReference.create_table_sql_api(session.Handle, sql, out errPtr);
            }
            // On failure the list and fields are left as they were, and the status shows the
            // native message or the return code.
            if (res != 0)
            {
                string err = DatabaseConnectionHelper.TakeText(errPtr) ?? $"native returned {res}";
                _lblStatus.Text = $"Save failed: {err}";
                return;
            }
            // The reload clears the selection; reselecting the saved name raises the selection
            // handler, which refills the fields from the stored string.
            LoadConnections();
            int idx = _listConnections.Items.IndexOf(cName);
            if (idx >= 0) _listConnections.SelectedIndex = idx;
            _lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
            _lblStatus.Text = "Saved successfully.";
        }

        private void BtnDelete_Click(object? sender, EventArgs e)
        {
            _lblStatus.ForeColor = Color.FromArgb(192, 57, 43);
            // The name comes from the text box, not the list selection, so the row deleted is
            // whichever name is typed there.
            string cName = _txtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(cName)) { _lblStatus.Text = "Select a connection to delete."; return; }

            string esc_name = cName.Replace("'", "''");
            // The engine_type filter limits the delete to the MySQL rows that this dialog lists.
            string sql = $"DELETE FROM connections WHERE connection_name = '{esc_name}' AND engine_type = 'mysql';";
            int res;
            IntPtr errPtr;
            using (var session = CatalogSession.Open())
            {
                if (!session.Ok) { _lblStatus.Text = session.Error!; return; }
                using (WriteOriginScope.ForForm(nameof(ConnectionManagerDialog) + ".Delete"))
                    res = DataExecuteReference.create_table_sql_api(session.Handle, sql, out errPtr);
            }
            // On failure nothing is reloaded, and the fields keep the name that was not deleted.
            if (res != 0)
            {
                string err = DatabaseConnectionHelper.TakeText(errPtr) ?? $"native returned {res}";
                _lblStatus.Text = $"Delete failed: {err}";
                return;
            }
            // Resetting the fields first means no stale values remain for a row that no longer
            // exists; the status text is set last because BtnNew_Click clears it.
            BtnNew_Click(null, EventArgs.Empty);
            LoadConnections();
            _lblStatus.Text = "Deleted.";
        }
    }
}
