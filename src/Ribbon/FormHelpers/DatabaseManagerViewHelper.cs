/*
 * Builds the WinForms controls of a database manager view: a padded main panel, a title label, a
 * tab control, an Overview tab and a Tables tab. The builders only create and lay out controls and
 * attach no data handlers. Buttons start disabled and labels hold placeholders, so values and
 * enabling must come through the reference objects the builders return. CreateOverviewTab puts the
 * card strip from CreateOverviewCardsGrid together with the details layout from
 * CreateOverviewDetailsGrid. Each card keeps its rounded shape through SetRoundedCorners and its
 * own paint handler, and the Tables tab starts with only a header row.
 */
using obdanor.addin.Interop;
using obdanor.addin.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace obdanor.addin.Ribbon.FormHelpers
{
    public static class DatabaseManagerViewHelper
    {
        /// <summary>
        /// Fills its parent with a 10 pixel inset on every side, so child controls do not touch the
        /// form edges.
        /// </summary>
        public static Panel CreateMainPanel()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
        }

        /// <summary>
        /// Docked to the top at a fixed 55 pixel height, of which the bottom 8 pixels are padding
        /// under the bold 12 point text.
        /// </summary>
        public static Label CreateDatabaseTitleLabel()
        {
            return new Label
            {
                Text = "Select a Database",
                Dock = DockStyle.Top,
                Height = 55,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Padding = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Fixed size mode makes every tab header 120 by 32 pixels, so all tabs have the same width
        /// regardless of their caption.
        /// </summary>
        public static TabControl CreateTabControl()
        {
            return new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f),
                Appearance = TabAppearance.Normal,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(120, 32)
            };
        }

        /// <summary>
        /// Both parts dock to the top, and WinForms lays docked controls out starting with the last
        /// one added. Adding details first and cards second therefore puts the 150 pixel card strip
        /// above the details. The result returns the tab with both control sets, so every value
        /// label and button can be reached later.
        /// </summary>
        public static OverviewTabResult CreateOverviewTab()
        {
            TabPage tab = new TabPage("Overview");
            OverviewCardsControls cards = CreateOverviewCardsGrid();
            OverviewDetailsControls details = CreateOverviewDetailsGrid();
            tab.Controls.Add(details.Grid);
            tab.Controls.Add(cards.Grid);
            return new OverviewTabResult { TabPage = tab, Controls = details, Cards = cards };
        }

        /// <summary>
        /// Three equal percentage columns of 33.3 each split the strip, so a 900 pixel wide strip
        /// gives each card cell about 300 pixels before its 8 pixel margin. Every card starts with
        /// the dash placeholder, and the out parameters capture the value labels so their text can
        /// be replaced without searching the grid.
        /// </summary>
        public static OverviewCardsControls CreateOverviewCardsGrid()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 150,
                ColumnCount = 3,
                RowCount = 1
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            grid.Controls.Add(CreateOverviewCard("Size", "—", out Label sizeValueLabel), 0, 0);
            grid.Controls.Add(CreateOverviewCard("Last Modified", "—", out Label lastModifiedValueLabel), 1, 0);
            grid.Controls.Add(CreateOverviewCard("Objects Found", "—", out Label objectsFoundValueLabel), 2, 0);
            return new OverviewCardsControls
            {
                Grid = grid,
                SizeValue = sizeValueLabel,
                LastModifiedValue = lastModifiedValueLabel,
                ObjectsFoundValue = objectsFoundValueLabel
            };
        }

        /// <summary>
        /// Builds one card with a small grey caption above a large bold value, and also returns the
        /// value label through valueLabel. The panel's Region clips it to a rounded rectangle, and
        /// hovering darkens the background from 250 to 245 grey.
        /// </summary>
        public static Panel CreateOverviewCard(string title, string value, out Label valueLabel)
        {
            Panel card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(8),
                Padding = new Padding(5),
                BackColor = Color.FromArgb(250, 250, 250)
            };
            card.MouseEnter += (s, e) => card.BackColor = Color.FromArgb(245, 245, 245);
            // Leaving the card resets it to the initial 250 grey.
            card.MouseLeave += (s, e) => card.BackColor = Color.FromArgb(250, 250, 250);
            // The paint handler rebuilds the region with a 12 pixel radius on every paint, the
            // same radius the resize sets.
            card.Paint += (s, e) =>
            {
                int radius = 12;
                Rectangle rect = card.ClientRectangle;
                using (GraphicsPath path = new GraphicsPath())
                {
                    // Each AddArc uses radius as the side of the arc's bounding square, so corners
                    // curve with a 12 pixel diameter. For a 200 by 100 client area the squares
                    // start at (0,0), (188,0), (188,88) and (0,88), sweeping 90 degrees from 180,
                    // 270, 0 and 90 degrees to go clockwise.
                    path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
                    path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
                    path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
                    path.CloseAllFigures();
                    // Assigning the Region clips drawing and mouse hits to the rounded shape, and
                    // the Gainsboro border is then stroked along the same path with antialiasing.
                    card.Region = new Region(path);
                    using (Pen pen = new Pen(Color.Gainsboro))
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        e.Graphics.DrawPath(pen, path);
                    }
                }
            };
            // Resizing recomputes the clip region from the new client size, so the corners follow
            // the new bounds.
            card.Resize += (s, e) => SetRoundedCorners(card, 12);
            Label titleLabel = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 50,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleLeft
            };
            valueLabel = new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The order of adding matters: the later-added title is docked to the top first, and
            // the Fill value label then takes the space left under its 50 pixels.
            card.Controls.Add(valueLabel);
            card.Controls.Add(titleLabel);
            return card;
        }

        /// <summary>
        /// Builds the same rounded-rectangle path as the card paint handler from the control's
        /// current client rectangle and assigns it as the Region, so anything outside the corner
        /// arcs is neither drawn nor clickable. radius is the side of each arc's bounding square,
        /// so the corner's actual radius is half of it.
        /// </summary>
        public static void SetRoundedCorners(Control control, int radius)
        {
            using GraphicsPath path = new GraphicsPath();
            Rectangle rect = control.ClientRectangle;
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            control.Region = new Region(path);
        }

        public static OverviewDetailsControls CreateOverviewDetailsGrid()
        {
            // These two fonts are shared by every value label, caption label and group box built
            // below.
            Font font = new Font("Segoe UI", 12f);
            Font labelFont = new Font("Segoe UI", 12f, FontStyle.Bold);

            // Every action button starts disabled, flat, borderless and white on the given colour.
            // AutoSize with GrowAndShrink fits it to its text but never below 120 by 50, and the
            // code below switches AutoSize off again where a fixed or filled size is wanted.
            Button MakeActionButton(string text, Color back)
            {
                return new Button
                {
                    Text = text,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Height = 60,
                    MinimumSize = new Size(120, 50),
                    Margin = new Padding(0, 0, 10, 0),
                    Padding = new Padding(12, 0, 12, 0),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = back,
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    Enabled = false,
                    FlatAppearance = { BorderSize = 0 }
                };
            }

            Label DetailLabel(string text)
            {
                return new Label
                {
                    Text = text,
                    Font = labelFont,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                };
            }

            // Captions go in a fixed 400 pixel column and values take the remaining width; both
            // rows are a fixed 80 pixels tall.
            TableLayoutPanel infoGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 12)
            };
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400f));
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 2; i++)
            {
                infoGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
            }

            // AutoEllipsis shortens a path too long for its cell with an ellipsis instead of
            // wrapping it.
            Label pathValue = new Label
            {
                Font = font,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Label createdValue = new Label
            {
                Font = font,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Label statusValue = new Label
            {
                Font = font,
                TextAlign = ContentAlignment.MiddleLeft
            };

            infoGrid.Controls.Add(DetailLabel("Database Path"), 0, 0);
            infoGrid.Controls.Add(pathValue, 1, 0);
            infoGrid.Controls.Add(DetailLabel("Created"), 0, 1);
            infoGrid.Controls.Add(createdValue, 1, 1);

            Button linkToCellButton = MakeActionButton("Link to Selected Cell", Color.FromArgb(41, 128, 185));
            Button loadCsvButton = MakeActionButton("Load CSV", Color.FromArgb(39, 174, 96));
            Button loadCsvTypedButton = MakeActionButton("Load CSV (Datatype)", Color.FromArgb(22, 160, 133));
            Button loadTxtButton = MakeActionButton("Load TXT", Color.FromArgb(142, 68, 173));
            Button loadTxtTypedButton = MakeActionButton("Load TXT (Datatype)", Color.FromArgb(108, 52, 131));
            Button loadXlsxButton = MakeActionButton("Load XLSX", Color.FromArgb(41, 128, 185));
            Button loadXlsxTypedButton = MakeActionButton("Load XLSX (Datatype)", Color.FromArgb(31, 97, 141));

            GroupBox excelGroup = new GroupBox
            {
                Text = "Excel",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = labelFont,
                Padding = new Padding(12, 6, 12, 12),
                Margin = new Padding(0, 0, 0, 12)
            };
            FlowLayoutPanel excelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            // The link button leaves auto sizing for a fixed 260 by 52 size inside the wrapping
            // flow panel.
            linkToCellButton.AutoSize = false;
            linkToCellButton.Size = new Size(260, 52);
            excelButtons.Controls.Add(linkToCellButton);
            excelGroup.Controls.Add(excelButtons);

            GroupBox loadFromFileGroup = new GroupBox
            {
                Text = "Load from File",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = labelFont,
                Padding = new Padding(12, 6, 12, 12)
            };
            // A three by two grid of equal columns and two fixed 60 pixel rows: each file type
            // gets a column, with the plain load in the first row and the typed load below it.
            TableLayoutPanel loadButtonsTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(0, 6, 0, 0)
            };
            for (int i = 0; i < 3; i++)
            {
                loadButtonsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333f));
            }
            loadButtonsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            loadButtonsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            Button[] buttons = { loadCsvButton, loadCsvTypedButton, loadTxtButton, loadTxtTypedButton, loadXlsxButton, loadXlsxTypedButton };
            // With AutoSize off and Dock Fill, each button stretches to its cell, and the 10 pixel
            // right and 8 pixel bottom margins leave gaps between neighbours.
            foreach (Button b in buttons)
            {
                b.AutoSize = false;
                b.Dock = DockStyle.Fill;
                b.Margin = new Padding(0, 0, 10, 8);
            }
            loadButtonsTable.Controls.Add(loadCsvButton, 0, 0);
            loadButtonsTable.Controls.Add(loadTxtButton, 1, 0);
            loadButtonsTable.Controls.Add(loadXlsxButton, 2, 0);
            loadButtonsTable.Controls.Add(loadCsvTypedButton, 0, 1);
            loadButtonsTable.Controls.Add(loadTxtTypedButton, 1, 1);
            loadButtonsTable.Controls.Add(loadXlsxTypedButton, 2, 1);
            loadFromFileGroup.Controls.Add(loadButtonsTable);

            // Stacks the info grid, the Excel group and the file-load group in three auto-sized
            // rows of one full-width column, inset 50 pixels left and right.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(50, 24, 50, 12)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            layout.Controls.Add(infoGrid, 0, 0);
            layout.Controls.Add(excelGroup, 0, 1);
            layout.Controls.Add(loadFromFileGroup, 0, 2);

            return new OverviewDetailsControls
            {
                Grid = layout,
                PathValue = pathValue,
                CreatedValue = createdValue,
                StatusValue = statusValue,
                LinkToCellButton = linkToCellButton,
                LoadCsvButton = loadCsvButton,
                LoadCsvTypedButton = loadCsvTypedButton,
                LoadTxtButton = loadTxtButton,
                LoadTxtTypedButton = loadTxtTypedButton,
                LoadXlsxButton = loadXlsxButton,
                LoadXlsxTypedButton = loadXlsxTypedButton
            };
        }

        /// <summary>
        /// The grid docks to the top and auto-sizes, so it grows as rows are added, and the
        /// AutoScroll panel around it shows scroll bars once it outgrows the tab. The five column
        /// percentages (30, 15, 15, 15, 25) sum to 100 and line up with the five headers from
        /// AddTableHeaderRow.
        /// </summary>
        public static TablesTabResult CreateTablesTab()
        {
            TablesTabResult result = new TablesTabResult();
            TabPage tab = new TabPage("Tables");
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(5)
            };
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 5,
                RowCount = 1,
                AutoSize = true
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            AddTableHeaderRow(grid);
            panel.Controls.Add(grid);
            tab.Controls.Add(panel);
            result.TabPage = tab;
            result.TablesGrid = grid;
            return result;
        }

        /// <summary>
        /// Adds one 100 pixel row style and places a bold light grey label for each of the five
        /// headers in row 0, columns 0 to 4, so the grid needs at least five columns for each
        /// header to get its own cell.
        /// </summary>
        public static void AddTableHeaderRow(TableLayoutPanel tablesGrid)
        {
            string[] headers = { "Table / View", "Type", "Rows (approx)", "Cols", "Action" };
            tablesGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
            for (int i = 0; i < headers.Length; i++)
            {
                Label headerLabel = new Label
                {
                    Text = headers[i],
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill,
                    BackColor = Color.LightGray,
                    Margin = new Padding(1)
                };
                tablesGrid.Controls.Add(headerLabel, i, 0);
            }
        }
    }
}
