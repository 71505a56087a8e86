using System.IO.Pipes;
using KeyCaps.Logging;
using Serilog;

namespace KeyCaps.Core.Browser;

/// <summary>
/// 在浏览器（stdin/stdout）与正在运行的 KeyCaps（命名管道）之间转发原生消息。
/// </summary>
public static class BrowserNativeHostBridge
{
    /// <summary>The pipe the running app serves; both ends speak native-messaging framing.</summary>
    public const string PipeName = "KeyCaps.BrowserBridge";

    private const int ConnectTimeoutMs = 3000;
    private const int FrameHeaderLength = 4;

    private static readonly ILogger Log = AppLog.For("BrowserNativeHostBridge");

    public static async Task<int> RunAsync(string[] args)
    {
        // The browser passes the calling extension's origin first; Chrome on Windows may add
        // --parent-window after it.
        var origin = args.FirstOrDefault(arg => !arg.StartsWith("--", StringComparison.Ordinal)) ?? "(未提供)";
        Log.Information("浏览器原生消息宿主启动，来源={Origin}", origin);

        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            Log.Warning("KeyCaps 未运行或未响应，无法连接管道 {PipeName}：{Error}", PipeName, ex.Message);
            return 1;
        }

        Log.Information("已连接 KeyCaps 管道 {PipeName}，开始转发消息。", PipeName);
        // The console streams are left open: they belong to the process, and the read still
        // pending on one of them must not race a dispose.
        var toApp = RelayFramesAsync(Console.OpenStandardInput(), pipe);
        var toBrowser = RelayFramesAsync(pipe, Console.OpenStandardOutput());
        var finished = await Task.WhenAny(toApp, toBrowser).ConfigureAwait(false);
        if (finished.IsFaulted)
        {
            Log.Warning(finished.Exception!.GetBaseException(), "消息转发中断");
        }

        Log.Information(finished == toApp ? "浏览器已关闭输入，转发结束。" : "KeyCaps 已关闭管道，转发结束。");
        return 0;
    }

    /// <summary>
    /// Copies whole frames (a 32-bit length in native byte order, then that many bytes) until the
    /// source ends, flushing after each frame so the other side sees it at once.
    /// </summary>
    private static async Task RelayFramesAsync(Stream source, Stream destination)
    {
        var header = new byte[FrameHeaderLength];
        var buffer = new byte[81920];
        while (await source.ReadAtLeastAsync(header, FrameHeaderLength, throwOnEndOfStream: false).ConfigureAwait(false) == FrameHeaderLength)
        {
            var remaining = BitConverter.ToUInt32(header);
            await destination.WriteAsync(header).ConfigureAwait(false);
            while (remaining > 0)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining))).ConfigureAwait(false);
                if (read == 0)
                {
                    return;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                remaining -= (uint)read;
            }

            await destination.FlushAsync().ConfigureAwait(false);
        }
    }
}
