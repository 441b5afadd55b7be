/*
 * Declares P/Invoke signatures for three user32 functions: getting the foreground window handle,
 * copying a window's title into a caller-sized buffer, and getting the thread and process ids that
 * own a window.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TokenHubDesktop
{
    internal static class Native
    {
        [DllImport("user32.dll", SetLastError = false)]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll", SetLastError = false)]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
