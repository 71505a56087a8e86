/*
 * Tests UpdaterArguments: that ToCommandLineArgs and Parse round-trip every property, that IsValid
 * names the option whose value is missing or unusable, and the quoting of UpdaterSelfRelocator's
 * relaunch line. A temporary install directory per test supplies real paths for the checks against
 * the file system.
 */
using System.Reflection;
using KeyCaps.Updater;

namespace KeyCaps.Tests.Updater;

public sealed class UpdaterArgumentsTests : IDisposable
{
    private readonly string _installDirectory = Directory.CreateTempSubdirectory("keycaps-install-").FullName;

    public void Dispose() => Directory.Delete(_installDirectory, recursive: true);

    private string OfferPath => Path.Combine(_installDirectory, "offer.json");

    /// <summary>
    /// The restart arguments hold spaces, quotes and an empty string to stress quoting; check mode
    /// drops the offer path and auto-start.
    /// </summary>
    private UpdaterArguments Valid(bool checkUpdates = false) => new()
    {
        OfferPath = checkUpdates ? null : OfferPath,
        InstallDirectory = _installDirectory,
        AppProcessId = 4242,
        AppProcessStartTimeUtcTicks = 638_000_000_000_000_000,
        AppProcessPath = Path.Combine(_installDirectory, "KeyCaps.exe"),
        PreviousVersion = "1.2.0",
        RestartArguments = ["--tray", "C:\\My Files\\a b.txt", "say \"hi\"", ""],
        AutoStart = !checkUpdates,
        CheckUpdates = checkUpdates,
        DevMode = true
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_full_command_line_survives_the_round_trip(bool checkUpdates)
    {
        var original = Valid(checkUpdates);

        var parsed = UpdaterArguments.Parse(original.ToCommandLineArgs());

        // strict: true makes every property of both objects take part in the comparison.
        Assert.Equivalent(original, parsed, strict: true);
    }

    [Theory]
    [InlineData("install", "--install-dir")]
    [InlineData("pid", "--app-pid")]
    [InlineData("ticks", "--app-start-ticks")]
    [InlineData("path", "--app-path")]
    [InlineData("offer", "--offer-path")]
    public void IsValid_refuses_a_missing_or_unusable_value(string broken, string option)
    {
        // The offer file exists here, so only the one value replaced below can make IsValid fail.
        File.WriteAllText(OfferPath, "{}");
        // Exactly one value of the command line is swapped by matching its text, leaving every
        // other option intact.
        var args = UpdaterArguments.Parse(Valid().ToCommandLineArgs()
            .Select(value => broken switch
            {
                "install" when value == _installDirectory => Path.Combine(_installDirectory, "missing"),
                "pid" when value == "4242" => "not-a-number",
                "ticks" when value == "638000000000000000" => "-5",
                "path" when value.EndsWith("KeyCaps.exe") => "KeyCaps.exe",
                "offer" when value == OfferPath => Path.Combine(_installDirectory, "no-offer.json"),
                _ => value
            })
            .ToArray());

        Assert.False(args.IsValid(out var error));
        Assert.Contains(option, error);
    }

    [Fact]
    public void Check_mode_is_valid_without_an_offer_file()
    {
        Assert.True(Valid(checkUpdates: true).IsValid(out var error), error);
        // This test writes no offer.json, so the install-mode arguments fail on the missing offer
        // file.
        Assert.False(Valid().IsValid(out _));
    }

    [Fact]
    public void The_relaunch_command_line_keeps_a_trailing_backslash_inside_its_quotes()
    {
        // The method is private, so it is reached through reflection.
        var build = typeof(UpdaterSelfRelocator).GetMethod("BuildArgumentString", BindingFlags.NonPublic | BindingFlags.Static)!;

        var line = (string)build.Invoke(null, [new[] { "--install-dir", @"C:\My App\", "--previous-version", @"a\""b" }])!;

        // Backslashes are doubled only before a quote: C:\My App\ ends as "C:\My App\\", and a\"b
        // becomes "a\\\"b", with the quote escaped after the doubled backslash.
        Assert.Equal(@"--install-dir ""C:\My App\\"" --previous-version ""a\\\""b""", line);
    }

    [Fact]
    public void Empty_or_malformed_restart_json_gives_no_arguments()
    {
        // Malformed or empty JSON yields an empty list instead of an exception.
        Assert.Empty(UpdaterArguments.Parse(["--app-restart-json", "[\"unterminated"]).RestartArguments);
        Assert.Empty(UpdaterArguments.Parse(["--app-restart-json", ""]).RestartArguments);
    }
}
