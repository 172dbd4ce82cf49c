/*
 * Helpers for a SQL editor. StripCodeFences removes ``` code fences, and ExtractLastStatement
 * keeps the last non-empty statement using a scanner that ignores semicolons inside quotes and
 * comments. RunCountQuery counts a query's rows, and GetSchemaContext lists a database's tables
 * and columns as text. The native calls return tables as a flat, row-major array of UTF-8 string
 * pointers whose first row is a header, and each array is released with free_table after reading.
 */
using obdanor.addin.Interop;
using obdanor.addin.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace obdanor.addin.Ribbon.FormHelpers
{
    internal static class SqlEditorHelper
    {
        /// <summary>
        /// Removes an opening fence of three backticks, optionally tagged sql in any case, at the
        /// very start and a closing fence at the very end, then trims. A fenced SELECT 1 becomes
        /// just SELECT 1, and null or blank input is returned unchanged.
        /// </summary>
        public static string StripCodeFences(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            text = Regex.Replace(text, @"^```(?:sql)?\s*\n?", string.Empty, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\n?```\s*$", string.Empty);
            return text.Trim();
        }

        /// <summary>
        /// For SELECT 1; SELECT 2; the split gives SELECT 1 and SELECT 2, with no empty tail, so
        /// SELECT 2 is returned trimmed. If every piece is blank, as with ;;, the whole input is
        /// returned trimmed.
        /// </summary>
        public static string ExtractLastStatement(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;
            List<string> statements = SplitStatements(sql);
            for (int i = statements.Count - 1; i >= 0; i--)
            {
                string trimmed = statements[i].Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    return trimmed;
            }
            return sql.Trim();
        }

        private static List<string> SplitStatements(string sql)
        {
            List<string> stmts = new List<string>();
            StringBuilder current = new StringBuilder();
            int len = sql.Length;
            for (int i = 0; i < len; i++)
            {
                char ch = sql[i];

                // A doubled quote is an escaped quote and keeps the string open, so 'a;''b' stays
                // whole, and an unclosed string runs to the end. At the closing quote i stays on
                // it and the loop increment steps past.
                if (ch == '\'')
                {
                    current.Append(ch);
                    i++;
                    while (i < len)
                    {
                        current.Append(sql[i]);
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < len && sql[i + 1] == '\'')
                            {
                                current.Append(sql[i + 1]);
                                i += 2;
                                continue;
                            }
                            break;
                        }
                        i++;
                    }
                    continue;
                }

                // The line comment is copied up to and including its newline; without a newline it
                // takes the rest of the input.
                if (ch == '-' && i + 1 < len && sql[i + 1] == '-')
                {
                    while (i < len && sql[i] != '\n')
                        current.Append(sql[i++]);
                    if (i < len)
                        current.Append(sql[i]);
                    continue;
                }

                if (ch == '/' && i + 1 < len && sql[i + 1] == '*')
                {
                    current.Append(sql[i]);
                    current.Append(sql[i + 1]);
                    i += 2;
                    while (i < len && (sql[i] != '*' || i + 1 >= len || sql[i + 1] != '/'))
                        current.Append(sql[i++]);
                    if (i + 1 < len)
                    {
                        current.Append(sql[i]);
                        current.Append(sql[i + 1]);
                        i++;
                    }
                    continue;
                }

                if (ch == ';')
                {
                    stmts.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(ch);
            }

            if (current.Length > 0)
                stmts.Add(current.ToString());
            return stmts;
        }

        /// <summary>
        /// Wraps the query as a derived table, so SELECT * FROM t becomes SELECT COUNT(*) FROM
        /// (SELECT * FROM t) AS __paging_count, which means the query must be valid as a subquery.
        /// Any failure, missing result or exception yields 0, so 0 does not tell an empty result
        /// from an error.
        /// </summary>
        public static long RunCountQuery(string dbRef, string sql)
        {
            try
            {
                string countSql = "SELECT COUNT(*) FROM (" + sql + ") AS __paging_count";
                int rc = DataExecuteReference.execute_sql_query_api(dbRef, countSql, out IntPtr tData, out int tRows, out int tCols, "", out IntPtr errPtr);
                if (rc != 0 || tData == IntPtr.Zero || tRows < 2)
                {
                    string err = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) ?? "" : "no result";
                    if (errPtr != IntPtr.Zero)
                        DataExecuteReference.free_string(errPtr);
                    NativeLogger.Error($"SqlEditorHelper: COUNT query failed — {err}", null);
                    return 0;
                }
                IntPtr[] tPtrs = new IntPtr[tRows * tCols];
                Marshal.Copy(tData, tPtrs, 0, tPtrs.Length);
                // With the header in row 0, index tCols is row 1, column 0, which holds the count;
                // unparsable text gives 0.
                string cntStr = NativeString.Utf8(tPtrs[tCols]) ?? "0";
                DataExecuteReference.free_table(tData, tRows, tCols);
                return long.TryParse(cntStr, out long c) ? c : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns one line per table in the form Table: name (column type, column type), or only
        /// Table: name when DESCRIBE fails. A blank or unknown name, a failed connection, no tables
        /// or any exception gives an empty string.
        /// </summary>
        public static string GetSchemaContext(string selectedName, Dictionary<string, (string ServerType, string? Location)> dbInfo)
        {
            if (string.IsNullOrWhiteSpace(selectedName) || !dbInfo.TryGetValue(selectedName, out var info))
                return string.Empty;

            try
            {
                // MySQL entries connect to their stored Location, while any other server type
                // opens the on-disk path found for the database name.
                string dbPath = info.ServerType == "mysql" ? info.Location! : new obdanor.addin.Helpers.DBPathHelper().GetInDiskDBPath(selectedName);
                UdfResult<string> res = DataExecuteReference.CreateDatabaseConnectionApi(info.ServerType, dbPath, 0);
                if (!res.Success || res.NativeHandle == IntPtr.Zero)
                    return string.Empty;

                int rc = DataExecuteReference.get_table_data_api(res.NativeHandle, "SHOW TABLES", out IntPtr tblData, out int tblRows, out int tblCols, out IntPtr _);
                if (rc != 0 || tblData == IntPtr.Zero || tblRows < 2)
                {
                    if (tblData != IntPtr.Zero) DataExecuteReference.free_table(tblData, tblRows, tblCols);
                    return string.Empty;
                }

                IntPtr[] tblPtrs = new IntPtr[tblRows * tblCols];
                Marshal.Copy(tblData, tblPtrs, 0, tblPtrs.Length);
                List<string> tables = new List<string>();
                for (int i = 1; i < tblRows; i++)
                {
                    string tName = NativeString.Utf8(tblPtrs[i * tblCols]) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(tName)) tables.Add(tName);
                }
                DataExecuteReference.free_table(tblData, tblRows, tblCols);

                if (tables.Count == 0) return string.Empty;

                StringBuilder schemaInfo = new StringBuilder();
                foreach (var tName in tables)
                {
                    // Embedded double quotes are doubled so the name stays inside one
                    // double-quoted identifier.
                    string escapedName = tName.Replace("\"", "\"\"");
                    rc = DataExecuteReference.get_table_data_api(res.NativeHandle, $"DESCRIBE \"{escapedName}\"", out IntPtr colData, out int colRows, out int colCols, out IntPtr _);
                    if (rc != 0 || colData == IntPtr.Zero)
                    {
                        schemaInfo.AppendLine($"Table: {tName}");
                        continue;
                    }

                    IntPtr[] colPtrs = new IntPtr[colRows * colCols];
                    Marshal.Copy(colData, colPtrs, 0, colPtrs.Length);
                    List<string> columns = new List<string>();
                    for (int i = 1; i < colRows; i++)
                    {
                        string cName = NativeString.Utf8(colPtrs[i * colCols]) ?? string.Empty;
                        // Each DESCRIBE row holds the column name in its first field and the type
                        // in its second.
                        string cType = NativeString.Utf8(colPtrs[i * colCols + 1]) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(cName))
                            columns.Add($"{cName} {cType}");
                    }
                    DataExecuteReference.free_table(colData, colRows, colCols);
                    schemaInfo.AppendLine($"Table: {tName} ({string.Join(", ", columns)})");
                }
                return schemaInfo.ToString();
            }
            catch { return string.Empty; }
        }
    }
}
