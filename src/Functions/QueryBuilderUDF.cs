/*
 * Exposes worksheet functions that pass a database reference, a table name and query arguments to
 * native query calls, then turn the native output into cells. The table functions share one path:
 * they default the limit and call a native API that fills out-pointers for values, rows, cols and
 * error. A nonzero return code becomes a one-cell "ERROR: " array; otherwise MarshalTableResult
 * copies the cell strings into object[,] and frees the native table. Each function frees the
 * native error string in its finally block. EX.LOOKUP follows the same pattern but returns one
 * string and frees both of its strings. Exceptions come back as error text and are not thrown into
 * Excel.
 */
using ExcelDna.Integration;
using obdanor.addin.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace obdanor.addin.Functions
{
    /// <summary>
    /// Holds no state, so each function call depends only on its arguments and the native side.
    /// </summary>
    public static class QueryBuilderUDF
    {
        /// <summary>
        /// Reads a native table of rows*cols UTF-8 string pointers in row-major order, so cell (r,
        /// c) is at index r*cols+c. For example, with rows=3 and cols=2, cell (2, 1) is at index 5.
        /// A pointer that decodes to null becomes an empty string. This method takes ownership of
        /// valuesPtr and frees it, so callers must not use or free it afterwards.
        /// </summary>
        private static object[,] MarshalTableResult(IntPtr valuesPtr, int rows, int cols)
        {
            var result = new object[rows, cols];
            var ptrs = new IntPtr[rows * cols];
            // Copies the pointer values into a managed array so each one can be indexed and
            // decoded.
            Marshal.Copy(valuesPtr, ptrs, 0, ptrs.Length);

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = NativeString.Utf8(ptrs[r * cols + c]) ?? string.Empty;

            // Runs only after every cell has been decoded into a managed string, because freeing
            // earlier would leave the decoder reading released memory.
            DataExecuteReference.free_table(valuesPtr, rows, cols);
            return result;
        }

        /// <summary>
        /// Turns the columns argument into one pipe-separated list for the native query. A string
        /// is only trimmed, so "a|b" passes straight through.
        /// </summary>
        private static string ParseColumnsArg(object columns)
        {
            if (columns is string s)
                return s.Trim();

            // Inline arrays and range references both arrive as a 2-D array and are read row by
            // row, left to right. For example, {"id","", " name "} gives "id|name". Duplicates are
            // kept.
            if (columns is object[,] arr)
            {
                var names = new List<string>();
                for (int r = 0; r < arr.GetLength(0); r++)
                    for (int c = 0; c < arr.GetLength(1); c++)
                    {
                        var cell = arr[r, c];
                        // Blank, omitted and null cells, and cells whose text is only whitespace,
                        // are skipped so they don't add empty names between pipes.
                        if (cell != null && !(cell is ExcelEmpty) && !(cell is ExcelMissing))
                        {
                            var cellText = cell.ToString().Trim();
                            if (!string.IsNullOrEmpty(cellText))
                                names.Add(cellText);
                        }
                    }
                // An array with no usable names joins to an empty string, which the callers report
                // as "No column names provided".
                return string.Join("|", names);
            }

            // Any other value, such as a number or a bool, is used as its text form. Null and an
            // omitted or empty argument give an empty string, which callers reject.
            if (columns is ExcelEmpty || columns is ExcelMissing)
                return string.Empty;
            return (columns?.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Wraps a message in a 1x1 array so a spilling formula shows readable error text in one
        /// cell instead of an Excel error value.
        /// </summary>
        private static object[,] ErrorResult(string message)
        {
            return new object[,] { { "ERROR: " + message } };
        }

        [ExcelFunction(Name = "EX.DISTINCT", Category = "DataExecuter",
            Description = "Returns distinct combinations of the specified columns. Pass column names as an inline array {\"col1\",\"col2\"} or a range reference.",
            IsThreadSafe = false)]
        public static object[,] CX_Distinct(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "columns", Description = "Column names — inline array {\"col1\",\"col2\"} or range reference")] object columns,
            [ExcelArgument(Name = "limit", Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // A zero or negative limit, including an omitted one (which arrives as 0 for an int
            // argument), becomes 10000.
            if (limit <= 0) limit = 10000;

            var columnsSpec = ParseColumnsArg(columns);
            // Rejects the call before the native API runs when no column names were found.
            if (string.IsNullOrEmpty(columnsSpec))
                return ErrorResult("No column names provided");

            // Both pointers start at zero so the finally block can tell whether the native call
            // set an error string.
            IntPtr outPtr = IntPtr.Zero, outError = IntPtr.Zero;
            try
            {
                var rc = QueryBuilderReference.distinct_columns_api(
                    dbRef, tableName, columnsSpec, limit,
                    out outPtr, out int rows, out int cols, out outError);

                // Message order: decoded native error text, then "Unknown error" if that text
                // decodes to null, then the bare return code when no error pointer was set.
                if (rc != 0)
                    return ErrorResult(outError != IntPtr.Zero
                        ? NativeString.Utf8(outError) ?? "Unknown error"
                        : $"Native error code {rc}");

                // On success the table passes to MarshalTableResult, which frees it. Only the
                // error string is left for the finally block.
                return MarshalTableResult(outPtr, rows, cols);
            }
            catch (Exception ex)
            {
                return ErrorResult(ex.Message);
            }
            finally
            {
                // Runs on every path, including success and caught exceptions, so a native error
                // string is released exactly once here.
                if (outError != IntPtr.Zero) DataExecuteReference.free_string(outError);
            }
        }

        /// <summary>
        /// Follows the same steps as EX.DISTINCT, including the column parsing, limit default and
        /// error handling, but calls select_columns_api.
        /// </summary>
        [ExcelFunction(Name = "EX.SELECT", Category = "DataExecuter",
            Description = "Returns only the specified columns from a table. Pass column names as an inline array {\"col1\",\"col2\"} or a range reference.",
            IsThreadSafe = false)]
        public static object[,] CX_Select(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "columns", Description = "Column names — inline array {\"col1\",\"col2\"} or range reference")] object columns,
            [ExcelArgument(Name = "limit", Description = "Maximum rows to return (default 10000)")] int limit)
        {
            if (limit <= 0) limit = 10000;

            var columnsSpec = ParseColumnsArg(columns);
            if (string.IsNullOrEmpty(columnsSpec))
                return ErrorResult("No column names provided");

            IntPtr outPtr = IntPtr.Zero, outError = IntPtr.Zero;
            try
            {
                var rc = QueryBuilderReference.select_columns_api(
                    dbRef, tableName, columnsSpec, limit,
                    out outPtr, out int rows, out int cols, out outError);

                if (rc != 0)
                    return ErrorResult(outError != IntPtr.Zero
                        ? NativeString.Utf8(outError) ?? "Unknown error"
                        : $"Native error code {rc}");

                return MarshalTableResult(outPtr, rows, cols);
            }
            catch (Exception ex)
            {
                return ErrorResult(ex.Message);
            }
            finally
            {
                if (outError != IntPtr.Zero) DataExecuteReference.free_string(outError);
            }
        }

        [ExcelFunction(Name = "EX.TOPN", Category = "DataExecuter", IsThreadSafe = false,
            Description = "Returns the first N rows of a table with a header row.")]
        public static object[,] CX_TopN(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "N", Description = "Number of rows to return")] int n)
        {
            // Unlike the limit-based functions, a zero or negative N is an error and is not
            // replaced by a default. An omitted N arrives as 0 and is reported here.
            if (n <= 0) return ErrorResult("N must be greater than 0");
            IntPtr valuesPtr = IntPtr.Zero, errorPtr = IntPtr.Zero;
            try
            {
                // Filled only by the native call; on a nonzero return code they are ignored.
                int rows, cols;
                var rc = QueryBuilderReference.top_n_table_api(
                    dbRef, tableName, n,
                    out valuesPtr, out rows, out cols, out errorPtr);
                if (rc != 0)
                    return ErrorResult(errorPtr != IntPtr.Zero
                        ? NativeString.Utf8(errorPtr) ?? "Unknown error"
                        : $"Native error code {rc}");
                // The native table is freed inside MarshalTableResult; the finally block frees
                // only the error string.
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception ex) { return ErrorResult(ex.Message); }
            finally { if (errorPtr != IntPtr.Zero) DataExecuteReference.free_string(errorPtr); }
        }

        [ExcelFunction(Name = "EX.SEARCH.TABLE", Category = "DataExecuter", IsThreadSafe = false,
            Description = "Search for a value across one or more columns. Returns matching rows with a header.")]
        public static object[,] CX_SearchTable(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table to search")] string tableName,
            [ExcelArgument(Name = "search_value", Description = "Text to find (case-insensitive, partial match)")] string searchValue,
            [ExcelArgument(Name = "search_columns", Description = "Pipe-separated column names to search in, or * for all text columns")] string searchColumns,
            [ExcelArgument(Name = "limit", Description = "Maximum rows to return (default 10000)")] int limit)
        {
            if (limit <= 0) limit = 10000;
            IntPtr valuesPtr = IntPtr.Zero, errorPtr = IntPtr.Zero;
            try
            {
                int rows, cols;
                // A null or empty column list is sent as "*". searchValue is passed on unchanged,
                // even when it is null.
                var rc = QueryBuilderReference.search_table_api(
                    dbRef, tableName, searchValue,
                    string.IsNullOrEmpty(searchColumns) ? "*" : searchColumns,
                    limit, out valuesPtr, out rows, out cols, out errorPtr);
                // Uses the same error message order as the other table functions.
                if (rc != 0)
                    return ErrorResult(errorPtr != IntPtr.Zero
                        ? NativeString.Utf8(errorPtr) ?? "Unknown error"
                        : $"Native error code {rc}");
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception ex) { return ErrorResult(ex.Message); }
            finally { if (errorPtr != IntPtr.Zero) DataExecuteReference.free_string(errorPtr); }
        }

        [ExcelFunction(Name = "EX.FILTER.TABLE", Category = "DataExecuter", IsThreadSafe = false,
            Description = "Filter a table using column conditions and optional sort. Returns matching rows with a header.")]
        public static object[,] CX_FilterTable(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table to filter")] string tableName,
            [ExcelArgument(Name = "filter_spec", Description = "Pipe-separated conditions: col=val|col2>val2|col3 LIKE %abc%. Operators: = != < > <= >= LIKE NOT LIKE")] string filterSpec,
            [ExcelArgument(Name = "sort_spec", Description = "Optional pipe-separated sort: col1 ASC|col2 DESC")] string sortSpec,
            [ExcelArgument(Name = "limit", Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // Uses the same limit default as the other table functions.
            if (limit <= 0) limit = 10000;
            IntPtr valuesPtr = IntPtr.Zero, errorPtr = IntPtr.Zero;
            try
            {
                int rows, cols;
                // A null sortSpec is sent as an empty string, while filterSpec is passed as given.
                // Parsing and checking of both specs happens on the native side.
                var rc = QueryBuilderReference.filter_table_api(
                    dbRef, tableName, filterSpec, sortSpec ?? string.Empty,
                    limit, out valuesPtr, out rows, out cols, out errorPtr);
                if (rc != 0)
                    return ErrorResult(errorPtr != IntPtr.Zero
                        ? NativeString.Utf8(errorPtr) ?? "Unknown error"
                        : $"Native error code {rc}");
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception ex) { return ErrorResult(ex.Message); }
            finally { if (errorPtr != IntPtr.Zero) DataExecuteReference.free_string(errorPtr); }
        }

        [ExcelFunction(Name = "EX.SORT.TABLE", Category = "DataExecuter", IsThreadSafe = false,
            Description = "Sort a table by one or more columns. Returns all rows with a header.")]
        public static object[,] CX_SortTable(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table to sort")] string tableName,
            [ExcelArgument(Name = "sort_spec", Description = "Pipe-separated sort: col1 ASC|col2 DESC")] string sortSpec,
            [ExcelArgument(Name = "limit", Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // Uses the same limit default as the other table functions.
            if (limit <= 0) limit = 10000;
            IntPtr valuesPtr = IntPtr.Zero, errorPtr = IntPtr.Zero;
            try
            {
                int rows, cols;
                // A null sortSpec is sent as an empty string. The native API decides how to handle
                // an empty sort.
                var rc = QueryBuilderReference.sort_table_api(
                    dbRef, tableName, sortSpec ?? string.Empty,
                    limit, out valuesPtr, out rows, out cols, out errorPtr);
                if (rc != 0)
                    return ErrorResult(errorPtr != IntPtr.Zero
                        ? NativeString.Utf8(errorPtr) ?? "Unknown error"
                        : $"Native error code {rc}");
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception ex) { return ErrorResult(ex.Message); }
            finally { if (errorPtr != IntPtr.Zero) DataExecuteReference.free_string(errorPtr); }
        }

        // --- EX.LOOKUP ---

        [ExcelFunction(Name = "EX.LOOKUP", Description = "Lookup a value in a table", Category = "ExcelNativeExtenetion")]
        public static object CX_LOOKUP(
            [ExcelArgument(Name = "db_ref", Description = "Database reference (from EX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "lookup_value", Description = "Value to find")] string lookupValue,
            [ExcelArgument(Name = "lookup_column", Description = "Column name to search in")] string lookupColumn,
            [ExcelArgument(Name = "return_column", Description = "Column name to return value from")] string returnColumn)
        {
            // Both pointers start at zero so the finally block frees only strings the native call
            // actually set.
            IntPtr outValue = IntPtr.Zero, outError = IntPtr.Zero;
            try
            {
                // Uses a different native API that returns one value string instead of a table.
                var rc = ExcelNativeFunctionExtentionsReference.lookup_value_in_table_api(
                    dbRef, tableName, lookupValue, lookupColumn, returnColumn, out outValue, out outError);

                if (rc != 0)
                {
                    // Native strings are UTF-8, decoded as the table functions decode them.
                    var errorMsg = outError != IntPtr.Zero
                        ? NativeString.Utf8(outError) ?? "Unknown error"
                        : $"Native error code {rc}";
                    // Returns plain text rather than a 1x1 array, because this function yields a
                    // single value.
                    return "ERROR: " + errorMsg;
                }

                // A null value pointer, or one that decodes to null, gives an empty string, so a
                // found-but-empty value and a missing pointer look the same.
                return outValue != IntPtr.Zero ? (NativeString.Utf8(outValue) ?? string.Empty) : string.Empty;
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
            finally
            {
                // The finally block runs after the return expression above has been evaluated, so
                // the value is already copied into a managed string before its native memory is
                // freed.
                if (outValue != IntPtr.Zero) DataExecuteReference.free_string(outValue);
                if (outError != IntPtr.Zero) DataExecuteReference.free_string(outError);
            }
        }
    }
}
