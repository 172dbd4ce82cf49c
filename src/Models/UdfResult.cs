/*
 * Wraps a UDF outcome as success or failure with a numeric code and a native handle, created
 * through the Ok and Fail factories. The outcome is then turned into an Excel cell value. Both the
 * ToString override and ToExcelValue prefix failures with "ERROR: ", but only ToExcelValue passes
 * an object[,] through unchanged.
 */
using System;

namespace obdanor.addin.Models
{
    public class UdfResult<T>
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public T Result { get; set; }

        public int Code { get; set; }

        public IntPtr NativeHandle { get; set; }

        public static UdfResult<T> Ok(
            T result,
            int code = 0,
            IntPtr handle = new IntPtr())
        {
            return new UdfResult<T>
            {
                Success = true,
                Result = result,
                Code = code,
                Error = null,
                NativeHandle = handle
            };
        }

        public static UdfResult<T> Fail(
            string error,
            int code = -1)
        {
            return new UdfResult<T>
            {
                Success = false,
                Result = default,
                Error = error,
                Code = code,
                NativeHandle = IntPtr.Zero
            };
        }

        public override string ToString()
        {
            if (!Success) return "ERROR: " + this.Error;
            // A successful but null Result gives an empty string instead of null.
            return Result?.ToString() ?? string.Empty;
        }
    }

    public static class UdfResultExtensions
    {
        /// <summary>
        /// Unwrap an UdfResult<T> into exactly what Excel expects:
        ///  • on success: object[,] if T is one, else T.ToString()
        ///  • on failure: "ERROR: …"
        /// </summary>
        public static object ToExcelValue<T>(this UdfResult<T> r)
        {
            if (r == null)
                return "ERROR: null result";

            if (!r.Success)
                return "ERROR: " + (r.Error ?? "unknown");

            // This check comes before the array test, so a successful null result becomes an empty
            // cell and ToString is never called on null.
            if (r.Result == null)
                return string.Empty;

            // If it’s already an object[,], just hand it back
            if (r.Result is object[,] array)
                return array;

            // Otherwise fall back to ToString()
            return r.Result.ToString();
        }
    }

}
