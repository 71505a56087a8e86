namespace KeyCaps.Core.Updates;

/// <summary>一次完成的更新：装了哪个版本，替换了哪个版本。</summary>
public sealed class UpdateCompletionMarker
{
    public string Version { get; init; } = string.Empty;

    public string? PreviousVersion { get; init; }

    public DateTimeOffset CompletedAt { get; init; }

    public static string BuildUserMessage(UpdateCompletionMarker marker) =>
        string.IsNullOrWhiteSpace(marker.PreviousVersion)
            ? $"KeyCaps 已更新到版本 {marker.Version}，正在重新启动。"
            : $"KeyCaps 已从版本 {marker.PreviousVersion} 更新到 {marker.Version}，正在重新启动。";
}
