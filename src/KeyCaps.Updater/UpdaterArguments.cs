/*
 * Converts between the updater's command line and a typed argument set. Parse scans tokens and
 * reads the next token for value flags only when one exists. Unknown tokens and unparsable numbers
 * leave the defaults in place. IsValid checks the fields both modes need, then requires an
 * existing offer file only outside check mode. ToCommandLineArgs writes the set back in the form
 * Parse reads, with the mode's leading arguments first.
 */
using System.IO;
using System.Globalization;
using KeyCaps.Core.Updates;

namespace KeyCaps.Updater;

public sealed class UpdaterArguments
{
    public string? OfferPath { get; init; }

    public string? InstallDirectory { get; init; }

    public int AppProcessId { get; init; }

    public long AppProcessStartTimeUtcTicks { get; init; }

    public string? AppProcessPath { get; init; }

    public string? PreviousVersion { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers never receive null when the flag is absent.
    /// </summary>
    public string[] RestartArguments { get; init; } = [];

    public bool AutoStart { get; init; }

    public bool CheckUpdates { get; init; }

    public bool DevMode { get; init; }

    /// <summary>
    /// Each value flag consumes the next token through ++i. A value flag in last position matches
    /// no case and is skipped. Repeated flags overwrite earlier values. For example, ["--app-pid",
    /// "abc", "--auto-start"] consumes "abc", leaves pid at 0 and sets autoStart to true.
    /// </summary>
    public static UpdaterArguments Parse(string[] args)
    {
        string? offer = null;
        string? installDir = null;
        var pid = 0;
        long appStartTicks = 0;
        string? appPath = null;
        string? previousVersion = null;
        var autoStart = false;
        var checkUpdates = false;
        var devMode = false;
        string[] restartArguments = [];

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--app-restart-json" when i + 1 < args.Length:
                    restartArguments = UpdateRestartArguments.Decode(args[++i]);
                    break;
                case "--offer-path" when i + 1 < args.Length:
                    offer = args[++i];
                    break;
                case "--install-dir" when i + 1 < args.Length:
                    installDir = args[++i];
                    break;
                case "--app-pid" when i + 1 < args.Length:
                    // A negative PID parses successfully here but is rejected later by IsValid,
                    // which requires a value above zero.
                    if (int.TryParse(args[++i], out var parsedPid))
                    {
                        pid = parsedPid;
                    }

                    break;
                case "--app-start-ticks" when i + 1 < args.Length:
                    // NumberStyles.None accepts digits only, with no sign, spaces or separators.
                    // So "-5" or " 5" leaves the ticks at 0, which IsValid then rejects.
                    if (long.TryParse(
                            args[++i],
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out var parsedTicks))
                    {
                        appStartTicks = parsedTicks;
                    }

                    break;
                case "--app-path" when i + 1 < args.Length:
                    appPath = args[++i];
                    break;
                case "--previous-version" when i + 1 < args.Length:
                    previousVersion = args[++i];
                    break;
                case "--auto-start":
                    autoStart = true;
                    break;
                case "--check-updates":
                    checkUpdates = true;
                    break;
                case "--dev-mode":
                    devMode = true;
                    break;
            }
        }

        return new UpdaterArguments
        {
            OfferPath = offer,
            InstallDirectory = installDir,
            AppProcessId = pid,
            AppProcessStartTimeUtcTicks = appStartTicks,
            AppProcessPath = appPath,
            PreviousVersion = previousVersion,
            AutoStart = autoStart,
            CheckUpdates = checkUpdates,
            DevMode = devMode,
            RestartArguments = restartArguments
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and only the first failure's message is returned. Check mode
    /// returns success before the offer file is examined, so it never needs --offer-path.
    /// </summary>
    public bool IsValid(out string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(InstallDirectory) || !Directory.Exists(InstallDirectory))
        {
            errorMessage = "缺少有效的 --install-dir 参数。";
            return false;
        }

        if (AppProcessId <= 0)
        {
            errorMessage = "缺少有效的 --app-pid 参数。";
            return false;
        }

        if (AppProcessStartTimeUtcTicks <= 0)
        {
            errorMessage = "缺少有效的 --app-start-ticks 参数。";
            return false;
        }

        // The path must be fully qualified. A full path with a drive passes, while a relative
        // "app.exe" fails.
        if (string.IsNullOrWhiteSpace(AppProcessPath) || !Path.IsPathFullyQualified(AppProcessPath))
        {
            errorMessage = "缺少有效的 --app-path 参数。";
            return false;
        }

        if (CheckUpdates)
        {
            errorMessage = null;
            return true;
        }

        if (string.IsNullOrWhiteSpace(OfferPath) || !File.Exists(OfferPath))
        {
            errorMessage = "缺少有效的 --offer-path 参数。";
            return false;
        }

        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Null strings are written as empty values. Parsing the output again therefore yields ""
    /// instead of null, which IsValid and the window's whitespace checks treat as missing. Check
    /// mode omits the offer path and auto-start; dev mode is kept in both modes.
    /// </summary>
    public string[] ToCommandLineArgs()
    {
        var values = new List<string>
        {
            "--app-restart-json", UpdateRestartArguments.Encode(RestartArguments),
            "--install-dir", InstallDirectory ?? string.Empty,
            "--app-pid", AppProcessId.ToString(),
            "--app-start-ticks", AppProcessStartTimeUtcTicks.ToString(CultureInfo.InvariantCulture),
            "--app-path", AppProcessPath ?? string.Empty,
            "--previous-version", PreviousVersion ?? string.Empty
        };

        if (CheckUpdates)
        {
            values.Insert(0, "--check-updates");
            if (DevMode)
            {
                values.Add("--dev-mode");
            }

            return values.ToArray();
        }

        // Both inserts go to the front, so the output begins with "--offer-path" followed by its
        // value.
        values.Insert(0, "--offer-path");
        values.Insert(1, OfferPath ?? string.Empty);

        if (AutoStart)
        {
            values.Add("--auto-start");
        }

        if (DevMode)
        {
            values.Add("--dev-mode");
        }

        return values.ToArray();
    }
}
