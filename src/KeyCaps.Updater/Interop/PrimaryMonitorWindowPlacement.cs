using System.Windows;

namespace KeyCaps.Core.Interop;

internal static class PrimaryMonitorWindowPlacement
{
    /// <summary>
    /// Centres the window on the primary monitor's work area (the screen without the taskbar),
    /// which is in the same device-independent units as Left and Top.
    /// </summary>
    public static void CenterWindow(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        // With SizeToContent the height is unknown until layout; a later call centres it then.
        if (double.IsNaN(width) || double.IsNaN(height))
        {
            return;
        }

        window.Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
        window.Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
    }
}
