using Serilog.Events;

namespace KeyCaps.Logging;

/// <summary>日志系统配置选项。</summary>
public sealed class AppLogOptions
{
    /// <summary>默认单文件上限（5MB）。</summary>
    public const long DefaultMaxFileSizeBytes = 5 * 1024 * 1024;

    /// <summary>可选自定义目录；默认在 LocalApplicationData\KeyCaps\logs。</summary>
    public string? LogDirectory { get; set; }

    /// <summary>同时输出到控制台（调试用）。</summary>
    public bool WriteToConsole { get; set; }

    /// <summary>日志文件名前缀（默认 keycaps）。</summary>
    public string FileNamePrefix { get; set; } = "keycaps";

    /// <summary>进程组件名称，写入所有日志的 Source 属性。</summary>
    public string Component { get; set; } = "KeyCaps";

    /// <summary>最低日志级别；可通过环境变量 KEYCAPS_LOG_LEVEL 覆盖。</summary>
    public LogEventLevel MinimumLevel { get; set; } = LogEventLevel.Information;

    /// <summary>保留的日志文件数量上限。</summary>
    public int RetainedFileCountLimit { get; set; } = 30;

    /// <summary>单个日志文件上限，默认 5MB。</summary>
    public long MaxFileSizeBytes { get; set; } = DefaultMaxFileSizeBytes;

    /// <summary>是否按日期子目录存放日志文件（默认启用）。</summary>
    public bool UseDailyLogSubdirectories { get; set; } = true;

    /// <summary>写入队列上限。</summary>
    public int MaxQueuedEvents { get; set; } = 65_536;
}
