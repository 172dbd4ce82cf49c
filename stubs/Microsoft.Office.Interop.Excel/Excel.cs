// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), which needs Excel itself:
// workbooks, sheets and cells held in memory, with only the members the add-in and its host call.
// As in Excel, Range.Value2 of a block is a 1-based object[,]; Workbooks.Open reads an .xlsx file
// through the ExcelDataReader package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }

    public class Application
    {
        public Application() { Workbooks = new Workbooks(this); }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public Range ActiveCell => (ActiveWorkbook?.ActiveSheet as Worksheet)?.ActiveCell;
    }

    public class Workbooks
    {
        private readonly Application _app;
        private readonly List<Workbook> _books = new List<Workbook>();

        internal Workbooks(Application app) { _app = app; }

        public int Count => _books.Count;
        public Workbook this[int index] => _books[index - 1];

        public Workbook Add()
        {
            var book = new Workbook(this, "Book" + (_books.Count + 1), null);
            book.Sheets.Add("Sheet1");
            return Activate(book);
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            // Every argument but Filename is ignored here, whereas Excel honours ReadOnly,
            // Password, UpdateLinks and the rest.
            string fullName = Path.GetFullPath(Filename);
            var book = new Workbook(this, Path.GetFileName(fullName), fullName);
            using (var stream = File.Open(fullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var sheet = book.Sheets.Add(reader.Name);
                    for (int row = 1; reader.Read(); row++)
                        for (int col = 1; col <= reader.FieldCount; col++)
                        {
                            object value = reader.GetValue(col - 1);
                            sheet.SetValue(row, col, value is DateTime date ? date.ToOADate() : value);
                        }
                } while (reader.NextResult());
            }
            return Activate(book);
        }

        private Workbook Activate(Workbook book)
        {
            _books.Add(book);
            _app.ActiveWorkbook = book;
            return book;
        }

        internal void Remove(Workbook book)
        {
            _books.Remove(book);
            if (_app.ActiveWorkbook == book)
                _app.ActiveWorkbook = _books.LastOrDefault();
        }
    }

    public class Workbook
    {
        private readonly Workbooks _owner;

        internal Workbook(Workbooks owner, string name, string fullName)
        {
            _owner = owner;
            Name = name;
            FullName = fullName ?? name;
            Sheets = new Sheets(this);
        }

        public string Name { get; }
        public string FullName { get; }
        public Sheets Sheets { get; }
        public object ActiveSheet { get; set; }

        /// <summary>
        /// SaveChanges and Filename are ignored and nothing is written to disk, unlike Excel, which
        /// saves when SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null) => _owner.Remove(this);
    }

    public class Sheets
    {
        private readonly Workbook _book;
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        internal Sheets(Workbook book) { _book = book; }

        public int Count => _sheets.Count;

        /// <summary>A 1-based position or a sheet name; an unknown one throws, as Excel's does.</summary>
        public object this[object index] =>
            (index is string name
                ? _sheets.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                : _sheets.ElementAtOrDefault(Convert.ToInt32(index) - 1))
            ?? throw new ArgumentException("No sheet " + index);

        internal Worksheet Add(string name)
        {
            var sheet = new Worksheet(_book, name);
            _sheets.Add(sheet);
            if (_book.ActiveSheet == null)
                _book.ActiveSheet = sheet;
            return sheet;
        }
    }

    public class Worksheet
    {
        private readonly Dictionary<(int row, int col), (object value, string formula)> _cells =
            new Dictionary<(int, int), (object, string)>();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
            ActiveCell = new Range(this, 1, 1, 1, 1);
        }

        public string Name { get; }
        public object Parent { get; }
        public Range ActiveCell { get; internal set; }

        public Range UsedRange
        {
            get
            {
                var used = _cells.Where(c => c.Value.value != null || c.Value.formula != null).Select(c => c.Key).ToList();
                if (used.Count == 0)
                    return new Range(this, 1, 1, 1, 1);
                int top = used.Min(k => k.row), left = used.Min(k => k.col);
                return new Range(this, top, left, used.Max(k => k.row) - top + 1, used.Max(k => k.col) - left + 1);
            }
        }

        /// <summary>An A1 address such as "B3", "A1:C10" or "$A$1:$C$10".</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            // Cell2 is ignored, and only plain cell addresses parse. Excel also takes a second
            // corner in Cell2, as well as names and whole columns such as "A:A".
            var parts = Cell1.ToString().Split(':');
            var first = ParseCell(parts[0]);
            var last = parts.Length > 1 ? ParseCell(parts[1]) : first;
            return new Range(this, Math.Min(first.row, last.row), Math.Min(first.col, last.col),
                Math.Abs(last.row - first.row) + 1, Math.Abs(last.col - first.col) + 1);
        }

        internal static (int row, int col) ParseCell(string address)
        {
            var m = Regex.Match(address.Trim(), @"^\$?([A-Za-z]{1,3})\$?([0-9]+)$");
            if (!m.Success)
                throw new ArgumentException("Not a cell address: " + address);
            int col = 0;
            foreach (char ch in m.Groups[1].Value.ToUpperInvariant())
                col = col * 26 + (ch - 'A' + 1);
            return (int.Parse(m.Groups[2].Value), col);
        }

        internal static string ColumnName(int col)
        {
            string name = "";
            for (; col > 0; col = (col - 1) / 26)
                name = (char)('A' + (col - 1) % 26) + name;
            return name;
        }

        internal object GetValue(int row, int col) => _cells.TryGetValue((row, col), out var cell) ? cell.value : null;
        internal string GetFormula(int row, int col) => _cells.TryGetValue((row, col), out var cell) ? cell.formula : null;
        /// <summary>
        /// Setting a value keeps the cell's formula here, so Formula still returns it; in Excel,
        /// writing a value replaces the formula.
        /// </summary>
        internal void SetValue(int row, int col, object value) => _cells[(row, col)] = (value, GetFormula(row, col));
        internal void SetFormula(int row, int col, string formula) => _cells[(row, col)] = (null, formula);
    }

    public class Range
    {
        private readonly int _rows, _cols;

        internal Range(Worksheet sheet, int row, int column, int rows, int cols)
        {
            Worksheet = sheet;
            Row = row;
            Column = column;
            _rows = rows;
            _cols = cols;
        }

        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }

        /// <summary>A single cell's value, or a 1-based object[,] for a block.</summary>
        public object Value2
        {
            get
            {
                if (_rows == 1 && _cols == 1)
                    return Worksheet.GetValue(Row, Column);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _rows, _cols }, new[] { 1, 1 });
                for (int r = 1; r <= _rows; r++)
                    for (int c = 1; c <= _cols; c++)
                        values[r, c] = Worksheet.GetValue(Row + r - 1, Column + c - 1);
                return values;
            }
            set
            {
                // A block is written at its own size from the top-left cell, and a single value
                // fills only that cell, whatever the range's size. Excel fits the values to the
                // range's size instead.
                if (value is object[,] block)
                {
                    int r0 = block.GetLowerBound(0), c0 = block.GetLowerBound(1);
                    for (int r = 0; r < block.GetLength(0); r++)
                        for (int c = 0; c < block.GetLength(1); c++)
                            Worksheet.SetValue(Row + r, Column + c, block[r0 + r, c0 + c]);
                }
                else
                    Worksheet.SetValue(Row, Column, value);
            }
        }

        /// <summary>The formula of the top-left cell; setting it leaves the value to the host's calculation.</summary>
        public string Formula
        {
            get => Worksheet.GetFormula(Row, Column) ?? Convert.ToString(Worksheet.GetValue(Row, Column));
            set => Worksheet.SetFormula(Row, Column, value);
        }

        public string Formula2 { get => Formula; set => Formula = value; }

        /// <summary>
        /// ActiveCell becomes the whole range here, so its Value2 can be a block. In Excel, Select
        /// makes the range the selection and its top-left cell the active cell.
        /// </summary>
        public void Select() => Worksheet.ActiveCell = this;

        public string Address(bool RowAbsolute = true, bool ColumnAbsolute = true)
        {
            string Cell(int row, int col) =>
                (ColumnAbsolute ? "$" : "") + Worksheet.ColumnName(col) + (RowAbsolute ? "$" : "") + row;
            string first = Cell(Row, Column);
            return _rows == 1 && _cols == 1 ? first : first + ":" + Cell(Row + _rows - 1, Column + _cols - 1);
        }

        /// <summary>
        /// ReferenceStyle is ignored, so xlR1C1 still yields an A1 address, unlike Excel.
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1) =>
            Address(RowAbsolute as bool? ?? true, ColumnAbsolute as bool? ?? true);
    }
}
