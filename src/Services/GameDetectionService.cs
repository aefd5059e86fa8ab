/*
 * Judges whether the foreground process is a game, in two separate ways. Start launches a
 * one-second timer whose Tick calls Evaluate. Evaluate treats the foreground exe as a game when it
 * is neither on the user exclusion list nor in the system/shell set and its window covers its
 * display. StateChanged is raised only when a field of the result changes. ScoreProcess is an
 * independent per-call scoring used by the FPS target resolver. It applies hard exclusions,
 * penalties and bonuses, and sets AutoShow at 80 points or more. Settings are read through the
 * delegate on every call, so edits apply at the next tick or call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// Evaluate fills GameDetected and ShouldShowOverlay from the same fullscreen value, so they are
/// always equal in states it produces.
/// </summary>
public sealed record GameDetectionState(
    string? ForegroundExe,
    bool GameDetected,
    bool ShouldShowOverlay);

/// <summary>
/// 最前面プロセスを監視し、全画面ゲームのときだけ
/// オーバーレイ表示を指示する。表示自体はメインスレッドで行うのでイベント通知のみ。
/// </summary>
public sealed class GameDetectionService : IDisposable
{
    private readonly LoggingService _log;
    private readonly Func<GameDetectionSettings> _settings;
    /// <summary>
    /// Null until Start. Dispose releases it and sets it back to null.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>ゲーム自動検知で PresentMon 対象に昇格する最低スコア（保守的に高め）。</summary>
    public const int MinimumAutoDetectScore = 80;

    // 起動時は安全側で非表示として扱わず、まだ判定できていないことだけ示す初期値。
    private GameDetectionState _last = new(null, false, true);
    /// <summary>
    /// Raised from the timer callback, which runs on a thread-pool thread, so handlers that touch
    /// UI must marshal to the main thread.
    /// </summary>
    public event Action<GameDetectionState>? StateChanged;
    public GameDetectionState Current => _last;

    public GameDetectionService(LoggingService log, Func<GameDetectionSettings> settings)
    {
        _log = log;
        _settings = settings;
    }

    public void Start()
    {
        // A due time of 0 runs the first Tick immediately, then every 1000 ms.
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, 1000);
        _log.Info("Game detection started.");
    }

    public static string? GetForegroundExe()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return null;
            _ = NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            // A zero pid means the owning process could not be determined, and it is treated like
            // having no foreground window.
            if (pid == 0) return null;
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName + ".exe";
        }
        catch { return null; }
    }

    /// <summary>
    /// Names include the ".exe" suffix and are matched case-insensitively against the name built
    /// from ProcessName.
    /// </summary>
    private static readonly HashSet<string> NonGame = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "dwm.exe", "applicationframehost.exe", "searchhost.exe", "searchapp.exe",
        "startmenuexperiencehost.exe", "shellexperiencehost.exe", "textinputhost.exe",
        "systemsettings.exe", "lockapp.exe", "sihost.exe", "taskmgr.exe", "widgets.exe",
        "widgetservice.exe", "gamebar.exe", "gamebarftserver.exe", "pelsato.exe",
        "ctfmon.exe", "rundll32.exe", "wininit.exe", "winlogon.exe", "csrss.exe", "logonui.exe",
        "perfwatson2.exe",
    };

    // ブラウザ / ランチャー / メディア / 通信 / 配信 の既知 exe。
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "opera_gx.exe", "vivaldi.exe"
    };
    private static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "steam.exe", "epicgameslauncher.exe", "battle.net.exe", "galaxyclient.exe", "xboxpcapp.exe",
        "xbox.exe", "riotclientservices.exe", "ubisoftconnect.exe", "upc.exe", "origin.exe", "eadesktop.exe"
    };
    private static readonly HashSet<string> MediaPlayers = new(StringComparer.OrdinalIgnoreCase)
    {
        "vlc.exe", "mpv.exe", "wmplayer.exe", "potplayer.exe", "potplayermini64.exe", "spotify.exe"
    };
    private static readonly HashSet<string> CommApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "discord.exe", "slack.exe", "teams.exe", "ms-teams.exe", "zoom.exe", "skype.exe"
    };
    private static readonly HashSet<string> StreamingApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "obs64.exe", "obs32.exe", "obs.exe", "xsplit.core.exe", "streamlabs obs.exe"
    };

    // ゲームのインストール元を示すパス断片（パスへの部分一致）。
    private static readonly string[] LibraryMarkers =
    {
        "steamapps\\common", "steamlibrary", "epic games", "epicgames", "gog galaxy\\games",
        "gog games", "battle.net", "riot games", "ubisoft game launcher\\games",
        "\\xboxgames", "\\ea games", "\\origin games"
    };

    /// <summary>純粋なスコア計算（テストから Win32/WMI を介さず呼び出せる）。
    /// 除外リスト/自身/既知の非ゲーム/ブラウザ/ランチャー/窓なし/最小化 はハード除外。
    /// メディア/通信/配信/非ゲームパスは減点。ライブラリ由来パス +70、PresentMon 計測 +35、
    /// 全画面 +25、大窓 +20、GPU 高負荷 +15、ゲームフォルダ +10 を加算する。</summary>
    public GameDetectionScore ScoreProcess(int pid, string? name, string? path, string? title,
        bool hasPresent, bool fullscreen, bool largeWindow, bool gpuHigh, bool hasWindow,
        bool minimized)
    {
        var sc = new GameDetectionScore { ProcessId = pid, ProcessName = name, ExecutablePath = path, WindowTitle = title };
        // Null name and path become empty strings. Neither then matches any list or path rule,
        // though window and frame signals still score.
        var n = (name ?? "").Trim();
        var p = (path ?? "").ToLowerInvariant();
        var cfg = _settings();
        // Requires an exact match after trimming, so an exclusion entry written without ".exe"
        // does not match the suffixed name here.
        bool excluded = !string.IsNullOrEmpty(n) && cfg.ExcludedExecutables.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
        bool libOrigin = p.Length > 0 && LibraryMarkers.Any(m => p.Contains(m, StringComparison.OrdinalIgnoreCase));

        // ---- 除外（ハード除外は AutoShow を確実に拒否）----
        bool hard = false;
        // Records the reason, subtracts the penalty and marks the result as hard-excluded. Several
        // can apply, and their penalties add up.
        void Hard(string reason, int penalty) { sc.ExclusionReasons.Add(reason); sc.Score -= penalty; hard = true; }

        if (excluded)                              Hard("excluded-list", 999);
        if (string.Equals(n, "pelsato.exe", StringComparison.OrdinalIgnoreCase)) Hard("pelsato-self", 999);
        if (NonGame.Contains(n))                   Hard("system/shell", 999);
        // Browsers and launchers carry smaller penalties than system processes, but they are still
        // hard exclusions, so AutoShow is false whatever the score.
        if (Browsers.Contains(n))                  Hard("browser", 150);
        if (Launchers.Contains(n))                 Hard("launcher", 120);
        if (!hasWindow)                            Hard("no-window", 999);
        if (minimized)                             Hard("minimized", 999);
        // Soft penalties only lower the score. For example, a media player with library origin,
        // frames, fullscreen and a large window scores 150 - 100 = 50, below 80.
        if (MediaPlayers.Contains(n))              { sc.ExclusionReasons.Add("media-player");    sc.Score -= 100; }
        if (CommApps.Contains(n))                  { sc.ExclusionReasons.Add("comm-app");          sc.Score -= 100; }
        if (StreamingApps.Contains(n))             { sc.ExclusionReasons.Add("streaming/recording"); sc.Score -= 100; }
        if (LooksNonGamePath(p))                   { sc.ExclusionReasons.Add("non-game-path");     sc.Score -= 50; }

        // ---- 加算 ----
        if (libOrigin)   { sc.Score += 70; sc.MatchedRules.Add("game-library(+70)"); }
        // PresentMon でフレームが計測されたことは独立シグナル。
        if (hasPresent)  { sc.Score += 35; sc.MatchedRules.Add("present(+35)"); }
        // For example, a fullscreen window from a library path scores 70 + 25 = 95 and qualifies.
        // Without the library path, frames + fullscreen + large window give exactly 80.
        if (fullscreen)  { sc.Score += 25; sc.MatchedRules.Add("fullscreen(+25)"); }
        if (largeWindow) { sc.Score += 20; sc.MatchedRules.Add("largeWindow(+20)"); }
        if (gpuHigh)     { sc.Score += 15; sc.MatchedRules.Add("gpuHigh(+15)"); }
        if (GameFolderHint(p)) { sc.Score += 10; sc.MatchedRules.Add("gameFolderHint(+10)"); }

        // The threshold is inclusive. Any hard exclusion blocks AutoShow, even with a high score.
        sc.AutoShow = !hard && sc.Score >= MinimumAutoDetectScore;
        return sc;
    }

    private static bool LooksNonGamePath(string lowerPath)
    {
        if (string.IsNullOrEmpty(lowerPath)) return false;
        // Flags system and shared component folders, where the executable is unlikely to be a
        // game.
        return lowerPath.Contains("\\windows\\system32") || lowerPath.Contains("\\windows\\syswow64")
            || lowerPath.Contains("\\microsoft\\edge") || lowerPath.Contains("\\program files\\common files");
    }

    private static bool GameFolderHint(string lowerPath)
    {
        if (string.IsNullOrEmpty(lowerPath)) return false;
        return lowerPath.Contains("\\games\\") || lowerPath.Contains("\\game\\");
    }

    /// <summary>
    /// Uses no scoring. A game here means only a fullscreen foreground window that is neither
    /// excluded nor in the system/shell set.
    /// </summary>
    public GameDetectionState Evaluate()
    {
        var cfg = _settings();
        var fg  = GetForegroundExe();
        bool exclByList = fg != null && cfg.ExcludedExecutables.Any(x => string.Equals(x, fg, StringComparison.OrdinalIgnoreCase));
        bool nonGame    = fg == null || NonGame.Contains(fg);
        // Short-circuits, so the window geometry is queried only for a candidate exe.
        bool fullscreen = fg != null && !exclByList && !nonGame && IsForegroundFullscreen();
        return new GameDetectionState(fg, fullscreen, fullscreen);
    }

    private static bool IsForegroundFullscreen()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            if (!NativeMethods.GetWindowRect(hwnd, out var r)) return false;
            // Screen.FromHandle picks the display holding most of the window, so on multi-monitor
            // setups the window is compared against that display.
            var b = System.Windows.Forms.Screen.FromHandle(hwnd).Bounds;
            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            // ディスプレイまるごと覆っていれば全画面
            return w >= b.Width - 4 && h >= b.Height - 4;
        }
        catch { return false; }
    }

    private void Tick()
    {
        // Every exception is logged as a warning, so one failed tick does not stop later ticks.
        try
        {
            var s = Evaluate();
            // Only a changed field triggers the event. An unchanged foreground state raises
            // nothing, however many ticks pass.
            if (s.ForegroundExe != _last.ForegroundExe || s.GameDetected != _last.GameDetected || s.ShouldShowOverlay != _last.ShouldShowOverlay)
            {
                _last = s;
                StateChanged?.Invoke(s);
            }
        }
        catch (Exception ex) { _log.Warn($"Game detection tick failed: {ex.Message}"); }
    }

    public void Dispose()
    {
        // Stops further ticks. A second call finds the field null and does nothing.
        _timer?.Dispose();
        _timer = null;
    }
}
