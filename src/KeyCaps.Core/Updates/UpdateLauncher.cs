using System.Security.Cryptography;
using System.Text;

namespace KeyCaps.Core.Updates;

/// <summary>
/// The per-install copy of the updater under LocalApplicationData, from which it can replace the
/// install directory it came from.
/// </summary>
public static class UpdateLauncher
{
    private const string UpdaterExecutableName = "KeyCapsUpdater.exe";

    public static string GetLocalAppDataUpdaterDirectory(string installDirectory)
    {
        var fullPath = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Install paths compare case-insensitively, so "C:\App" and "c:\app\" share one folder.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant()));
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "KeyCaps",
            "updater",
            Convert.ToHexStringLower(hash, 0, 8));
    }

    public static string GetLocalAppDataUpdaterPath(string installDirectory) =>
        Path.Combine(GetLocalAppDataUpdaterDirectory(installDirectory), UpdaterExecutableName);

    /// <summary>Copies the updater and the assemblies it loads from the top of the install directory.</summary>
    public static void SyncUpdaterRuntime(string installDirectory)
    {
        var targetDirectory = GetLocalAppDataUpdaterDirectory(installDirectory);
        Directory.CreateDirectory(targetDirectory);
        var files = Directory.EnumerateFiles(installDirectory, "KeyCapsUpdater.*")
            .Concat(Directory.EnumerateFiles(installDirectory, "*.dll"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), overwrite: true);
        }
    }
}
