/*
 * Starts the updater and decides whether it runs at all. Logging is set up first, then the
 * command-line arguments are parsed and three checks run in order: the relocation step, argument
 * validation, and a single-instance lock. Any check that stops startup shuts the app down before a
 * window exists. When all three pass, the lock is kept in _singleInstance until OnExit releases
 * it.
 */
using System.Windows;
using KeyCaps.Logging;

namespace KeyCaps.Updater;

public partial class App : Application
{
    /// <summary>
    /// Holds the single-instance lock for the whole run, so a second updater finds it taken. OnExit
    /// disposes it.
    /// </summary>
    private UpdaterSingleInstance? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Logging is configured before anything else, so every later message, including the
        // startup line, uses the updater's own component name and file prefix.
        AppLog.Configure(new AppLogOptions { Component = "KeyCapsUpdater", FileNamePrefix = "keycaps-updater" });
        base.OnStartup(e);
        AppLog.Info(
            "KeyCapsUpdater 启动。进程路径={ProcessPath} args={Args}",
            Environment.ProcessPath ?? AppContext.BaseDirectory,
            string.Join(' ', e.Args));

        var args = UpdaterArguments.Parse(e.Args);
        AppLog.Info(
            "解析参数：offer={OfferPath} install={InstallDir} pid={Pid} previous={PreviousVersion} autoStart={AutoStart} checkUpdates={CheckUpdates} devMode={DevMode}",
            args.OfferPath,
            args.InstallDirectory,
            args.AppProcessId,
            args.PreviousVersion,
            args.AutoStart,
            args.CheckUpdates,
            args.DevMode);

        // This runs before argument validation. When it returns true, this process always exits.
        // The error dialog appears only when an error text came back.
        if (UpdaterSelfRelocator.TryRelaunchFromLocalAppData(args, out var relocateError))
        {
            if (!string.IsNullOrWhiteSpace(relocateError))
            {
                AppLog.Warning("Updater 自迁移失败：{Error}", relocateError);
                MessageBox.Show(relocateError, "KeyCaps 更新", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            Shutdown();
            return;
        }

        if (!args.IsValid(out var error))
        {
            AppLog.Warning("Updater 启动参数无效：{Error}", error);
            MessageBox.Show(error ?? "启动参数无效。", "KeyCaps 更新", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // TryAcquire returns null when another updater already holds the lock. In that case this
        // process brings that window forward and exits without opening its own.
        _singleInstance = UpdaterSingleInstance.TryAcquire(null);
        if (_singleInstance is null)
        {
            AppLog.Info("已有更新程序实例在运行，激活其窗口后退出。");
            UpdaterSingleInstance.TryBringExistingWindowToFront();
            Shutdown();
            return;
        }

        var window = new MainWindow(args);
        window.Show();
        AppLog.Info("Updater 主窗口已显示。");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }
}
