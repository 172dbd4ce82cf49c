using System;
using System.Runtime.InteropServices;
using System.Text;

namespace obdanor.addin.Interop
{
    internal static class NativeString
    {
        /// <summary>
        /// Decodes a NUL-terminated UTF-8 string owned by the native side; a zero pointer gives null.
        /// The native memory is not freed here.
        /// </summary>
        public static string Utf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0)
                length++;
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
