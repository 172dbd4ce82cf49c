using System;
using System.Runtime.InteropServices;

namespace obdanor.addin.Interop
{
    // Local mirror of the native DatabaseMetaDataExport struct.
    [StructLayout(LayoutKind.Sequential)]
    internal struct DatabaseMetaDataExport
    {
        /// <summary>
        /// Sequential layout mirrors the native struct field for field.
        /// </summary>
        public int TableCount;
        /// <summary>
        /// The explicit pad puts FileSizeBytes at offset 8 and Tables at 16; removing it or moving
        /// fields breaks the match with the native layout.
        /// </summary>
        private int _pad;
        public long FileSizeBytes;
        public IntPtr Tables;
    }
}
