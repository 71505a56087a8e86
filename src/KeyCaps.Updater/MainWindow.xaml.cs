/*
 * Runs the updater window in one of two modes chosen by the arguments. In check mode it asks the
 * update service for a newer release once loaded. It then offers that release, reports up to date,
 * or shows the failure. In install mode it loads a saved offer and keeps it only if the manifest
 * signature verifies and the offer's version and tag match the manifest. It then waits for the
 * start button or, with auto-start, runs download, preparation and apply in sequence, mapping all
 * progress onto one bar. The _allowClose flag is set by every state method and decides whether a
 * close request is cancelled. Dev mode blocks every install path.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using KeyCaps.Core.Interop;
using KeyCaps.Core.Updates;
using Serilog;

namespace KeyCaps.Updater;

public partial class MainWindow : Window
{
    private static readonly ILogger Log = KeyCaps.Logging.AppLog.For("UpdaterWindow");
    private readonly UpdaterArguments _args;
    /// <summary>
    /// Cancelled and disposed in OnClosed. This stops a running download, apply step or the final
    /// delay when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private UpdateOffer? _offer;
    /// <summary>
    /// Starts false, so closing is refused until some state method allows it. It stays false while
    /// a check or install runs and while a release build waits for the start button.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Only dev builds may close an available-update prompt without installing. Release builds keep
    /// _allowClose false there.
    /// </summary>
    internal static bool CanDismissAvailableUpdate(bool devMode) => devMode;

    public MainWindow(UpdaterArguments args)
    {
        _args = args;
        InitializeComponent();
        Closing += OnClosing;
        // The window is re-centred on the primary monitor three times: at handle creation, after
        // first render, and on every size change once loaded. The size-change centring is queued
        // on the dispatcher rather than run inside the handler.
        SourceInitialized += (_, _) => PrimaryMonitorWindowPlacement.CenterWindow(this);
        ContentRendered += (_, _) => PrimaryMonitorWindowPlacement.CenterWindow(this);
        SizeChanged += (_, _) =>
        {
            if (IsLoaded)
            {
                Dispatcher.BeginInvoke(new Action(() => PrimaryMonitorWindowPlacement.CenterWindow(this)));
            }
        };

        if (args.CheckUpdates)
        {
            Title = "KeyCaps 检查更新";
            TitleText.Text = "正在检查更新…";
            SubtitleText.Text = string.IsNullOrWhiteSpace(args.PreviousVersion)
                ? "正在连接更新服务器，请稍候。"
                : $"当前版本 {args.PreviousVersion}，正在获取最新发布信息…";
            StatusText.Text = "请稍候。";
            UpdateProgressBar.IsIndeterminate = true;
            // The check starts only after Loaded, so the controls set above are shown first. The
            // task is discarded, so RunCheckAsync must catch its own exceptions, which it does.
            Loaded += (_, _) => _ = RunCheckAsync();
            return;
        }

        // The offer is rejected if it is missing, its manifest signature fails, or its version or
        // tag differs from the signed manifest. This keeps the version shown and installed equal
        // to the one the signature covers.
        _offer = UpdateOfferPersistence.Load(args.OfferPath);
        if (_offer is null
            || !UpdateManifestSignature.Verify(_offer.Manifest)
            || _offer.Version != _offer.Manifest.Version
            || _offer.Tag != _offer.Manifest.Tag)
        {
            ShowFailure("无法读取经过发布者签名验证的更新信息。", null);
            // Clearing _offer makes OnLoaded return at once. The failure view set by ShowFailure,
            // which allows closing, then stays on screen.
            _offer = null;
            return;
        }

        TitleText.Text = $"发现新版本 {_offer.Version}";
        SubtitleText.Text = $"正在更新到版本 {_offer.Version}，请勿关闭此窗口。";

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Chooses among four outcomes. With auto-start, dev mode is blocked and a release build starts
    /// installing. Without auto-start, dev mode only previews and may close, while a release build
    /// shows the start button and refuses to close.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_offer is null)
        {
            return;
        }

        if (_args.AutoStart)
        {
            if (_args.DevMode)
            {
                ShowDevInstallBlocked();
                return;
            }

            _ = RunUpdateAsync();
            return;
        }

        if (_args.DevMode)
        {
            StatusText.Text = "开发版仅可预览更新信息，不能安装正式版。";
            _allowClose = true;
            return;
        }

        _allowClose = false;
        StatusText.Text = "已发现新版本，点击「立即更新」开始下载并安装。";
        StartButton.Visibility = Visibility.Visible;
    }

    private async Task RunCheckAsync()
    {
        _allowClose = false;
        StartButton.Visibility = Visibility.Collapsed;

        try
        {
            // A missing previous version is sent as "0.0.0". The same value appears in the
            // up-to-date message.
            var currentVersion = string.IsNullOrWhiteSpace(_args.PreviousVersion) ? "0.0.0" : _args.PreviousVersion!;
            Log.Information("开始检查更新，当前版本={Version}", currentVersion);
            // ConfigureAwait(true) resumes on the UI thread. The Present/Show methods below set
            // control properties directly and need that thread.
            var result = await UpdaterServices.UpdateService.CheckForUpdatesAsync(currentVersion).ConfigureAwait(true);
            switch (result.Status)
            {
                // An UpdateAvailable result with a null offer does not match this case. It falls
                // to default and is reported as up to date.
                case UpdateCheckStatus.UpdateAvailable when result.Offer is not null:
                    Log.Information("检查发现新版本：{Version}", result.Offer.Version);
                    PresentUpdateAvailable(result.Offer);
                    break;
                case UpdateCheckStatus.Failed:
                    Log.Warning("检查更新失败：{Error}", result.ErrorMessage);
                    ShowCheckFailed(result.ErrorMessage);
                    break;
                default:
                    Log.Information("检查更新完成：已是最新版本");
                    ShowUpToDate(currentVersion);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "检查更新异常");
            ShowCheckFailed(ex.Message);
        }
    }

    private void PresentUpdateAvailable(UpdateOffer offer)
    {
        _offer = offer;
        // The offer from the check is stored in _offer and persisted before being shown. The start
        // button path then installs exactly this offer.
        UpdateOfferPersistence.Save(offer);
        TitleText.Text = $"发现新版本 {offer.Version}";
        _allowClose = CanDismissAvailableUpdate(_args.DevMode);
        if (_allowClose)
        {
            SubtitleText.Text = "开发版预览：线上最新正式版信息如下。";
            UpdateProgressBar.Visibility = Visibility.Collapsed;
            StatusText.Text = "本地开发构建不能安装正式版更新，否则会覆盖 dist/Debug 中的开发文件。请使用公开发布包进行实际更新。";
        }
        else
        {
            SubtitleText.Text = $"可更新到版本 {offer.Version}。";
            UpdateProgressBar.IsIndeterminate = false;
            UpdateProgressBar.Value = 0;
            StatusText.Text = "点击「立即更新」开始下载并安装。";
            StartButton.Visibility = Visibility.Visible;
        }
    }

    private void ShowDevInstallBlocked()
    {
        _allowClose = true;
        TitleText.Text = "开发版不能安装更新";
        SubtitleText.Text = "已阻止自动安装正式版。";
        UpdateProgressBar.Visibility = Visibility.Collapsed;
        StatusText.Text = "请使用公开发布包接收线上更新；本地开发请继续用 run.bat 或 DevHost 编译。";
    }

    private void ShowUpToDate(string currentVersion)
    {
        _allowClose = true;
        TitleText.Text = "已是最新版本";
        TitleText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D));
        SubtitleText.Text = $"当前 KeyCaps {currentVersion} 已是最新发布版本。";
        UpdateProgressBar.Visibility = Visibility.Collapsed;
        StatusText.Text = "暂无可用更新。";
    }

    private void ShowCheckFailed(string? detail)
    {
        _allowClose = true;
        TitleText.Text = "检查更新失败";
        TitleText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
        SubtitleText.Text = "无法完成在线更新检查。";
        UpdateProgressBar.Visibility = Visibility.Collapsed;
        StatusText.Text = string.IsNullOrWhiteSpace(detail)
            ? "无法连接更新服务器，请稍后重试。"
            : detail;
    }

    /// <summary>
    /// Dev mode is checked again here, even though the dev paths never make the button visible.
    /// </summary>
    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_args.DevMode)
        {
            ShowDevInstallBlocked();
            return;
        }

        StartButton.Visibility = Visibility.Collapsed;
        _ = RunUpdateAsync();
    }

    /// <summary>
    /// Cancels every close request, including the title-bar button, while _allowClose is false. The
    /// Close() call after a successful install works only because ShowSuccess sets the flag first.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Dev mode, a missing offer and an unwritable install directory all fail before closing is
    /// locked. These early exits go through ShowFailure, so the window stays closable.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        if (_args.DevMode)
        {
            ShowDevInstallBlocked();
            return;
        }

        if (_offer is null)
        {
            ShowFailure("缺少更新信息。", null);
            return;
        }

        if (!UpdateInstaller.TryEnsureInstallDirectoryWritable(_args.InstallDirectory, out var writeError))
        {
            ShowFailure(writeError ?? "安装目录没有写入权限。", _offer.Version);
            return;
        }

        _allowClose = false;
        StartButton.Visibility = Visibility.Collapsed;
        UpdateProgressBar.Visibility = Visibility.Visible;

        try
        {
            SetProgress(new UpdateProgressReport { Message = "正在下载更新包…", Percent = 0 });

            // Download files go under a "downloads" folder inside the installer's default work
            // directory.
            var workRoot = UpdateInstaller.GetDefaultWorkDirectory();
            var downloadRoot = Path.Combine(workRoot, "downloads");
            // A report without a percent switches the bar to indeterminate. A download percent is
            // scaled by 0.9. For example, 50% downloaded shows 45 and 100% shows 90, leaving
            // 90–100 for the later steps.
            var progress = new Progress<UpdateProgressReport>(report =>
            {
                if (!report.Percent.HasValue)
                {
                    SetProgress(report);
                    return;
                }

                // 下载约占总进度 0–90%，解压与启动安装为 90–100%。
                var mapped = Math.Clamp(report.Percent.Value * 0.9, 0, 90);
                SetProgress(new UpdateProgressReport { Message = report.Message, Percent = mapped });
            });

            var download = await UpdaterServices.UpdateService.DownloadUpdateAsync(
                _offer,
                downloadRoot,
                progress,
                _cancellation.Token).ConfigureAwait(true);

            if (!download.Success || string.IsNullOrWhiteSpace(download.SavedPath))
            {
                ShowFailure(download.ErrorMessage ?? "下载失败。", _offer.Version);
                return;
            }

            // A fixed 91 marks the handover from download to extraction.
            SetProgress(new UpdateProgressReport { Message = "正在解压安装包…", Percent = 91 });
            // PrepareApply is synchronous, so it runs on the thread pool to keep the UI
            // responsive. The token only stops it from starting; it does not interrupt it once it
            // is running.
            var applyPrep = await Task.Run(() => UpdateInstaller.PrepareApply(
                download.SavedPath,
                _offer.Version,
                _args.AppProcessId,
                _args.AppProcessStartTimeUtcTicks,
                _args.AppProcessPath,
                _args.PreviousVersion,
                _args.InstallDirectory,
                _args.RestartArguments,
                _offer), _cancellation.Token).ConfigureAwait(true);

            if (!applyPrep.Success || applyPrep.Plan is null)
            {
                ShowFailure(applyPrep.ErrorMessage ?? "准备安装失败。", _offer.Version);
                return;
            }

            // Apply progress is held inside 90–100. A report without a percent shows 95, and a
            // report of 40 is raised to 90.
            var apply = await UpdateInstaller.ApplyAsync(
                applyPrep.Plan,
                _args.AppProcessId,
                new Progress<UpdateProgressReport>(report =>
                {
                    // 安装阶段保持在 90–100%。
                    var mapped = Math.Clamp(report.Percent ?? 95, 90, 100);
                    SetProgress(new UpdateProgressReport { Message = report.Message, Percent = mapped });
                }),
                _cancellation.Token).ConfigureAwait(true);

            if (!apply.Success)
            {
                ShowFailure(apply.ErrorMessage ?? "安装失败。", _offer.Version);
                return;
            }

            var marker = new UpdateCompletionMarker
            {
                Version = _offer.Version,
                PreviousVersion = _args.PreviousVersion,
                CompletedAt = DateTimeOffset.UtcNow
            };
            ShowSuccess(UpdateCompletionMarker.BuildUserMessage(marker));
            // The success text stays visible for 1.2 seconds before the window closes. The delay
            // uses the window's token, so closing the window earlier cancels it.
            await Task.Delay(1200, _cancellation.Token).ConfigureAwait(true);
            Close();
        }
        catch (OperationCanceledException)
        {
            // Reached when the window's token is cancelled during the download, the preparation
            // start, apply or the final delay.
            ShowFailure("更新已取消。", _offer.Version);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "更新流程失败");
            ShowFailure(ex.Message, _offer.Version);
        }
    }

    /// <summary>
    /// Uses Dispatcher.Invoke so it works both from the UI thread and from any other caller. The
    /// percent is clamped to 0–100 again here as a last bound.
    /// </summary>
    private void SetProgress(UpdateProgressReport report)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = report.Message;
            if (report.Percent.HasValue)
            {
                UpdateProgressBar.IsIndeterminate = false;
                UpdateProgressBar.Value = Math.Clamp(report.Percent.Value, 0, 100);
            }
            else
            {
                UpdateProgressBar.IsIndeterminate = true;
            }
        });
    }

    /// <summary>
    /// Always allows closing and shows the failure details. It points to the apply log when that
    /// file exists, and otherwise shows its usual location.
    /// </summary>
    private void ShowFailure(string message, string? version)
    {
        _allowClose = true;
        TitleText.Text = "更新失败";
        TitleText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
        SubtitleText.Text = string.IsNullOrWhiteSpace(version)
            ? "自动更新未能完成。"
            : $"版本 {version} 未能安装。";
        UpdateProgressBar.Visibility = Visibility.Collapsed;
        StatusText.Text = message;
        var logPath = UpdateInstaller.GetApplyLogPath();
        DetailText.Text = File.Exists(logPath)
            ? $"详细日志：{logPath}"
            : "若程序已退出，请查看 %LocalAppData%\\KeyCaps\\updates\\apply.log。";
        DetailText.Visibility = Visibility.Visible;
    }

    private void ShowSuccess(string message)
    {
        _allowClose = true;
        TitleText.Text = "更新完成";
        TitleText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D));
        SubtitleText.Text = "KeyCaps 已成功更新。";
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = 100;
        StatusText.Text = message;
    }

    /// <summary>
    /// Cancels before disposing, so pending awaits see the cancellation and the source is not used
    /// after disposal.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        base.OnClosed(e);
    }
}
