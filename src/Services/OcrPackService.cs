using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace PelsaTo.App.Services;

/// <summary>
/// Installs/removes Windows OCR language packs at runtime, elevated, given a positive
/// SOURCE BCP-47 tag — including PARTIAL tags the first-run installer cannot express
/// (e.g. app language ja → Add "ja-jp"), which works elevated even while PelsaTo
/// itself runs as a standard user. The script is UTF-16-encoded so the language tag
/// survives the hop through argv.
///
/// Cancellation is cooperative across the elevation boundary: PelsaTo drops a flag
/// file, and the elevated script polls a background Add/Remove-WindowsCapability job
/// alongside it and stops the job when the flag appears.
/// </summary>
public sealed class OcrPackService(LoggingService log)
{
    private readonly LoggingService _log = log;

    /// <summary>Add/Remove-WindowsCapability is a servicing operation: while Windows
    /// has a pending reboot (CBS RebootPending / WindowsUpdate RebootRequired) it
    /// can fail. Callers must not start a pack change while this is true; re-check
    /// at use time since the state flips the moment a reboot lands.</summary>
    public static bool IsRebootPending()
    {
        try
        {
            // Only the existence of either key is checked; their values are never read.
            using (var _ = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                if (_ is not null) return true;
            using (var k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                if (k is not null) return true;
        }
        catch { }
        // A registry read failure reports no pending reboot rather than blocking the change.
        return false;
    }

    /// <summary>UAC prompt appears. Returns (ok, detail).</summary>
    public Task<(bool ok, string detail)> InstallAsync(string langTag, CancellationToken ct)
        => RunAsync("Add", langTag, ct);

    /// <summary>UAC prompt appears. Returns (ok, detail).</summary>
    public Task<(bool ok, string detail)> RemoveAsync(string langTag, CancellationToken ct)
        => RunAsync("Remove", langTag, ct);

    private async Task<(bool ok, string detail)> RunAsync(string verb, string langTag, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(langTag)) return (false, "no language selected");

        // Per-run temp dir: no PID, no GUID-named ps1 — the script is embedded below
        // and lives only as long as the elevated process.
        string dir = Path.Combine(Path.GetTempPath(), "PELSATO");
        Directory.CreateDirectory(dir);
        TryDelete(Path.Combine(dir, "ocrpack.ps1")); // retire files from older builds
        // A random subfolder per run keeps concurrent installs from sharing one cancel flag or
        // result file.
        string work = Path.Combine(dir, "ocrpack-" + Path.GetRandomFileName());
        Directory.CreateDirectory(work);
        string flag = Path.Combine(work, "cancel");
        string result = Path.Combine(work, "result");

        try
        {
            // Download -> install -> poll is inherently minutes-long, so the flag is checked
            // WHILE the job runs, not after.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand "
                          + EncodeScript(verb, langTag, flag, result),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            _log.Info($"OCR pack {verb} {langTag}: launching elevated…");
            // Shell execute is required for the runas verb, so output cannot be redirected; the
            // script reports back through the result file instead.
            using var proc = Process.Start(psi);
            if (proc is null) return (false, "could not start the installer");

            // Cancelling writes the flag file, which the elevated script checks every 400 ms
            // before stopping its job and exiting 4. A token already cancelled runs this at once;
            // a failed write is ignored and the change then runs to the end.
            using var reg = ct.Register(() => { try { File.WriteAllText(flag, "1"); } catch { } });

            // Not passed our ct: we need to wait out the kill even when cancelled.
            await proc.WaitForExitAsync(CancellationToken.None);

            // Exit codes: 0 success, 3 no matching capability, 4 cancelled, 5 state check failed,
            // 6 script error; 5 and 6 use the default branch.
            int code = proc.ExitCode;
            string detail = "";
            // The script's own message wins over the generic text; a missing or unreadable file
            // leaves it empty.
            try { if (File.Exists(result)) detail = File.ReadAllText(result).Trim(); } catch { }
            _log.Info($"OCR pack {verb} {langTag}: exit {code}. {detail}");
            return code switch
            {
                0 => (true, detail != "" ? detail : $"{verb} OK: {langTag}"),
                3 => (false, detail != "" ? detail : $"capability not found for {langTag}"),
                4 => (false, detail != "" ? detail : $"cancelled: {langTag}"),
                _ => (false, detail != "" ? detail : $"{verb} failed (exit {code})"),
            };
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // Native error 1223 is the user declining the elevation prompt.
            return (false, "UAC cancelled");
        }
        catch (Exception ex)
        {
            _log.Warn($"OCR pack {verb} {langTag} failed: {ex.Message}");
            return (false, ex.Message);
        }
        finally
        {
            // Removes the flag and result files even when launching or waiting threw.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    private static void TryDelete(string path)
    { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>PowerShell single-quoted literal (' doubled).</summary>
    private static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>The poll-and-cancel script, with its inputs prepended as quoted assignments.
    /// EncodedCommand is UTF-16LE, which preserves non-ASCII text through argv.</summary>
    private static string EncodeScript(string verb, string lang, string flag, string result)
    {
        // The tag is matched as a prefix, so a partial tag like ja picks the first matching
        // capability. The change runs as a job so the loop can poll the flag; Add also succeeds on
        // InstallPending, Remove on UninstallPending.
        const string Body = """
            $ErrorActionPreference='Stop'
            function Save($m){ try{ Set-Content -LiteralPath $Result -Value $m -Encoding UTF8 }catch{} }
            try {
              $c = Get-WindowsCapability -Online | Where-Object { $_.Name -like ('Language.OCR~~~' + $Lang + '*') } | Select-Object -First 1
              if(-not $c){ Save('OCR capability not found for ' + $Lang); exit 3 }
              $job = Start-Job -ScriptBlock {
                param($v,$name)
                try {
                  if($v -eq 'Add'){ Add-WindowsCapability -Online -Name $name -ErrorAction Stop | Out-Null }
                  else { Remove-WindowsCapability -Online -Name $name -ErrorAction Stop | Out-Null }
                  'OK'
                } catch { 'ERR: ' + $_.Exception.Message }
              } -ArgumentList $Verb,$c.Name
              while($job.State -eq 'Running'){
                if(Test-Path $Flag){ Stop-Job $job; Remove-Job $job -Force; Save('Cancelled'); exit 4 }
                Start-Sleep -Milliseconds 400
              }
              $out = ((Receive-Job $job -ErrorAction SilentlyContinue) -join '; ')
              Remove-Job $job -Force
              $after = (Get-WindowsCapability -Online | Where-Object { $_.Name -eq $c.Name } | Select-Object -First 1).State
              if($Verb -eq 'Add'){
                if($after -eq 'Installed'){ Save('Installed: ' + $Lang); exit 0 }
                if($after -eq 'InstallPending'){ Save('Installed - Windows restart required: ' + $Lang); exit 0 }
                Save('Install failed (' + $Lang + '). state=' + $after + ' ' + $out); exit 5
              } else {
                if($after -eq 'NotPresent' -or $after -eq 'UninstallPending'){ Save('Removed: ' + $Lang); exit 0 }
                Save('Uninstall failed (' + $Lang + '). state=' + $after + ' ' + $out); exit 5
              }
            } catch { Save('Error: ' + $_.Exception.Message); exit 6 }

            """;
        // Inputs become single-quoted literals, so quotes in the tag or paths cannot end the
        // string early.
        string script =
            $"$Verb={Lit(verb)}\n$Lang={Lit(lang)}\n$Flag={Lit(flag)}\n$Result={Lit(result)}\n" + Body;
        // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
        return Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    }

    /// <summary>Common-languages shortcut list (picker).</summary>
    public static readonly IReadOnlyList<(string Tag, string Display)> Common = new (string, string)[]
    {
        ("en-US", "English (US)"), ("ja-JP", "日本語"), ("ko-KR", "한국어"),
        ("zh-CN", "中文 (简体)"), ("zh-TW", "中文 (繁體)"), ("fr-FR", "Français"),
        ("de-DE", "Deutsch"), ("es-ES", "Español"), ("it-IT", "Italiano"),
        ("pt-BR", "Português (BR)"), ("ru-RU", "Русский"),
    };
}
