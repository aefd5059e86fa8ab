using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

/// <summary>
/// Installs the ViGEmBus driver on demand: downloads the official signed installer and starts it
/// elevated, or starts the registered uninstaller. The messages go to the UI as they are.
/// </summary>
public sealed class ViGEmInstallService
{
    private const string InstallerUrl =
        "https://github.com/nefarius/ViGEmBus/releases/download/v1.22.0/ViGEmBus_1.22.0_x64_x86_arm64.exe";
    // ShellExecute's "The operation was canceled by the user": UAC was declined.
    private const int ErrorCancelled = 1223;

    private readonly LoggingService _log;
    private readonly HttpClient _http;

    public ViGEmInstallService(LoggingService log, HttpMessageHandler? handler = null)
    {
        _log = log;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
    }

    /// <summary>Never throws: the click handler awaits it and shows the message.</summary>
    public async Task<(bool ok, string message)> DownloadAndLaunchAsync(IProgress<string>? progress)
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(InstallerUrl).LocalPath));
        try
        {
            progress?.Report(Loc.L("ダウンロード中… 0%", "Downloading… 0%"));
            using var resp = await _http.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warn($"ViGEmBus download failed: HTTP {(int)resp.StatusCode}");
                return (false, Loc.L($"ダウンロード失敗: HTTP {(int)resp.StatusCode}", $"Download failed: HTTP {(int)resp.StatusCode}"));
            }
            long? total = resp.Content.Headers.ContentLength;
            await using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var dst = File.Create(path))
            {
                var buf = new byte[81920];
                long done = 0;
                int lastPct = 0, n;
                while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                    done += n;
                    if (total is not > 0) continue;
                    // Reported only when the percentage moves, not for every chunk.
                    int pct = (int)(done * 100 / total.Value);
                    if (pct == lastPct) continue;
                    lastPct = pct;
                    progress?.Report(Loc.L($"ダウンロード中… {pct}%", $"Downloading… {pct}%"));
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("ViGEmBus download failed: " + ex.Message);
            // A partial installer must not be left where it could be started later.
            try { File.Delete(path); } catch { }
            return (false, Loc.L("ダウンロード失敗: " + ex.Message, "Download failed: " + ex.Message));
        }

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            _log.Info("ViGEmBus installer launched: " + path);
            return (true, Loc.L("インストーラーを起動しました", "Installer launched"));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _log.Info("ViGEmBus installer: UAC declined.");
            return (false, Loc.L("キャンセルされました", "Cancelled"));
        }
        catch (Exception ex)
        {
            _log.Warn("ViGEmBus installer launch failed: " + ex.Message);
            return (false, Loc.L("インストーラーを起動できません: " + ex.Message, "Could not launch the installer: " + ex.Message));
        }
    }

    /// <summary>Starts the driver's registered uninstaller elevated; the status shows after a restart.</summary>
    public (bool ok, string message) Uninstall()
    {
        try
        {
            var command = FindUninstallString();
            if (command == null) return (false, Loc.L("ViGEmBus のアンインストーラーが見つかりません", "ViGEmBus uninstaller not found"));
            var (file, args) = SplitCommand(command);
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" });
            _log.Info("ViGEmBus uninstaller launched: " + command);
            return (true, Loc.L("アンインストーラーを起動しました", "Uninstaller launched"));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _log.Info("ViGEmBus uninstaller: UAC declined.");
            return (false, Loc.L("キャンセルされました", "Cancelled"));
        }
        catch (Exception ex)
        {
            _log.Warn("ViGEmBus uninstall failed: " + ex.Message);
            return (false, Loc.L("アンインストールに失敗しました: " + ex.Message, "Uninstall failed: " + ex.Message));
        }
    }

    // A 32-bit installer registers under WOW6432Node, so both views are searched.
    private static string? FindUninstallString()
    {
        foreach (var root in new[]
                 {
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                 })
        {
            using var key = Registry.LocalMachine.OpenSubKey(root);
            if (key == null) continue;
            foreach (var name in key.GetSubKeyNames())
            {
                using var entry = key.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is string display
                    && display.Contains("ViGEm Bus Driver", StringComparison.OrdinalIgnoreCase)
                    && entry.GetValue("UninstallString") is string cmd && !string.IsNullOrWhiteSpace(cmd))
                    return cmd.Trim();
            }
        }
        return null;
    }

    // UninstallString is a command line: a quoted path, an unquoted path ending in .exe (which may
    // hold spaces), or a program name followed by arguments ("MsiExec.exe /X{…}").
    private static (string file, string args) SplitCommand(string command)
    {
        if (command.StartsWith('"'))
        {
            int close = command.IndexOf('"', 1);
            if (close > 0) return (command[1..close], command[(close + 1)..].Trim());
        }
        int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        int cut = exe >= 0 ? exe + 4 : command.IndexOf(' ');
        if (cut <= 0 || cut >= command.Length) return (command, "");
        return (command[..cut], command[cut..].Trim());
    }
}
