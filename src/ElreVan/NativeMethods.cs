/*
 * Declares Win32 interop: sequential-layout structs matching COPYDATASTRUCT and RECT, and the
 * gdi32 import that frees a GDI object handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ElreVan
{
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        /// <summary>
        /// Size in bytes of the block that lpData points to.
        /// </summary>
        public int cbData;
        public IntPtr lpData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    internal static class NativeMethods
    {
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteObject(IntPtr hObject);
    }
}
