/*
 * Declares two user32 imports: one sets a window's show state without waiting for it, the other
 * brings a window to the foreground.
 */
using System.Runtime.InteropServices;

namespace KeyCaps.Core.Interop;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);
}
