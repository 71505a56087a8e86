/*
 * Moves the updater out of its install directory before it does any work. When the running
 * executable sits in the install directory, it syncs a runtime copy into a LocalAppData directory
 * derived from that install path. It then starts that copy with the same arguments, rebuilt into
 * one command line, and exits. A false result means relocation did not apply and the caller
 * continues in place. A true result means relocation was attempted and failed, with errorMessage
 * set. On success the method never returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using KeyCaps.Core.Updates;
using KeyCaps.Logging;
using Serilog;

namespace KeyCaps.Updater;

internal static class UpdaterSelfRelocator
{
    private static readonly ILogger Log = AppLog.For("UpdaterSelfRelocator");

    public static bool TryRelaunchFromLocalAppData(UpdaterArguments args, out string? errorMessage)
    {
        errorMessage = null;

        string? currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath) || string.IsNullOrWhiteSpace(args.InstallDirectory))
        {
            return false;
        }

        // Paths are made full and their trailing separators trimmed, so "C:\App\" and "C:\App"
        // compare equal; the comparisons below also ignore case.
        string currentDirectory = Path.GetFullPath(Path.GetDirectoryName(currentPath)!)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string installDirectory = Path.GetFullPath(args.InstallDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string runtimeDirectory = Path.GetFullPath(UpdateLauncher.GetLocalAppDataUpdaterDirectory(installDirectory))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // A copy already started from the runtime directory ends here and keeps running where it
        // is.
        if (string.Equals(currentDirectory, runtimeDirectory, StringComparison.OrdinalIgnoreCase))
        {
            Log.Information("Updater 已在 LocalAppData 运行时目录中运行：{Directory}", currentDirectory);
            return false;
        }

        // Only a copy launched from the install directory is moved; any other location runs in
        // place.
        if (!string.Equals(currentDirectory, installDirectory, StringComparison.OrdinalIgnoreCase))
        {
            Log.Information(
                "Updater 不在安装目录中，跳过自迁移：current={CurrentDirectory} install={InstallDirectory}",
                currentDirectory,
                installDirectory);
            return false;
        }

        try
        {
            UpdateLauncher.SyncUpdaterRuntime(installDirectory);
            string runtimeUpdaterPath = UpdateLauncher.GetLocalAppDataUpdaterPath(installDirectory);
            // A runtime executable still missing after the sync is reported as a copy failure.
            if (!File.Exists(runtimeUpdaterPath))
            {
                errorMessage = "无法将更新程序复制到 LocalAppData。";
                Log.Warning("Updater 自迁移失败：{Reason}", errorMessage);
                return true;
            }

            Log.Information("Updater 将从安装目录迁移到 LocalAppData 运行：{TargetPath}", runtimeUpdaterPath);

            // UseShellExecute is false, so the file is started directly with the rebuilt argument
            // string, and its working directory is the runtime folder.
            Process? process = UpdaterProcessLauncher.Start(new ProcessStartInfo
            {
                FileName = runtimeUpdaterPath,
                Arguments = BuildArgumentString(args.ToCommandLineArgs()),
                WorkingDirectory = Path.GetDirectoryName(runtimeUpdaterPath) ?? installDirectory,
                UseShellExecute = false
            });

            // A null result from the launcher is treated as a failed start.
            if (process is null)
            {
                errorMessage = "无法从 LocalAppData 重新启动更新程序。";
                Log.Warning("Updater 自迁移失败：{Reason}", errorMessage);
                return true;
            }

            Log.Information("Updater 自迁移成功，当前进程即将退出。");
            // Exit code 0 ends this process here, and the relaunched copy carries on with the same
            // arguments.
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the sync or the launch becomes a failed relocation that carries
            // the exception's message.
            Log.Warning(ex, "更新程序自迁移失败");
            errorMessage = ex.Message;
            return true;
        }
    }

    /// <summary>
    /// Each item starting with "--" that has a following item is treated as an option, and only
    /// that next item is quoted. For example, ["--dir", "C:\My App"] becomes --dir "C:\My App". A
    /// "--" item at the end of the list is added alone.
    /// </summary>
    private static string BuildArgumentString(IEnumerable<string> args)
    {
        var result = new List<string>();
        using IEnumerator<string> enumerator = args.GetEnumerator();
        while (enumerator.MoveNext())
        {
            string value = enumerator.Current;
            if (value.StartsWith("--", StringComparison.Ordinal) && enumerator.MoveNext())
            {
                result.Add(value);
                result.Add(Quote(enumerator.Current));
            }
            else
            {
                result.Add(value);
            }
        }

        return string.Join(' ', result);
    }

    /// <summary>
    /// Empty values become "" so the argument is not dropped. Only values containing a space or a
    /// quote are wrapped; inner quotes are escaped as \", and backslashes that come before a quote
    /// or the closing quote are doubled so they stay literal.
    /// </summary>
    private static string Quote(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        if (!value.Contains('"') && !value.Contains(' '))
        {
            return value;
        }

        // Worked example: a\"b becomes a\\\"b, because the backslash before the quote is doubled
        // and the quote itself is escaped.
        string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
        // Worked example: C:\My Dir\ becomes "C:\My Dir\\".
        return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }
}
