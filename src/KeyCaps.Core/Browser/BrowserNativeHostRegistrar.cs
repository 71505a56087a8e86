using System.Security;
using System.Text.Json;
using KeyCaps.Logging;
using Microsoft.Win32;
using Serilog;

namespace KeyCaps.Core.Browser;

/// <summary>
/// 为当前用户注册浏览器原生消息宿主（Chrome 与 Edge）。
/// </summary>
public static class BrowserNativeHostRegistrar
{
    /// <summary>Browsers accept only lowercase letters, digits, dots and underscores here.</summary>
    public const string HostName = "com.keycaps.browser_host";

    /// <summary>The extension allowed to start the host; a release build names the published extension's id.</summary>
    public const string AllowedOrigin = "chrome-extension://ipeineigjahonaiahndodhnhmkacnhec/";

    private static readonly ILogger Log = AppLog.For("BrowserNativeHostRegistrar");

    private static readonly string[] WindowsRegistryKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\",
        @"Software\Microsoft\Edge\NativeMessagingHosts\"
    ];

    private static readonly string[] UnixBrowserConfigFolders = ["google-chrome", "chromium"];

    public static bool EnsureRegistered(string? hostExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(hostExecutablePath) || !File.Exists(hostExecutablePath))
        {
            Log.Warning("无法注册浏览器原生消息宿主：找不到宿主程序 {Path}", hostExecutablePath);
            return false;
        }

        try
        {
            var executablePath = Path.GetFullPath(hostExecutablePath);
            var manifestPath = Path.Combine(Path.GetDirectoryName(executablePath)!, HostName + ".json");
            File.WriteAllText(manifestPath, BuildManifestJson(executablePath));

            if (OperatingSystem.IsWindows())
            {
                foreach (var keyPath in WindowsRegistryKeys)
                {
                    using var key = Registry.CurrentUser.CreateSubKey(keyPath + HostName);
                    key.SetValue(string.Empty, manifestPath);
                }
            }
            else
            {
                // DoNotVerify keeps the path when the config folder does not exist yet; otherwise
                // it comes back empty.
                var configRoot = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify);
                foreach (var browserFolder in UnixBrowserConfigFolders)
                {
                    var hostsDirectory = Path.Combine(configRoot, browserFolder, "NativeMessagingHosts");
                    Directory.CreateDirectory(hostsDirectory);
                    File.Copy(manifestPath, Path.Combine(hostsDirectory, HostName + ".json"), overwrite: true);
                }
            }

            Log.Information("浏览器原生消息宿主已注册：{ManifestPath} -> {ExecutablePath}", manifestPath, executablePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Error(ex, "注册浏览器原生消息宿主失败：{Path}", hostExecutablePath);
            return false;
        }
    }

    private static string BuildManifestJson(string executablePath)
    {
        var manifest = new Dictionary<string, object>
        {
            ["name"] = HostName,
            ["description"] = "KeyCaps 浏览器扩展原生消息宿主",
            ["path"] = executablePath,
            ["type"] = "stdio",
            ["allowed_origins"] = new[] { AllowedOrigin }
        };
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
    }
}
