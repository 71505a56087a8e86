/*
 * Tests UpdateInstaller end to end on a temporary folder per test. PrepareApply checks a zip
 * package against the install directory and yields a plan, and ApplyAsync copies the package's
 * files over the installed ones and starts the app again with its restart arguments. The app here
 * is a shell script, so the test expects a Unix shell. Separate tests cover refused packages, the
 * writability check and the completion message.
 */
using System.IO.Compression;
using System.Text;
using KeyCaps.Core.Updates;

namespace KeyCaps.Tests.Updates;

public sealed class UpdateInstallerTests : IDisposable
{
    // The "app": a script that records its arguments in its working directory, renaming the file
    // into place so that the test never reads it half written.
    private const string AppName = "KeyCaps";
    private const string AppScript = "#!/bin/sh\nprintf '%s\\n' \"$@\" > restarted.tmp && mv restarted.tmp restarted.txt\n";

    /// <summary>
    /// A fresh temporary root per test instance; the install directory and the package both live
    /// under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("keycaps-apply-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string InstallDirectory => Path.Combine(_root, "install");

    /// <summary>
    /// Writes a zip at one fixed path, deleting any earlier one first, with every entry marked
    /// executable.
    /// </summary>
    private string Package(params (string Name, string Content)[] files)
    {
        var path = Path.Combine(_root, "package.zip");
        File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            var entry = archive.CreateEntry(name);
            // rwxr-xr-x regular file, so the extracted script can be started.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(content);
        }

        return path;
    }

    /// <summary>
    /// The app path is the KeyCaps script in the install directory, the update goes from 1.0.0 to
    /// 2.0.0, and the restart arguments carry a space and quotes to check how they are passed.
    /// </summary>
    private UpdateApplyPreparation Prepare(string packagePath, long appStartTicks = 1) => UpdateInstaller.PrepareApply(
        packagePath,
        "2.0.0",
        Environment.ProcessId,
        appStartTicks,
        Path.Combine(InstallDirectory, AppName),
        "1.0.0",
        InstallDirectory,
        ["--updated", "a b \"c\""],
        new UpdateOffer { Version = "2.0.0", Tag = "v2.0.0" });

    [Fact]
    public async Task Apply_replaces_the_installed_files_and_starts_the_app_again()
    {
        // settings.json is not in the package and must survive, while data.txt must be replaced.
        Directory.CreateDirectory(InstallDirectory);
        File.WriteAllText(Path.Combine(InstallDirectory, AppName), "old app");
        File.WriteAllText(Path.Combine(InstallDirectory, "settings.json"), "kept");
        File.WriteAllText(Path.Combine(InstallDirectory, "data.txt"), "old");
        var preparation = Prepare(Package((AppName, AppScript), ("data.txt", "new"), ("lib/core.txt", "core")));
        Assert.True(preparation.Success, preparation.ErrorMessage);
        var reports = new List<UpdateProgressReport>();

        // The test process has this id, but not the start time 1: it counts as exited, not as the app.
        var result = await UpdateInstaller.ApplyAsync(preparation.Plan!, Environment.ProcessId, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("new", File.ReadAllText(Path.Combine(InstallDirectory, "data.txt")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(InstallDirectory, "lib", "core.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(InstallDirectory, "settings.json")));
        // Every progress report during apply has a percent between 90 and 100.
        Assert.All(reports, report => Assert.InRange(report.Percent!.Value, 90, 100));
        var restarted = Path.Combine(InstallDirectory, "restarted.txt");
        // The restarted app runs on its own, so this polls up to 100 times at 100 ms, about ten
        // seconds, for its output.
        for (var i = 0; i < 100 && !File.Exists(restarted); i++)
        {
            await Task.Delay(100);
        }

        // The script prints one argument per line, so the space and quotes reaching the app intact
        // show the arguments arrived unsplit.
        Assert.Equal(["--updated", "a b \"c\""], File.ReadAllLines(restarted));
        // The apply log records the version that was installed.
        Assert.Contains("已更新到版本 2.0.0", File.ReadAllText(UpdateInstaller.GetApplyLogPath()));
    }

    [Fact]
    public void Prepare_refuses_a_package_without_the_app_or_not_a_zip()
    {
        Directory.CreateDirectory(InstallDirectory);

        // A package without the KeyCaps entry is refused, and its message names the missing app.
        var noApp = Prepare(Package(("data.txt", "new")));
        // A file with a .zip name but no zip content must be refused with a message rather than a
        // crash.
        File.WriteAllText(Path.Combine(_root, "broken.zip"), "not a zip");
        var broken = Prepare(Path.Combine(_root, "broken.zip"));

        Assert.False(noApp.Success);
        Assert.Contains(AppName, noApp.ErrorMessage);
        Assert.False(broken.Success);
        Assert.False(string.IsNullOrWhiteSpace(broken.ErrorMessage));
    }

    [Fact]
    public void The_install_directory_must_exist_and_be_writable()
    {
        Assert.False(UpdateInstaller.TryEnsureInstallDirectoryWritable(Path.Combine(_root, "missing"), out var missing));
        Assert.False(string.IsNullOrWhiteSpace(missing));
        Assert.True(UpdateInstaller.TryEnsureInstallDirectoryWritable(_root, out _));
        // The writability probe leaves no file behind in the directory it checked.
        Assert.Empty(Directory.GetFiles(_root));
    }

    [Fact]
    public void The_success_text_names_the_versions()
    {
        // With a previous version the message names both versions; without one, only the new
        // version.
        Assert.Contains("从版本 1.0.0 更新到 2.0.0", UpdateCompletionMarker.BuildUserMessage(new UpdateCompletionMarker { Version = "2.0.0", PreviousVersion = "1.0.0" }));
        Assert.Contains("已更新到版本 2.0.0", UpdateCompletionMarker.BuildUserMessage(new UpdateCompletionMarker { Version = "2.0.0" }));
    }
}
