using System;
using System.Runtime.InteropServices;

namespace obdanor.addin.Interop
{
    // Local mirror of the native TableInfoExport struct.
    [StructLayout(LayoutKind.Sequential)]
    internal struct TableInfoExport
    {
        /// <summary>
        /// Mirrors the native struct: on x64, Name sits at 0, RowCount at 8 and ColCount at 16, and
        /// the pad makes the size 24.
        /// </summary>
        public IntPtr Name;
        public long RowCount;
        public int ColCount;
        private int _pad;
    }
}
