// Example of the log library: writes a few lines and a diagnostic file into the log directory
// given as the first argument, then exports them as a zip to the path given as the second.
using KeyCaps.Logging;

if (args.Length < 2)
{
    Console.Error.WriteLine("用法：KeyCaps.Logging.Example <日志目录> <导出 zip 路径>");
    return 2;
}

// The default file name prefix is kept: the export only picks up files named keycaps*.log.
AppLog.Configure(new AppLogOptions { LogDirectory = args[0], Component = "LoggingExample" });
try
{
    AppLog.Debug("调试信息默认不写入（最低级别为 Information）");
    AppLog.Info("示例开始，参数个数={Count}", args.Length);
    AppLog.For("ExampleSource").Warning("来自子来源的警告：{Detail}", "磁盘空间偏低");
    AppLog.Error(new InvalidOperationException("示例异常"), "操作失败：{Operation}", "保存配置");
    // A name under the keycaps prefix puts the diagnostic file into the export as well.
    AppLog.WriteFile("keycaps-diagnostic.log", "诊断快照：一切正常");

    // The queued sink flushes about once a second; waiting lets the export copy every line above.
    Thread.Sleep(TimeSpan.FromSeconds(1.5));
    var manifest = new LogExportManifest { ProductName = "KeyCaps Logging Example", Version = "1.0.0" };
    if (!LogExportService.TryExportZip(args[1], manifest, out var error))
    {
        Console.Error.WriteLine("导出失败：" + error);
        return 1;
    }

    Console.WriteLine(Path.GetFullPath(args[1]));
    return 0;
}
finally
{
    AppLog.Shutdown();
}
