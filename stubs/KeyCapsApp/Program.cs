// Stand-in for the running KeyCaps app, which is not part of this project: it serves the browser
// bridge's named pipe, prints each framed message the native-messaging host relays, and answers
// each with the framed reply {"received": <the message>}. Stop it with Ctrl+C.
using System.IO.Pipes;
using System.Text;
using KeyCaps.Core.Browser;

Console.WriteLine($"KeyCaps 替身程序正在监听管道 {BrowserNativeHostBridge.PipeName}");
while (true)
{
    var pipe = new NamedPipeServerStream(
        BrowserNativeHostBridge.PipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    Console.WriteLine("宿主已连接。");
    _ = ServeAsync(pipe);
}

static async Task ServeAsync(NamedPipeServerStream pipe)
{
    await using (pipe)
    {
        var header = new byte[4];
        try
        {
            while (await pipe.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false) == 4)
            {
                var message = new byte[BitConverter.ToUInt32(header)];
                await pipe.ReadExactlyAsync(message);
                var text = Encoding.UTF8.GetString(message);
                Console.WriteLine("收到：" + text);
                var reply = Encoding.UTF8.GetBytes("{\"received\":" + text + "}");
                await pipe.WriteAsync(BitConverter.GetBytes((uint)reply.Length));
                await pipe.WriteAsync(reply);
                await pipe.FlushAsync();
            }
        }
        catch (IOException ex)
        {
            Console.WriteLine("连接中断：" + ex.Message);
        }
    }

    Console.WriteLine("宿主已断开。");
}
