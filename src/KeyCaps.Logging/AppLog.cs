/*
 * Provides one process-wide logging entry point on top of Serilog's static Log.Logger. Configure
 * resolves the directory, the first log file path and a queued file sink, and runs only once;
 * every public property and log call goes through EnsureConfigured, so the first use configures
 * with default options if Configure was never called. Configure, WriteFile and Shutdown change or
 * use the shared fields under the Sync lock. Shutdown flushes Serilog, disposes the sink and
 * clears _configured, so a later call configures again from scratch.
 */
using Serilog;
using Serilog.Events;

namespace KeyCaps.Logging;

/// <summary>
/// 全进程唯一日志入口；基于 Serilog，多类别通过 ForContext 区分。
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Serializes configuration, shutdown and the direct appends made by WriteFile.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// EnsureConfigured reads this without the lock as a fast path; Configure checks it again under
    /// the lock, so concurrent first calls configure only once.
    /// </summary>
    private static bool _configured;
    private static string _logDirectory = string.Empty;
    private static QueuedFileLogSink? _queuedFileSink;
    /// <summary>
    /// Starts as the path computed in Configure and is replaced whenever the sink invokes the
    /// callback passed to its constructor.
    /// </summary>
    private static string _activeLogFilePath = string.Empty;

    /// <summary>当前日志目录（已解析默认路径）。</summary>
    public static string LogDirectory
    {
        get
        {
            EnsureConfigured();
            return _logDirectory;
        }
    }

    /// <summary>当前正在写入的日志文件路径。</summary>
    public static string ActiveLogFilePath
    {
        get
        {
            EnsureConfigured();
            return _activeLogFilePath;
        }
    }

    /// <summary>
    /// 初始化日志系统（事件交由队列化文件 Sink 写入）。
    /// 未显式调用时，首次写日志将自动以默认参数初始化。
    /// </summary>
    public static void Configure(AppLogOptions? options = null)
    {
        lock (Sync)
        {
            // A second call returns here and its options are ignored; to apply new options, call
            // Shutdown first.
            if (_configured) return;

            options ??= new AppLogOptions();
            // The environment variable is applied before the level reaches the logger and the
            // startup message, so both report the same effective level.
            options.MinimumLevel = ResolveMinimumLevel(options.MinimumLevel);
            // With no custom directory this resolves to LocalApplicationData\KeyCaps\logs;
            // CreateDirectory also builds any missing parent folders.
            _logDirectory = options.LogDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KeyCaps",
                "logs");
            Directory.CreateDirectory(_logDirectory);

            _activeLogFilePath = QueuedFileLogSink.BuildPrimaryLogFilePath(
                _logDirectory,
                options.FileNamePrefix,
                DateTime.Now,
                options.UseDailyLogSubdirectories);

            _queuedFileSink = new QueuedFileLogSink(options, activeFilePath => _activeLogFilePath = activeFilePath);

            // Replaces the global Serilog logger; the Source property defaults to the component
            // name, and For overrides it per source through ForContext.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(options.MinimumLevel)
                .Enrich.WithProperty("Source", options.Component)
                .WriteTo.Sink(_queuedFileSink)
                .CreateLogger();

            // Set only after every earlier step succeeds, so if one throws the flag stays false
            // and the next log call tries to configure again.
            _configured = true;
            Log.Information(
                "日志系统已初始化。组件={Component}，目录={LogDirectory}，级别={Level}，单文件上限={MaxFileSizeBytes}B，日期目录={UseDailyLogSubdirectories}",
                options.Component,
                _logDirectory,
                options.MinimumLevel,
                options.MaxFileSizeBytes,
                options.UseDailyLogSubdirectories);
        }
    }

    /// <summary>按来源创建子 Logger。</summary>
    public static ILogger For(string source) =>
        EnsureLogger().ForContext("Source", source);

    /// <summary>
    /// Every overload goes through EnsureLogger; the single-string forms still pass the text to
    /// Serilog as a message template.
    /// </summary>
    public static void Debug(string message) => EnsureLogger().Debug(message);
    public static void Debug(string template, params object?[] args) => EnsureLogger().Debug(template, args);
    public static void Debug(Exception exception, string template, params object?[] args) => EnsureLogger().Debug(exception, template, args);

    public static void Info(string message) => EnsureLogger().Information(message);
    public static void Info(string template, params object?[] args) => EnsureLogger().Information(template, args);

    public static void Warning(string message) => EnsureLogger().Warning(message);
    public static void Warning(Exception exception, string message) => EnsureLogger().Warning(exception, message);
    public static void Warning(Exception exception, string template, params object?[] args) =>
        EnsureLogger().Warning(exception, template, args);
    public static void Warning(string template, params object?[] args) => EnsureLogger().Warning(template, args);

    public static void Error(string message) => EnsureLogger().Error(message);
    public static void Error(Exception exception, string message) => EnsureLogger().Error(exception, message);
    public static void Error(Exception exception, string template, params object?[] args) =>
        EnsureLogger().Error(exception, template, args);
    public static void Error(string template, params object?[] args) => EnsureLogger().Error(template, args);

    /// <summary>
    /// 写入独立诊断文件（不经过 Serilog 滚动策略）。
    /// 生产路径请优先使用 Error/Warning/Info。
    /// </summary>
    public static void WriteFile(string relativeFileName, string content)
    {
        // Empty or whitespace content returns before anything is configured or written.
        if (string.IsNullOrWhiteSpace(content)) return;
        EnsureConfigured();
        var path = Path.Combine(_logDirectory, relativeFileName);
        var header = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]{Environment.NewLine}";
        // Holds the same lock as Configure and Shutdown, so appends from different threads in this
        // process do not interleave.
        lock (Sync)
        {
            try
            {
                // AppendAllText creates the file if it is missing; the timestamp header and the
                // content are written in a single call.
                File.AppendAllText(path, header + content + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                // 诊断落盘失败不影响主流程
            }
        }
    }

    /// <summary>关闭日志系统并刷盘。</summary>
    public static void Shutdown()
    {
        lock (Sync)
        {
            if (!_configured) return;
            Log.Information("日志系统正在关闭。");
            // Serilog is flushed before the sink is disposed, so events already handed to the sink
            // are not dropped.
            Log.CloseAndFlush();
            _queuedFileSink?.Dispose();
            _queuedFileSink = null;
            _configured = false;
        }
    }

    private static ILogger EnsureLogger()
    {
        EnsureConfigured();
        return Log.Logger;
    }

    private static void EnsureConfigured()
    {
        if (_configured) return;
        Configure();
    }

    private static LogEventLevel ResolveMinimumLevel(LogEventLevel configuredDefault)
    {
        // For example, "warning" or "WARNING" yields Warning; an unparsable value such as "loud"
        // falls back to the configured default.
        var fromEnv = Environment.GetEnvironmentVariable("KEYCAPS_LOG_LEVEL");
        if (string.IsNullOrWhiteSpace(fromEnv)) return configuredDefault;
        return Enum.TryParse<LogEventLevel>(fromEnv, ignoreCase: true, out var parsed)
            ? parsed
            : configuredDefault;
    }
}
