/*
 * Turns launching at sign-in on or off by writing or removing a named value, holding the quoted
 * path of the running executable, under the current user's Run registry key. IsEnabled reads that
 * value and Set changes it. Neither method throws: both log failures, and a failed check reports
 * false.
 */
using Microsoft.Win32;

namespace PelsaTo.App.Services;

// "Run when Windows starts": a per-user HKCU Run key (no admin rights needed)
// pointing at the executable of this process.
public sealed class StartupService
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "PELSATO";

    readonly LoggingService _log;
    public StartupService(LoggingService log) => _log = log;

    public bool IsEnabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value counts as enabled. A missing key gives null, and a value of another
            // type counts as disabled.
            return k?.GetValue(ValueName) is string;
        }
        catch (Exception ex)
        {
            _log.Warn("Startup check failed: " + ex.Message);
            return false;
        }
    }

    public void Set(bool enable)
    {
        try
        {
            // The key is opened writable and created if it is absent.
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true)
                          ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (k is null)
            {
                _log.Warn("Startup: Run key unavailable.");
                return;
            }
            if (enable)
            {
                // The quotes keep a path containing spaces as a single command.
                k.SetValue(ValueName, "\"" + ExePath() + "\"");
                _log.Info("Startup registration added.");
            }
            else if (k.GetValue(ValueName) is not null)
            {
                // The value is deleted only when present, so "removed" is logged only when
                // something was there.
                k.DeleteValue(ValueName, throwOnMissingValue: false);
                _log.Info("Startup registration removed.");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Startup registration failed.", ex);
        }
    }

    /// <summary>
    /// Falls back through the process module path to a bare file name when no path can be found.
    /// </summary>
    static string ExePath()
        => Environment.ProcessPath
           ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
           ?? "PELSATO.exe";
}
