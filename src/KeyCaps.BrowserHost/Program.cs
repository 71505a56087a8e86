/*
 * Sets up file-only logging, then either performs registration when the register flag is given or
 * runs the bridge and returns its exit code; logging is shut down on every exit path.
 */
namespace KeyCaps.BrowserHost;

using KeyCaps.Core.Browser;
using KeyCaps.Logging;
using System;
using System.Threading.Tasks;

internal static class Program
{
    private const string RegisterArgument = "--register";

    public static async Task<int> Main(string[] args)
    {
        AppLog.Configure(new AppLogOptions
        {
            Component = "BrowserHost",
            FileNamePrefix = "browser-host",
            WriteToConsole = false
        });

        try
        {
            // The flag matches in any position, ignoring case; registration success becomes exit
            // code 0 and failure becomes 1.
            if (args.Contains(RegisterArgument, StringComparer.OrdinalIgnoreCase))
            {
                return BrowserNativeHostRegistrar.EnsureRegistered(Environment.ProcessPath) ? 0 : 1;
            }

            return await BrowserNativeHostBridge.RunAsync(args).ConfigureAwait(false);
        }
        finally
        {
            AppLog.Shutdown();
        }
    }
}
