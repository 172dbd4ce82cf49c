using System;
using System.Collections.Generic;
using System.Text;

namespace obdanor.addin.Ribbon.FormHelpers
{
    /// <summary>
    /// Pure SQL-string builders for the CSV type-driven load. Keeps SQL construction in
    /// one testable, dependency-free place (no C API calls). Identifiers are always
    /// double-quoted with embedded quotes doubled.
    /// </summary>
    internal static class CsvTypeLoadHelper
    {
        /// <summary>
        /// The single staging table name is shared by every builder here, so only one staged load
        /// can be in progress per database at a time.
        /// </summary>
        public const string StageTable = "__cx_load_stage";

        /// <summary>
        /// SQL fragment (WITHOUT a leading WHERE) that is TRUE when <paramref name="quotedCol"/>
        /// is an "absent cell": SQL <c>NULL</c>, empty string, whitespace only,
        /// or a case-insensitive <c>NA</c>/<c>NAN</c> token (after trimming whitespace).
        /// Other tokens such as <c>null</c>, <c>n/a</c> or <c>nd</c> are not matched.
        /// </summary>
        public static string NaPredicate(string quotedCol)
        {
            // Trimming comes before upper, so a value such as " na " counts as absent; the result
            // is wrapped in parentheses so it can be negated and combined safely.
            return "(" + quotedCol
                 + " IS NULL OR trim(" + quotedCol + ")='' OR upper(trim(" + quotedCol + "))"
                 + " IN ('NA','NAN'))";
        }

