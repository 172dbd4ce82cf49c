/*
 * Turns column definitions and parsed text rows into MySQL CREATE TABLE and multi-row INSERT
 * statements as plain strings. Identifiers go through Quote and values through FormatCell.
 * FormatCell picks NULL, a bare number or a quoted literal from each column's CsvColumnType, the
 * same type that MySqlDdlType maps to a column type.
 */
using obdanor.addin.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace obdanor.addin.Ribbon.FormHelpers
{
    internal static class MySqlLoadHelper
    {
        /// <summary>
        /// Wraps a name in backticks and doubles any backtick inside it, so a`b becomes `a``b`;
        /// null gives an empty quoted name.
        /// </summary>
        public static string Quote(string ident)
        {
            return "`" + (ident ?? "").Replace("`", "``") + "`";
        }

        /// <summary>
        /// Produces a single-quoted literal with backslashes and single quotes doubled, so it's\x
        /// becomes 'it''s\\x'.
        /// </summary>
        private static string Lit(string s)
        {
            return "'" + (s ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Dates become DATETIME only when dateAsTimestamp is set. Numbers become DECIMAL with 38
        /// digits, 10 of them after the point, and every other type becomes TEXT.
        /// </summary>
        public static string MySqlDdlType(CsvColumnType type, bool dateAsTimestamp)
        {
            switch (type)
            {
                case CsvColumnType.Date:
                    return dateAsTimestamp ? "DATETIME" : "DATE";
                case CsvColumnType.Number:
                    return "DECIMAL(38,10)";
                default:
                    return "TEXT";
            }
        }

        public static string BuildCreateTableSql(string table, IList<(string Name, CsvColumnType Type, bool DateAsTimestamp)> cols)
        {
            StringBuilder sb = new StringBuilder("CREATE TABLE " + Quote(table) + " (");
            for (int i = 0; i < cols.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Quote(cols[i].Name) + " " + MySqlDdlType(cols[i].Type, cols[i].DateAsTimestamp));
            }
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one INSERT with a value group per row, in column order. A row shorter than
        /// columns is padded with empty strings and values past the column count are ignored. types
        /// must hold an entry for every column index.
        /// </summary>
        public static string BuildInsertBatchSql(string table, IList<string> columns, IList<CsvColumnType> types, IList<string[]> rows)
        {
            StringBuilder sb = new StringBuilder("INSERT INTO " + Quote(table) + " (");
            for (int c = 0; c < columns.Count; c++)
            {
                if (c > 0) sb.Append(", ");
                sb.Append(Quote(columns[c]));
            }
            sb.Append(") VALUES ");
            for (int r = 0; r < rows.Count; r++)
            {
                if (r > 0) sb.Append(", ");
                sb.Append("(");
                string[] vals = rows[r];
                for (int c = 0; c < columns.Count; c++)
                {
                    if (c > 0) sb.Append(", ");
                    string val = c < vals.Length ? vals[c] : "";
                    sb.Append(FormatCell(val, types[c]));
                }
                sb.Append(")");
            }
            return sb.ToString();
        }

        private static string FormatCell(string val, CsvColumnType type)
        {
            switch (type)
            {
                case CsvColumnType.Number:
                    if (IsAbsent(val))
                        return "NULL";
                    // A value that parses as a decimal under invariant culture with float styles,
                    // such as 12.5 or 1e3, is written unquoted. Anything else, like 1,5, is sent
                    // as a quoted literal.
                    return decimal.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? val : Lit(val);
                case CsvColumnType.Date:
                    return IsAbsent(val) ? "NULL" : Lit(val);
                default:
                    // Text cells are never NULL: an absent or empty value becomes ''.
                    return Lit(val ?? "");
            }
        }

        /// <summary>
        /// An absent cell as the type analysis counts it: empty, whitespace only, or NA / NAN
        /// (a NaN number comes back from the typed stage as "nan").
        /// </summary>
        private static bool IsAbsent(string val)
        {
            string t = (val ?? "").Trim().ToUpperInvariant();
            return t == "" || t == "NA" || t == "NAN";
        }
    }
}
