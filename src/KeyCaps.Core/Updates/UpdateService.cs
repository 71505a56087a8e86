using System.Security.Cryptography;
using System.Text.Json;
using KeyCaps.Logging;
using Serilog;

namespace KeyCaps.Core.Updates;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }

    public UpdateOffer? Offer { get; init; }

    public string? ErrorMessage { get; init; }
}

public sealed class UpdateDownloadResult
{
    public bool Success { get; init; }

    public string? SavedPath { get; init; }

    public string? ErrorMessage { get; init; }
}

public sealed class UpdateProgressReport
{
    public string Message { get; init; } = string.Empty;

    /// <summary>0–100, or null while the progress is indeterminate.</summary>
    public double? Percent { get; init; }
}

/// <summary>Update data bundled with the updater, used when no server answers.</summary>
public interface IUpdateFallbackProvider
{
    Task<string?> TryGetMirrorsJsonAsync(CancellationToken cancellationToken);

    Task<string?> TryGetVersionJsonAsync(CancellationToken cancellationToken);
}

/// <summary>检查更新并下载、校验更新包。</summary>
public sealed class UpdateService
{
    /// <summary>
    /// Where releases are published: mirrors.json and version.json at the top, packages under
    /// &lt;Tag&gt;/. Mirrors use the same layout. A release build names the publisher's server here.
    /// </summary>
    public const string ReleaseBaseAddress = "https://releases.keycaps.example/";

    private const string MirrorsFileName = "mirrors.json";
    private const string VersionFileName = "version.json";

    private static readonly ILogger Log = AppLog.For("UpdateService");

    private readonly HttpClient _httpClient;
    private readonly IUpdateFallbackProvider _fallbackProvider;

    public UpdateService(HttpClient httpClient, IUpdateFallbackProvider fallbackProvider)
    {
        _httpClient = httpClient;
        _fallbackProvider = fallbackProvider;
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string currentVersion)
    {
        var mirrors = ParseMirrors(await TryGetStringAsync(ReleaseBaseAddress + MirrorsFileName).ConfigureAwait(false))
            ?? ParseMirrors(await _fallbackProvider.TryGetMirrorsJsonAsync(CancellationToken.None).ConfigureAwait(false))
            ?? [];

        UpdateManifest? manifest = null;
        foreach (var source in new[] { ReleaseBaseAddress }.Concat(mirrors))
        {
            manifest = ParseManifest(await TryGetStringAsync(CombineUrl(source, VersionFileName)).ConfigureAwait(false));
            if (manifest is not null)
            {
                break;
            }
        }

        if (manifest is null)
        {
            Log.Information("在线版本信息不可用，改用内置版本信息。");
            manifest = ParseManifest(await _fallbackProvider.TryGetVersionJsonAsync(CancellationToken.None).ConfigureAwait(false));
        }

        if (manifest is null)
        {
            return Failed("无法获取最新版本信息，请检查网络连接后重试。");
        }

        if (!UpdateManifestSignature.Verify(manifest))
        {
            return Failed("版本信息未通过发布者签名验证，已停止更新。");
        }

        if (!TryParseVersion(manifest.Version, out var remoteVersion))
        {
            return Failed($"无法识别发布的版本号：{manifest.Version}");
        }

        if (!TryParseVersion(currentVersion, out var localVersion))
        {
            return Failed($"无法识别当前版本号：{currentVersion}");
        }

        if (remoteVersion <= localVersion)
        {
            Log.Information("已是最新版本：当前={Current} 发布={Remote}", currentVersion, manifest.Version);
            return new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate };
        }

        Log.Information("发现新版本：当前={Current} 发布={Remote} 镜像数={MirrorCount}", currentVersion, manifest.Version, mirrors.Length);
        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.UpdateAvailable,
            Offer = new UpdateOffer { Version = manifest.Version, Tag = manifest.Tag, Manifest = manifest, Mirrors = mirrors }
        };
    }

    public async Task<UpdateDownloadResult> DownloadUpdateAsync(
        UpdateOffer offer,
        string downloadRoot,
        IProgress<UpdateProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        var manifest = offer.Manifest;
        Directory.CreateDirectory(downloadRoot);
        var savedPath = Path.Combine(downloadRoot, manifest.PackageName);
        string? lastError = null;
        foreach (var source in new[] { ReleaseBaseAddress }.Concat(offer.Mirrors))
        {
            var url = CombineUrl(source, $"{manifest.Tag}/{manifest.PackageName}");
            try
            {
                Log.Information("开始下载更新包：{Url}", url);
                await DownloadToFileAsync(url, savedPath, manifest.Size, progress, cancellationToken).ConfigureAwait(false);
                lastError = VerifyPackage(savedPath, manifest);
                if (lastError is null)
                {
                    Log.Information("更新包已下载并通过校验：{Path}", savedPath);
                    return new UpdateDownloadResult { Success = true, SavedPath = savedPath };
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                TryDelete(savedPath);
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                lastError = $"下载更新包失败：{ex.Message}";
            }

            Log.Warning("从 {Url} 获取更新包失败，尝试下一个来源：{Error}", url, lastError);
            TryDelete(savedPath);
        }

        return new UpdateDownloadResult { Success = false, ErrorMessage = lastError ?? "没有可用的下载地址。" };
    }

    private async Task DownloadToFileAsync(
        string url,
        string path,
        long expectedSize,
        IProgress<UpdateProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long received = 0;
        var reportedPercent = -1L;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            // Reported once per whole percent, so a large package does not flood the window.
            var percent = expectedSize > 0 ? Math.Min(100, received * 100 / expectedSize) : 0;
            if (percent != reportedPercent)
            {
                reportedPercent = percent;
                progress?.Report(new UpdateProgressReport { Message = $"正在下载更新包… {percent}%", Percent = percent });
            }
        }
    }

    private static string? VerifyPackage(string path, UpdateManifest manifest)
    {
        var size = new FileInfo(path).Length;
        if (size != manifest.Size)
        {
            return $"更新包大小不符：应为 {manifest.Size} 字节，实际 {size} 字节。";
        }

        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : "更新包 SHA-256 校验失败，文件可能已损坏或被篡改。";
    }

    private async Task<string?> TryGetStringAsync(string url)
    {
        try
        {
            using var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("请求 {Url} 失败：HTTP {StatusCode}", url, (int)response.StatusCode);
                return null;
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            Log.Warning("请求 {Url} 失败：{Error}", url, ex.Message);
            return null;
        }
    }

    private static string[]? ParseMirrors(string? json)
    {
        var mirrors = TryDeserialize<string?[]>(json);
        return mirrors?.Where(mirror => !string.IsNullOrWhiteSpace(mirror)).Select(mirror => mirror!).ToArray();
    }

    private static UpdateManifest? ParseManifest(string? json) => TryDeserialize<UpdateManifest>(json);

    private static T? TryDeserialize<T>(string? json)
        where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, UpdateManifest.JsonOptions);
        }
        catch (JsonException ex)
        {
            Log.Warning("无法解析更新数据：{Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A leading v is ignored, and missing parts count as 0, so "v1.2" equals "1.2.0".
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version();
        if (!System.Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }

    private static string CombineUrl(string baseAddress, string relative) =>
        baseAddress.EndsWith('/') ? baseAddress + relative : baseAddress + "/" + relative;

    private static UpdateCheckResult Failed(string message)
    {
        Log.Warning("检查更新失败：{Error}", message);
        return new UpdateCheckResult { Status = UpdateCheckStatus.Failed, ErrorMessage = message };
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "无法删除未完成的更新包：{Path}", path);
        }
    }
}
