using System.ComponentModel;
using System.Diagnostics;
using KeyCaps.Logging;

namespace KeyCaps.Core.Updates;

public static class UpdaterProcessLauncher
{
    /// <summary>A process that fails to start is logged and gives null, for the caller to report.</summary>
    public static Process? Start(ProcessStartInfo startInfo)
    {
        try
        {
            return Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            AppLog.For("UpdaterProcessLauncher").Error(ex, "无法启动进程：{FileName}", startInfo.FileName);
            return null;
        }
    }
}
