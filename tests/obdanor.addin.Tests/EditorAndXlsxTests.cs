/*
 * Tests two SqlEditorHelper text functions and the conversion of an xlsx sheet to a temporary CSV.
 * MakeXlsx writes a minimal two-sheet OOXML package by hand, and DatabaseManagerTests reuses it
 * for its xlsx loads.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using obdanor.addin.Ribbon.FormHelpers;
using obdanor.addin.Ribbon.Forms;
using Xunit;

namespace obdanor.addin.Tests
{
    public class EditorAndXlsxTests
    {
        [Fact]
        public void LastStatementIgnoresSemicolonsInStringsAndComments()
        {
            // The semicolon inside quotes and the one after "--" do not split statements; the
            // empty statement at the end is skipped, and the final semicolon is dropped.
            Assert.Equal("SELECT 'a;b' -- c;d\nFROM t",
                SqlEditorHelper.ExtractLastStatement("CREATE TABLE t(x INT);\nSELECT 'a;b' -- c;d\nFROM t;  ;"));
            // A semicolon inside a block comment does not split either, and the comment stays with
            // the statement.
            Assert.Equal("SELECT 2 /* ; */", SqlEditorHelper.ExtractLastStatement("SELECT 1; SELECT 2 /* ; */"));
        }

        [Fact]
        public void CodeFencesAreStripped()
        {
            // The fence with its language tag is removed, while the semicolon inside it is kept.
            Assert.Equal("SELECT 1;", SqlEditorHelper.StripCodeFences("```sql\nSELECT 1;\n```"));
        }

        /// <summary>A two-sheet workbook; the second sheet holds a header and two rows.</summary>
        internal static string MakeXlsx()
        {
            // A random name, so repeated calls never collide.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            // Strings become inline-string cells and anything else a <v> value cell, so 12.5 and 7
            // stay numbers.
            string Cell(string r, object v) => v is string s
                ? $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
                : $"<c r=\"{r}\"><v>{v}</v></c>";
            string Sheet(params string[] rows) =>
                "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                + string.Concat(rows) + "</sheetData></worksheet>";
            // The smallest package the reader needs: content types, the root relation to the
            // workbook, the workbook listing Notes then Sales, and its relations from r1 and r2 to
            // the two sheet files.
            var parts = new (string, string)[]
            {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet2.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
                ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
                ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets><sheet name=\"Notes\" sheetId=\"1\" r:id=\"r1\"/><sheet name=\"Sales\" sheetId=\"2\" r:id=\"r2\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"r2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet2.xml\"/></Relationships>"),
                ("xl/worksheets/sheet1.xml", Sheet("<row r=\"1\">" + Cell("A1", "note") + "</row>")),
                ("xl/worksheets/sheet2.xml", Sheet(
                    "<row r=\"1\">" + Cell("A1", "region") + Cell("B1", "amount") + "</row>",
                    "<row r=\"2\">" + Cell("A2", "North, East") + Cell("B2", 12.5) + "</row>",
                    "<row r=\"3\">" + Cell("A3", "South") + Cell("B3", 7) + "</row>")),
            };
            // UTF8Encoding(false) writes the parts without a byte order mark.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, xml) in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        writer.Write(xml);
            return path;
        }

        [Fact]
        public void XlsxSheetBecomesATemporaryCsv()
        {
            var app = AddIn.Open();
            // The count is compared afterwards to show the conversion leaves no workbook open in
            // the application.
            int open = app.Workbooks.Count;
            string csv = LoadDataFromFileDialog.XlsxToTempCsv(MakeXlsx(), "Sales");
            // "North, East" is quoted because of its comma; rows end in "\n".
            Assert.Equal("region,amount\n\"North, East\",12.5\nSouth,7\n", File.ReadAllText(csv));
            Assert.Equal(open, app.Workbooks.Count);
            // An empty sheet name takes the first sheet, Notes.
            Assert.Equal("note\n", File.ReadAllText(LoadDataFromFileDialog.XlsxToTempCsv(MakeXlsx(), "")));
        }
    }
}
