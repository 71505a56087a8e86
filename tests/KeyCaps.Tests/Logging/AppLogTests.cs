/*
 * Exercises the process-wide AppLog and LogExportService against a temporary log directory per
 * test. Each test begins and ends with Shutdown, and files are read only after a Shutdown, because
 * that is when queued lines are written out. The tests check the line format and level filter, the
 * day-folder layout, stamped WriteFile blocks, zip export, rolling to numbered segments, recovery
 * after a failed file open, retention of old files, and the KEYCAPS_LOG_LEVEL override.
 */
using System.Globalization;
using System.IO.Compression;
using KeyCaps.Logging;

namespace KeyCaps.Tests.Logging;

// AppLog is process-wide, so every test that configures it runs in this collection, alone.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppLogCollection
{
    /// <summary>
    /// The definition and the Collection attribute on the test class meet through this name, so the
    /// two must stay equal.
    /// </summary>
    public const string Name = "AppLog";
}

[Collection(AppLogCollection.Name)]
public sealed class AppLogTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance, removed in Dispose.
    /// </summary>
    private readonly string _logDirectory = Directory.CreateTempSubdirectory("keycaps-log-").FullName;

    public AppLogTests()
    {
        // Code under other tests may have configured AppLog with defaults already.
        AppLog.Shutdown();
    }

    public void Dispose()
    {
        // Logging is shut down before its directory is deleted, so queued lines are not written
        // into a folder that is being removed.
        AppLog.Shutdown();
        Directory.Delete(_logDirectory, recursive: true);
    }

    /// <summary>
    /// Every test logs into its own folder; the optional change adjusts further settings before
    /// Configure sees them.
    /// </summary>
    private AppLogOptions Options(Action<AppLogOptions>? change = null)
    {
        var options = new AppLogOptions { LogDirectory = _logDirectory };
        change?.Invoke(options);
        return options;
    }

    // Shutdown drains and flushes the queue, so the files hold every line written before it.
    private static void Flush(AppLogOptions options)
    {
        AppLog.Shutdown();
        // Configuring again with the same options keeps AppLog usable for the rest of the test
        // after the flush.
        AppLog.Configure(options);
    }

    /// <summary>
    /// With daily subdirectories, files sit in a folder named for today's local date in yyyyMMdd
    /// form with invariant digits.
    /// </summary>
    private string TodayFile(string name) =>
        Path.Combine(_logDirectory, DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), name);

    [Fact]
    public void Lines_carry_level_and_source_in_the_daily_file()
    {
        AppLog.Configure(Options(o => o.Component = "TestComponent"));
        // The active path is known right after Configure, before anything has been logged.
        Assert.Equal(TodayFile("keycaps.log"), AppLog.ActiveLogFilePath);

        // The expected text shows the rendered forms: the number stays bare as 42, while the
        // string property on the next line comes out quoted as "x".
        AppLog.Info("你好 {Number}", 42);
        AppLog.For("Updater").Warning("来源 {Name}", "x");
        AppLog.Error(new InvalidOperationException("boom"), "失败");
        // Debug lies below the default minimum level, so this line must not reach the file.
        AppLog.Debug("below the minimum level");
        AppLog.Shutdown();

        var text = File.ReadAllText(TodayFile("keycaps.log"));
        Assert.Contains("[INF] [TestComponent] 你好 42", text);
        Assert.Contains("[WRN] [Updater] 来源 \"x\"", text);
        // The exception type and message follow on the line after the message text.
        Assert.Contains("[ERR] [TestComponent] 失败" + Environment.NewLine + "System.InvalidOperationException: boom", text);
        Assert.DoesNotContain("below the minimum level", text);
    }

    [Fact]
    public void WriteFile_appends_a_stamped_block_and_skips_blank_content()
    {
        AppLog.Configure(Options());
        // WriteFile writes straight into the log directory rather than the day folder, and each
        // call appends a new block.
        AppLog.WriteFile("diag.txt", "第一段");
        AppLog.WriteFile("diag.txt", "第二段");
        AppLog.WriteFile("blank.txt", "   ");

        var text = File.ReadAllText(Path.Combine(_logDirectory, "diag.txt"));
        // Each block opens with a bracketed timestamp to the millisecond on its own line; the
        // first block starts at the very beginning of the file.
        Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}\]\r?\n第一段\r?\n\[.*\]\r?\n第二段", text);
        Assert.False(File.Exists(Path.Combine(_logDirectory, "blank.txt")));
    }

    [Fact]
    public void Export_zips_a_readme_and_the_recent_logs()
    {
        var options = Options();
        AppLog.Configure(options);
        AppLog.Info("导出内容");
        // The line must be on disk before the export reads the log files.
        Flush(options);
        var zipPath = Path.Combine(_logDirectory, "out", "diag.zip");

        // The error text is passed as the assertion message, so a failure shows why the export was
        // refused.
        Assert.True(LogExportService.TryExportZip(zipPath, new LogExportManifest { ProductName = "KeyCaps", Version = "1.2.3" }, out var error), error);

        using var archive = ZipFile.OpenRead(zipPath);
        using var readme = new StreamReader(archive.GetEntry("README.txt")!.Open());
        Assert.Contains("版本: 1.2.3", readme.ReadToEnd());
        // Inside the zip, logs keep their day-folder layout under logs/.
        var entryName = "logs/" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "/keycaps.log";
        using var log = new StreamReader(archive.GetEntry(entryName)!.Open());
        Assert.Contains("导出内容", log.ReadToEnd());
    }

    [Fact]
    public void Export_reports_a_missing_destination_and_missing_log_files()
    {
        var manifest = new LogExportManifest { ProductName = "KeyCaps", Version = "1.0" };
        // With a different file prefix and nothing logged, there are no log files for the export
        // to collect.
        AppLog.Configure(Options(o => o.FileNamePrefix = "other"));

        // A destination of only whitespace counts as no destination at all.
        Assert.False(LogExportService.TryExportZip(" ", manifest, out var noDestination));
        Assert.Equal("未指定导出路径。", noDestination);
        Assert.False(LogExportService.TryExportZip(Path.Combine(_logDirectory, "a.zip"), manifest, out var noLogs));
        Assert.Equal("未找到可导出的日志文件。", noLogs);
    }

    [Fact]
    public void A_full_file_rolls_to_the_next_segment()
    {
        // A 600-byte limit makes the ten lines overflow the first file, so writing continues in
        // keycaps_001.log and after it.
        var options = Options(o => o.MaxFileSizeBytes = 600);
        AppLog.Configure(options);
        for (var i = 0; i < 10; i++)
        {
            AppLog.Info("第 {Index} 行，用来填满分段文件", i);
        }

        AppLog.Shutdown();

        // The limit may be passed only by the byte-order mark, which the size count leaves out.
        Assert.True(new FileInfo(TodayFile("keycaps.log")).Length <= 600 + 3);
        var segment = File.ReadAllText(TodayFile("keycaps_001.log"));
        Assert.DoesNotContain("第 0 行", segment);
        // Joining every file in the day folder shows that the last line was written to some
        // segment.
        Assert.Contains("第 9 行", string.Concat(Directory.GetFiles(Path.GetDirectoryName(TodayFile("x"))!).Select(File.ReadAllText)));
    }

    [Fact]
    public void A_failed_open_loses_one_event_and_later_events_are_still_written()
    {
        // A file where today's folder belongs makes the first open fail with an IOException.
        var dayFolder = Path.GetDirectoryName(TodayFile("keycaps.log"))!;
        // Creating a file under the day folder's name makes the logger's first open of that folder
        // fail.
        File.WriteAllText(dayFolder, "not a folder");
        var errors = new StringWriter();
        var originalError = Console.Error;
        // The logger reports from its own thread, so the captured writer is wrapped to be safe
        // across threads.
        Console.SetError(TextWriter.Synchronized(errors));
        try
        {
            AppLog.Configure(Options());
            AppLog.Info("第一条");
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Polls for up to five seconds until the logger has reported the failed write, so the
            // blocking file is removed only after the first event has been handled.
            while (!errors.ToString().Contains("KeyCaps log write") && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
        }
        finally
        {
            Console.SetError(originalError);
        }

        // With the file gone, the next event can open the day folder and be written.
        File.Delete(dayFolder);
        AppLog.Info("第二条");
        AppLog.Shutdown();

        Assert.Contains("第二条", File.ReadAllText(TodayFile("keycaps.log")));
    }

    [Fact]
    public void Retention_prunes_the_oldest_managed_files()
    {
        // These two names follow the keycaps-yyyyMMdd.log form used without day folders; notes.log
        // does not, so retention must leave it alone.
        var oldest = Path.Combine(_logDirectory, "keycaps-20200101.log");
        var older = Path.Combine(_logDirectory, "keycaps-20200102.log");
        var unrelated = Path.Combine(_logDirectory, "notes.log");
        foreach (var (path, day) in new[] { (oldest, 1), (older, 2), (unrelated, 1) })
        {
            File.WriteAllText(path, "old");
            File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, day, 0, 0, 0, DateTimeKind.Utc));
        }

        // Today's new file plus the two old keycaps files make three, one more than the limit of
        // two, so exactly the oldest one is deleted.
        AppLog.Configure(Options(o =>
        {
            o.RetainedFileCountLimit = 2;
            o.UseDailyLogSubdirectories = false;
        }));
        AppLog.Info("触发打开文件");
        AppLog.Shutdown();

        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(older));
        Assert.True(File.Exists(unrelated));
        // Without daily subdirectories, today's file sits directly in the log directory under the
        // dated name.
        Assert.True(File.Exists(Path.Combine(_logDirectory, $"keycaps-{DateTime.Now:yyyyMMdd}.log")));
    }

    [Theory]
    [InlineData("error", false)]
    [InlineData("not-a-level", true)]
    public void KEYCAPS_LOG_LEVEL_overrides_the_configured_level_when_it_parses(string value, bool infoWritten)
    {
        // The variable is set before Configure: "error" raises the minimum so the info line is
        // dropped, while an unparsable value is ignored and info is kept.
        Environment.SetEnvironmentVariable("KEYCAPS_LOG_LEVEL", value);
        try
        {
            AppLog.Configure(Options());
            AppLog.Info("信息行");
            AppLog.Error("错误行");
            AppLog.Shutdown();
        }
        finally
        {
            // Cleared in finally so no later test sees the override.
            Environment.SetEnvironmentVariable("KEYCAPS_LOG_LEVEL", null);
        }

        var text = File.ReadAllText(TodayFile("keycaps.log"));
        Assert.Equal(infoWritten, text.Contains("信息行"));
        Assert.Contains("错误行", text);
    }
}
