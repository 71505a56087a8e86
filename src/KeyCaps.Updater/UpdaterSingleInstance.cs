/*
 * Limits the updater to one running instance per user and session, using a named mutex whose name
 * holds the current user's SID. TryAcquire returns an owner object that keeps the mutex until
 * Dispose releases it. An instance that gets null can call TryBringExistingWindowToFront to
 * restore and focus another KeyCapsUpdater window.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using KeyCaps.Core.Interop;

namespace KeyCaps.Updater;

internal sealed class UpdaterSingleInstance : IDisposable
{
    private const int SwRestore = 9;

    private Mutex? _mutex;

    private UpdaterSingleInstance(Mutex mutex)
    {
        _mutex = mutex;
    }

    internal static string MutexName
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return "KeyCaps.Updater." + identity.User!.Value;
        }
    }

    /// <summary>
    /// The wait is zero, so this never blocks: it returns null when another instance holds the
    /// mutex. An AbandonedMutexException still grants ownership, so that case counts as acquired. A
    /// given name replaces the SID-based default.
    /// </summary>
    internal static UpdaterSingleInstance? TryAcquire(string? name = null)
    {
        var mutex = new Mutex(
            false,
            name ?? MutexName,
            new NamedWaitHandleOptions
            {
                CurrentUserOnly = true,
                CurrentSessionOnly = true
            });

        try
        {
            try
            {
                if (!mutex.WaitOne(TimeSpan.Zero))
                {
                    mutex.Dispose();
                    return null;
                }
            }
            catch (AbandonedMutexException)
            {
            }

            return new UpdaterSingleInstance(mutex);
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    internal static void TryBringExistingWindowToFront()
    {
        int currentProcessId = Environment.ProcessId;
        foreach (Process process in Process.GetProcessesByName("KeyCapsUpdater"))
        {
            try
            {
                // A zero handle means the process has no main window to show, so it is skipped.
                if (process.Id == currentProcessId || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                // SwRestore restores a minimized window before the focus call.
                NativeMethods.ShowWindowAsync(process.MainWindowHandle, SwRestore);
                NativeMethods.SetForegroundWindow(process.MainWindowHandle);
                break;
            }
            catch
            {
                continue;
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// The field is cleared first, so a second Dispose returns early. ReleaseMutex must run on the
    /// thread that acquired the mutex, or it throws.
    /// </summary>
    public void Dispose()
    {
        Mutex? mutex = _mutex;
        if (mutex is null)
        {
            return;
        }

        _mutex = null;
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
