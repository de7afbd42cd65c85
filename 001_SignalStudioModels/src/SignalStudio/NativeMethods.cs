/*
 * Declares the user32 functions for listing top-level windows and reading or setting their titles
 * as P/Invoke signatures, with Unicode marshaling for the text calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SignalStudio
{
    /// <summary>
    /// The user32 window functions that <see cref="WindowHelper"/> calls.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// EnumWindows keeps calling this callback once per window while it returns true, and stops
        /// at the first false.
        /// </summary>
        public delegate bool EnumWindowProc(IntPtr hWnd, int lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// maxCount includes the terminating null, so a buffer of GetWindowTextLength plus one
        /// holds the whole title.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowText(IntPtr hWnd, string text);
    }
}
