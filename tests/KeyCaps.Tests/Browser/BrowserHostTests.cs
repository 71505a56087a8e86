/*
 * Runs the built native-messaging host executable as a child process and plays both of its peers.
 * The test writes browser frames to the host's redirected standard input and reads its standard
 * output, while a NamedPipeServerStream on the bridge's pipe name stands in for the app. Every
 * frame is a four-byte length in the machine's byte order followed by UTF-8 JSON. The host's XDG
 * data and config folders are redirected into a temporary folder per test, so its logs and the
 * browser manifests that --register writes can be inspected and then deleted.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using KeyCaps.Core.Browser;

namespace KeyCaps.Tests.Browser;

// The tests of one class run one after another, so only one of them uses the pipe name at a time.
public sealed class BrowserHostTests : IDisposable
{
    /// <summary>
    /// Each wait is bounded by this, so a host that hangs fails its test instead of stalling the
    /// whole run.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("keycaps-host-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// The host binary is expected beside the test assembly, with the .exe suffix only on Windows.
    /// </summary>
    private static string HostPath => Path.Combine(
        AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "KeyCapsBrowserHost.exe" : "KeyCapsBrowserHost");

    private Process StartHost(params string[] args)
    {
        // Redirecting the host's standard streams needs UseShellExecute set to false; the test
        // then stands in for the browser on those streams.
        var startInfo = new ProcessStartInfo(HostPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // The host's logs and its browser config folders go under this test's own folder.
        startInfo.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
        startInfo.Environment["XDG_CONFIG_HOME"] = Path.Combine(_home, "config");
        return Process.Start(startInfo)!;
    }

    /// <summary>
    /// Builds the wire form of one message, for example "{}" becomes the length bytes 02 00 00 00
    /// on a little-endian machine followed by 7B 7D.
    /// </summary>
    private static byte[] Frame(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        return [.. BitConverter.GetBytes((uint)payload.Length), .. payload];
    }

    /// <summary>
    /// Returns the header together with the payload, so the result compares byte for byte with what
    /// Frame produced; ReadExactlyAsync throws if the stream ends before the whole frame arrives.
    /// </summary>
    private static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var payload = new byte[BitConverter.ToUInt32(header)];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return [.. header, .. payload];
    }

    [Fact]
    public async Task Host_relays_frames_both_ways_until_stdin_closes()
    {
        using var timeout = new CancellationTokenSource(Timeout);
        // The server exists before the host starts, so the host's connection attempt finds a
        // listener; it allows one instance.
        await using var app = new NamedPipeServerStream(
            BrowserNativeHostBridge.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The allowed origin is passed as the host's argument.
        using var host = StartHost(BrowserNativeHostRegistrar.AllowedOrigin);
        await app.WaitForConnectionAsync(timeout.Token);

        var fromBrowser = Frame("{\"text\":\"你好\"}");
        await host.StandardInput.BaseStream.WriteAsync(fromBrowser, timeout.Token);
        await host.StandardInput.BaseStream.FlushAsync(timeout.Token);
        // The browser's frame must reach the app's side of the pipe unchanged, header included.
        Assert.Equal(fromBrowser, await ReadFrameAsync(app, timeout.Token));

        var fromApp = Frame("{\"received\":true}");
        await app.WriteAsync(fromApp, timeout.Token);
        await app.FlushAsync(timeout.Token);
        Assert.Equal(fromApp, await ReadFrameAsync(host.StandardOutput.BaseStream, timeout.Token));

        // Closing standard input ends the browser's side, after which the host is expected to exit
        // with code 0.
        host.StandardInput.Close();
        await host.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public async Task Host_exits_with_1_when_no_app_serves_the_pipe()
    {
        // No pipe server is created here, so the host has no app to reach and must exit with 1.
        using var host = StartHost(BrowserNativeHostRegistrar.AllowedOrigin);
        using var timeout = new CancellationTokenSource(Timeout);
        await host.WaitForExitAsync(timeout.Token);
        Assert.Equal(1, host.ExitCode);
    }

    [Fact]
    public async Task Register_writes_a_stdio_manifest_naming_the_host_for_each_browser()
    {
        // --register writes the manifests and exits without relaying anything.
        using var host = StartHost("--register");
        using var timeout = new CancellationTokenSource(Timeout);
        await host.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, host.ExitCode);

        foreach (var browser in new[] { "google-chrome", "chromium" })
        {
            // Manifests land in <XDG_CONFIG_HOME>/<browser>/NativeMessagingHosts/<HostName>.json,
            // so both browser folders fall under this test's config folder.
            var manifestPath = Path.Combine(_home, "config", browser, "NativeMessagingHosts", BrowserNativeHostRegistrar.HostName + ".json");
            using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
            Assert.Equal(BrowserNativeHostRegistrar.HostName, manifest.RootElement.GetProperty("name").GetString());
            Assert.Equal(HostPath, manifest.RootElement.GetProperty("path").GetString());
            Assert.Equal("stdio", manifest.RootElement.GetProperty("type").GetString());
            Assert.Equal(BrowserNativeHostRegistrar.AllowedOrigin, manifest.RootElement.GetProperty("allowed_origins")[0].GetString());
        }
    }

    [Fact]
    public void Register_refuses_a_missing_executable()
    {
        // Both a path with no file behind it and a null path are refused with false.
        Assert.False(BrowserNativeHostRegistrar.EnsureRegistered(Path.Combine(_home, "missing-host")));
        Assert.False(BrowserNativeHostRegistrar.EnsureRegistered(null));
    }
}
