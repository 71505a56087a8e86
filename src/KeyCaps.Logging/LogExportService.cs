/*
 * Packs recent log files, a generated README and, optionally, the configuration file into a zip
 * for problem reports. TryExportZip reads the directory from AppLog.LogDirectory, which configures
 * logging as a side effect. It then selects the newest matching log files across all
 * subdirectories, recreates the destination archive and fills it through AddTextEntry and
 * AddFileEntry. Every failure is reported through the return value and errorMessage instead of an
 * exception, and is also written as a warning.
 */
using System.IO.Compression;
using System.Globalization;

namespace KeyCaps.Logging;

/// <summary>导出诊断日志 zip 所需的进程元信息。</summary>
public sealed class LogExportManifest
{
    public required string ProductName { get; init; }
    public required string Version { get; init; }
    public string? FrameworkDescription { get; init; }
    public string? ConfigPath { get; init; }
    public string? ProcessPath { get; init; }
    /// <summary>
    /// TryExportZip treats zero or negative values as 1, so at least one file is exported.
    /// </summary>
    public int MaxLogFileCount { get; init; } = 14;
    public bool IncludeConfigFile { get; init; } = true;
}

/// <summary>将 AppLog 目录中的近期日志打包为 zip，便于用户反馈问题。</summary>
public static class LogExportService
{
    /// <summary>
    /// Only files whose names match this pattern are exported, searched recursively so that daily
    /// subfolders are included.
    /// </summary>
    private const string LogFilePattern = "keycaps*.log";

    /// <summary>将近期日志与环境信息写入 zip。</summary>
    public static bool TryExportZip(string destinationPath, LogExportManifest manifest, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            errorMessage = "未指定导出路径。";
            return false;
        }

        try
        {
            var logDir = AppLog.LogDirectory;
            // Reading LogDirectory creates the directory during configuration, so this fails only
            // if the directory was removed after that.
            if (!Directory.Exists(logDir))
            {
                errorMessage = "日志目录不存在。";
                return false;
            }

            // Sorts by last write time, newest first, and keeps the first N; with 20 matches and a
            // limit of 14, the 6 oldest are left out.
            var logFiles = Directory
                .EnumerateFiles(logDir, LogFilePattern, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(Math.Max(1, manifest.MaxLogFileCount))
                .ToArray();
            if (logFiles.Length == 0)
            {
                errorMessage = "未找到可导出的日志文件。";
                return false;
            }

            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);
            // ZipFile.Open in Create mode needs a destination that does not exist yet, so any
            // earlier export at this path is replaced.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            // The archive is written out when this block disposes it, which happens before success
            // is logged.
            using (var archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create))
            {
                AddTextEntry(archive, "README.txt", BuildReadme(manifest, logDir, logFiles));
                foreach (var filePath in logFiles)
                {
                    // Zip entry names use '/', so a file at d1\keycaps.log under the log directory
                    // is stored as logs/d1/keycaps.log.
                    var relativePath = Path.GetRelativePath(logDir, filePath).Replace(
                        Path.DirectorySeparatorChar,
                        '/').Replace(Path.AltDirectorySeparatorChar, '/');
                    AddFileEntry(archive, $"logs/{relativePath}", filePath);
                }

                // Uses the same three checks as BuildReadme, so the README lists
                // config/config.json exactly when the file is added.
                if (manifest.IncludeConfigFile
                    && !string.IsNullOrWhiteSpace(manifest.ConfigPath)
                    && File.Exists(manifest.ConfigPath))
                {
                    AddFileEntry(archive, "config/config.json", manifest.ConfigPath);
                }
            }

            AppLog.Info("诊断日志已导出：{Destination}，包含 {LogCount} 个日志文件",
                destinationPath, logFiles.Length);
            return true;
        }
        catch (Exception ex)
        {
            // Any I/O or zip failure becomes a false result with the exception message; the caller
            // never sees the exception.
            errorMessage = ex.Message;
            AppLog.Warning(ex, "导出诊断日志失败：{Destination}", destinationPath);
            return false;
        }
    }

    /// <summary>
    /// Uses the same relative paths as the archive entries, so every listed name matches a file in
    /// the zip.
    /// </summary>
    private static string BuildReadme(
        LogExportManifest manifest,
        string logDirectory,
        IReadOnlyList<string> logFiles)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("KeyCaps 诊断日志包");
        sb.AppendLine("====================");
        sb.AppendLine();
        sb.AppendLine($"导出时间（本地）: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"产品: {manifest.ProductName}");
        sb.AppendLine($"版本: {manifest.Version}");
        if (!string.IsNullOrWhiteSpace(manifest.FrameworkDescription))
            sb.AppendLine($"运行时: {manifest.FrameworkDescription}");
        sb.AppendLine($"操作系统: {Environment.OSVersion}");
        sb.AppendLine($"64 位系统: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"64 位进程: {Environment.Is64BitProcess}");
        sb.AppendLine($"机器名: {Environment.MachineName}");
        sb.AppendLine($"用户名: {Environment.UserName}");
        sb.AppendLine($"UI 语言: {CultureInfo.CurrentUICulture.Name}");
        if (!string.IsNullOrWhiteSpace(manifest.ProcessPath))
            sb.AppendLine($"程序路径: {manifest.ProcessPath}");
        if (!string.IsNullOrWhiteSpace(manifest.ConfigPath))
            sb.AppendLine($"配置文件: {manifest.ConfigPath}");
        sb.AppendLine($"日志目录: {logDirectory}");
        sb.AppendLine();
        sb.AppendLine("包含文件:");
        sb.AppendLine("- README.txt（本说明）");
        foreach (var filePath in logFiles)
        {
            var info = new FileInfo(filePath);
            var relativePath = Path.GetRelativePath(logDirectory, filePath).Replace(
                Path.DirectorySeparatorChar,
                '/').Replace(Path.AltDirectorySeparatorChar, '/');
            // Size and time are read from disk while the README is built, before the files are
            // copied into the archive.
            sb.AppendLine($"- logs/{relativePath} ({info.Length:N0} 字节, 修改于 {info.LastWriteTime:yyyy-MM-dd HH:mm:ss})");
        }

        if (manifest.IncludeConfigFile
            && !string.IsNullOrWhiteSpace(manifest.ConfigPath)
            && File.Exists(manifest.ConfigPath))
        {
            sb.AppendLine("- config/config.json（当前配置快照，便于复现问题）");
        }

        sb.AppendLine();
        sb.AppendLine("请将此 zip 文件发送给开发者以便排查问题。");
        sb.AppendLine("排查 Caps / 输入异常时可搜索日志关键字：CapsDiag、CapsLock、KeyCapture。");
        return sb.ToString();
    }

    private static void AddTextEntry(ZipArchive archive, string entryName, string content)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // The writer is disposed before the entry stream (reverse declaration order), which
        // flushes the text into the entry; Encoding.UTF8 writes a byte order mark first.
        using var writer = new StreamWriter(
            stream,
            System.Text.Encoding.UTF8);
        writer.Write(content);
    }

    private static void AddFileEntry(ZipArchive archive, string entryName, string sourcePath)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var entryStream = entry.Open();
        // ReadWrite and Delete sharing allows a log file that another handle still holds open for
        // writing or deletion to be read.
        using var fileStream = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        fileStream.CopyTo(entryStream);
    }
}