        public static string Quote(string ident)
        {
            return "\"" + (ident ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// One query over the stage table: for each column (in order) emits ona_i (count
        /// of absent cells -- see NaPredicate), cnum_i (count of present values that are
        /// not a valid numeric), cdate_i, and cts_i (count of present values that are not
        /// a valid DATE / TIMESTAMP). Aliases are ona_0.. cnum_0.. etc, in column order.
        /// Absent cells are never counted as unparseable (an empty cell is NOT a bad value).
        /// </summary>
        public static string BuildAnalysisSql(IList<string> columns)
        {
            var sb = new StringBuilder("SELECT ");
            for (int i = 0; i < columns.Count; i++)
            {
                string q = Quote(columns[i]);
                string na = NaPredicate(q);
                // Each failure count first excludes absent cells, so a blank or NA cell never
                // counts against the numeric, date or timestamp types.
                string nonNa = "(NOT " + na + ")";
                // Each column adds four aggregates; with 3 columns the query returns 12 values
                // ordered ona_0, cnum_0, cdate_0, cts_0, ona_1, and so on.
                if (i > 0) sb.Append(", ");
                sb.Append(string.Format(
                    "SUM(CASE WHEN {0} THEN 1 ELSE 0 END) AS ona_{1}, ", na, i));
                sb.Append(string.Format(
                    "SUM(CASE WHEN {0} AND TRY_CAST({1} AS DOUBLE) IS NULL THEN 1 ELSE 0 END) AS cnum_{2}, ",
                    nonNa, q, i));
                sb.Append(string.Format(
                    "SUM(CASE WHEN {0} AND TRY_CAST({1} AS DATE) IS NULL THEN 1 ELSE 0 END) AS cdate_{2}, ",
                    nonNa, q, i));
                sb.Append(string.Format(
                    "SUM(CASE WHEN {0} AND TRY_CAST({1} AS TIMESTAMP) IS NULL THEN 1 ELSE 0 END) AS cts_{2}",
                    nonNa, q, i));
            }
            // Every count scans the stage table once in a single query, whatever the number of
            // columns.
            sb.Append(" FROM " + Quote(StageTable));
            return sb.ToString();
        }

        /// <summary>
        /// Builds the final CTAS from the stage table, one projection expression per
        /// column. <paramref name="cols"/> is ordered tuples of
        /// (name, type, dateFormatOrNull, autoAsTimestamp). Date columns use
        /// DateValueExpr, Number columns TRY_CAST to DOUBLE, all others are copied as-is.
        /// </summary>
        public static string BuildCtasSql(string finalTable,
            IList<(string name, CsvColumnType type, string dateFormatOrNull, bool autoAsTimestamp)> cols)
        {
            var sb = new StringBuilder("CREATE TABLE " + Quote(finalTable) + " AS SELECT ");
            for (int i = 0; i < cols.Count; i++)
            {
                var (name, type, fmt, autoAsTimestamp) = cols[i];
                string q = Quote(name);
                // Date and Number columns keep the same name through the alias; any other type is
                // copied unchanged as staged.
                string expr = type switch
                {
                    CsvColumnType.Date => DateValueExpr(q, fmt, autoAsTimestamp) + " AS " + q,
                    CsvColumnType.Number => "TRY_CAST(" + q + " AS DOUBLE) AS " + q,
                    _ => q,
                };
                if (i > 0) sb.Append(", ");
                sb.Append(expr);
            }
            sb.Append(" FROM " + Quote(StageTable));
            return sb.ToString();
        }

        /// <summary>
        /// True when a strptime-style date format contains any time-of-day token
        /// (%H/%I/%M/%S/%p).
        /// </summary>
        public static bool FormatHasTime(string fmt)
        {
            // Checking %M means minutes; a null format is treated as having no time.
            return fmt != null && (
                fmt.Contains("%H") || fmt.Contains("%I") || fmt.Contains("%M")
                || fmt.Contains("%S") || fmt.Contains("%p"));
        }

        /// <summary>
        /// The per-column date value expression. With no format:
        /// TRY_CAST(col AS DATE), or TRY_CAST(col AS TIMESTAMP) when
        /// <paramref name="autoAsTimestamp"/> is set. With a format: try_strptime(col, fmt),
        /// cast to DATE only when the format has no time token (otherwise it stays TIMESTAMP).
        /// </summary>
        public static string DateValueExpr(string quotedCol, string fmt, bool autoAsTimestamp)
        {
            if (string.IsNullOrEmpty(fmt))
            {
                return autoAsTimestamp
                    ? "TRY_CAST(" + quotedCol + " AS TIMESTAMP)"
                    : "TRY_CAST(" + quotedCol + " AS DATE)";
            }
            // Only quotes are escaped, so the format is embedded as a plain single-quoted SQL
            // literal.
            string escaped = fmt.Replace("'", "''");
            string ts = "try_strptime(" + quotedCol + ", '" + escaped + "')";
            // For example, '%d/%m/%Y' gives CAST(try_strptime(...) AS DATE), while '%d/%m/%Y
            // %H:%M' leaves the TIMESTAMP as it is.
            return FormatHasTime(fmt) ? ts : "CAST(" + ts + " AS DATE)";
        }

        /// <summary>
        /// Per-column failure counts for DATE-typed columns. Returns a single SELECT with one
        /// d_{i} alias per column, in <paramref name="dateColumns"/> order, each counting
        /// present-cell values (see NaPredicate) that fail to parse with that column's fmt.
        /// </summary>
        public static string BuildPerColumnDateFailureSql(IList<(string name, string fmt)> dateColumns)
        {
            var sb = new StringBuilder("SELECT ");
            for (int i = 0; i < dateColumns.Count; i++)
            {
                string q = Quote(dateColumns[i].name);
                string fmt = dateColumns[i].fmt;
                string na = NaPredicate(q);
                // The column's own format decides whether the value is parsed as a timestamp, so
                // this count checks the same expression the CTAS will build for that column.
                string parseExpr = DateValueExpr(q, fmt, autoAsTimestamp: FormatHasTime(fmt));
                if (i > 0) sb.Append(", ");
                sb.Append(string.Format(
                    "SUM(CASE WHEN (NOT {0}) AND {1} IS NULL THEN 1 ELSE 0 END) AS d_{2}", na, parseExpr, i));
            }
            sb.Append(" FROM " + Quote(StageTable));
            return sb.ToString();
        }

        public static string BuildRenameStageSql(string finalTable)
        {
            return "ALTER TABLE " + Quote(StageTable) + " RENAME TO " + Quote(finalTable);
        }

        public static string BuildDropStageSql()
        {
            return "DROP TABLE IF EXISTS " + Quote(StageTable);
        }

        public static string BuildDropTableSql(string table)
        {
            return "DROP TABLE IF EXISTS " + Quote(table);
        }
    }
}
