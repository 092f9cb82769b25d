/*
 * Declares two user32.dll imports that read a window's title text by handle, with SetLastError set
 * so failures can be checked afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EDIs.Bridge.Interop
{
    internal static class User32
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
