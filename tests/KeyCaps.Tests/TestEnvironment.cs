using System.Runtime.CompilerServices;

namespace KeyCaps.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The code under test writes under LocalApplicationData (default logs, the update work
    /// folder); on Linux that follows XDG_DATA_HOME, pointed here at a folder of the test run's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("keycaps-tests-").FullName);
}
