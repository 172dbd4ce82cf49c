/*
 * Sequential ANSI structs that mirror native results: a status record with a code, a flag and
 * pointers, and a matrix with rows and columns.
 */
using System;
using System.Runtime.InteropServices;

namespace obdanor.addin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ApiResultNative
    {
        public int Code;
        public int Success; // 0 = failure, 1 = success
        public IntPtr Message;
        public IntPtr Data;
        public IntPtr HandlerPtr;
    }

    // Matrix payload returned from the native engine to Excel.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CsvResult
    {
        /// <summary>
        /// rows and cols give the shape of the block that data points to.
        /// </summary>
        public int rows;
        public int cols;
        public IntPtr data;
    }
}
