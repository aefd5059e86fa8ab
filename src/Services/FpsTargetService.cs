/*
 * Picks the running processes whose frame rate should be reported. Each ResolveAll call does four
 * things: it rescans registered executables at most once a second, scores the foreground process
 * through the game detection service, latches that process once it passes, and drops dead pids
 * from every cache. It then merges the latched and registered pids, removes excluded ones and
 * describes each one. Resolve takes the first of that list, or a "none" entry, and raises Changed
 * only when the value differs from Current. The latch set, registered pid set and caches persist
 * between calls, so results depend on earlier calls.
 */
using System.Diagnostics;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

public sealed class FpsTargetService
{
    private readonly LoggingService _log;
    private readonly Func<FpsSettings> _fps;
    private readonly Func<GameDetectionSettings> _gd;
    /// <summary>
    /// Optional factory. If it is absent or returns null, foreground scoring is skipped and only
    /// registered executables can be reported.
    /// </summary>
    private readonly Func<GameDetectionService>? _gameDetect;
    /// <summary>
    /// Optional probe for whether frames were measured for a pid. When it is absent,
    /// ScoreForeground passes false.
    /// </summary>
    private readonly Func<int, bool>? _hasPresent;

    // pid ごとに exe パスを 1 回だけ引く(実行中は不変)。
    private readonly Dictionary<int, string> _pathCache = new();
    // pid ごとの GameScore ログを AutoShow が変わったときだけ出す。
    private readonly Dictionary<int, bool> _scoreLogged = new();

    public FpsTargetService(LoggingService log, Func<FpsSettings> fps,
        Func<GameDetectionSettings> gd,
        Func<GameDetectionService>? gameDetect = null,
        Func<int, bool>? hasPresent = null)
    {
        _log = log;
        _fps = fps;
        _gd = gd;
        _gameDetect = gameDetect;
        _hasPresent = hasPresent;
    }

    /// <summary>解決された対象が変化したときに通知する。</summary>
    public event Action<FpsTargetInfo>? Changed;

    /// <summary>
    /// Placeholder until the first Resolve. It differs from real results, so the first resolved
    /// target raises Changed.
    /// </summary>
    public FpsTargetInfo Current { get; private set; } = FpsTargetInfo.None("…");

    /// <summary>複数ゲーム対応用の最新スナップショット（複数 exe ごとに FPS を出すため）。
    /// ラッチ済み・登録済みの稼働中ゲームを返す。</summary>
    public IReadOnlyList<FpsTargetInfo> CurrentAll { get; private set; } = Array.Empty<FpsTargetInfo>();

    // ゲーム自動検知でラッチしたゲーム exe の pid。
    private readonly HashSet<int> _autoLatched = new();
    // 登録済み exe から見つかる pid をキャッシュ（毎フレーム全プロセス走査は重い）。
    private readonly HashSet<int> _registeredPids = new();
    private readonly Stopwatch _regScan = Stopwatch.StartNew();
    /// <summary>
    /// Starts true so the first ResolveAll scans immediately instead of waiting for the stopwatch
    /// to pass one second.
    /// </summary>
    private bool _regScanDue = true;

    /// <summary>現在の対象を解決する（メインスレッド）。状態が変われば <see cref="Changed"/> を発火。</summary>
    public FpsTargetInfo Resolve()
    {
        // 単一解決（イベント通知・対象exe表示用）も複数解決と同一の経路にして挙動を合わせる。
        var all = ResolveAll();
        FpsTargetInfo info;
        // ResolveAll has already run, so CurrentAll and the caches stay updated even while
        // disabled. Only the returned single target changes.
        if (!_fps.Invoke().Enabled)
            info = FpsTargetInfo.None(Loc.L("FPS無効", "FPS disabled")) with { Status = "Disabled" };
        else
            info = all.Count > 0 ? all[0] : FpsTargetInfo.None(Loc.L("対象ゲームなし", "no target game"));

        // Compared by value with the previous result, so repeated calls that find the same target
        // raise Changed once, not on every call.
        if (info != Current)
        {
            Current = info;
            Changed?.Invoke(info);
        }
        return info;
    }

    /// <summary>
    /// 自動検知でラッチしたゲームと登録済みゲームの稼働中プロセスを
    /// まとめて返す(pid で重複排除)。除外リストの exe は含めない。
    /// </summary>
    public IReadOnlyList<FpsTargetInfo> ResolveAll()
    {
        // Pids from ResolveAutoAll come from a HashSet and are already unique. Their order is
        // unspecified, so all[0] in Resolve is not necessarily the foreground process.
        var list = new List<FpsTargetInfo>(ResolveAutoAll());
        // pid 単位で最大1件に集約(同一pid複数行防止)。
        CurrentAll = list.Where(t => t.HasTarget)
            .GroupBy(t => t.Pid).Select(g => g.First()).ToList();
        return CurrentAll;
    }

    private IEnumerable<FpsTargetInfo> ResolveAutoAll()
    {
        var gd = _gd();
        ScanRegistered(gd);
        int fgPid = ForegroundPid();
        // 前面プロセスをスコアで判定し、一度 AutoShow に通ったら pid をラッチして維持する
        // (フォーカスが外れても同じゲームを保つ)。
        if (fgPid > 0 && !_autoLatched.Contains(fgPid))
        {
            var detector = _gameDetect?.Invoke();
            if (detector != null)
            {
                var sc = ScoreForeground(fgPid, detector);
                if (sc.AutoShow) _autoLatched.Add(fgPid);
                // Logs the first score for a pid and then only when AutoShow flips. For example,
                // results false, false, true produce two log lines.
                if (!_scoreLogged.TryGetValue(fgPid, out var prev) || prev != sc.AutoShow)
                {
                    _scoreLogged[fgPid] = sc.AutoShow;
                    _log.Info($"GameScore {sc}");
                }
            }
        }

        // 終了した pid をラッチから外す。
        _autoLatched.RemoveWhere(pid => !IsAlive(pid));
        // 死んだ pid のキャッシュを捨てる（無制限成長ガード）。
        foreach (var dead in _pathCache.Keys.Where(k => !IsAlive(k)).ToList()) _pathCache.Remove(dead);
        foreach (var dead in _scoreLogged.Keys.Where(k => !IsAlive(k)).ToList()) _scoreLogged.Remove(dead);

        var union = new HashSet<int>(_autoLatched);
        union.UnionWith(_registeredPids);
        // Exclusion is checked on every call, so adding an exe to the exclusion list hides an
        // already latched or registered process without clearing the latch.
        union.RemoveWhere(pid => !IsAlive(pid) || IsExcluded(pid, gd));
        foreach (var pid in union)
        {
            var d = Describe(pid);
            if (d.HasTarget) yield return d;
        }
    }

    private static bool IsExcluded(int pid, GameDetectionSettings gd)
    {
        if (gd.ExcludedExecutables.Count == 0) return false;
        var name = SafeName(pid);
        // Exe names are compared through EqExe, so a list entry with or without ".exe" matches.
        return name != null && gd.ExcludedExecutables.Any(x => EqExe(x, name));
    }

    private PelsaTo.App.Models.GameDetectionScore ScoreForeground(int fgPid, GameDetectionService gameDetect)
    {
        var name = SafeName(fgPid);
        // The executable path is looked up once per pid and reused until the pid dies and is
        // pruned in ResolveAutoAll.
        if (!_pathCache.TryGetValue(fgPid, out var path))
        {
            path = SafeExePath(fgPid);
            _pathCache[fgPid] = path!;
        }
        var title = SafeTitle(fgPid);
        bool hasPresent = _hasPresent?.Invoke(fgPid) ?? false;
        var (fullscreen, large, hasWindow, minimized) = ForegroundWindowMetrics();
        // gpuHigh is passed as false, so the +15 GPU bonus never contributes to scores produced
        // here.
        return gameDetect.ScoreProcess(fgPid,
            name: name, path: path, title: title,
            hasPresent: hasPresent,
            fullscreen: fullscreen, largeWindow: large, gpuHigh: false,
            hasWindow: hasWindow, minimized: minimized);
    }

    private static string? SafeExePath(int pid)
    {
        // Any exception while opening the process or reading its main module yields null.
        try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }
        catch { return null; }
    }

    /// <summary>前面窓の全画面/大窓/窓有無/最小化を 1 関数（1 回の P/Invoke セット）で返す。</summary>
    private static (bool Fullscreen, bool Large, bool HasWindow, bool Minimized) ForegroundWindowMetrics()
    {
        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero) return (false, false, false, false);
        bool minimized = NativeMethods.IsIconic(fg);
        // If the rectangle cannot be read, the window is still reported as present, with no
        // size-based bonuses.
        if (!NativeMethods.GetWindowRect(fg, out var r)) return (false, false, true, minimized);
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        var b = System.Windows.Forms.Screen.FromHandle(fg).Bounds;
        // Allows 4 pixels of slack. On a 1920x1080 display, a 1916x1076 window counts as
        // fullscreen and a 1915x1080 window does not.
        bool fullscreen = w >= b.Width - 4 && h >= b.Height - 4;
        double area = (double)w * h, screen = (double)b.Width * b.Height;
        // A large window covers at least 40% of its display. At 1920x1080 the threshold is 829,440
        // pixels, so a 1280x720 window (921,600) qualifies.
        bool large = screen > 0 && area >= screen * 0.4;
        return (fullscreen, large, true, minimized);
    }

    /// <summary>登録ゲームの再走査を次回の解決で強制する。ゲーム追加直後に
    /// 反映を 1 秒待たせないため。</summary>
    public void InvalidateRegisteredScan() => _regScanDue = true;

    private void ScanRegistered(GameDetectionSettings gd)
    {
        // 登録ゲームの全プロセス走査(PID/MainWindowHandle アクセス)は重いので 1 秒ごとへ間引く。
        if (!_regScanDue && _regScan.ElapsedMilliseconds < 1000) return;
        _regScanDue = false;
        _regScan.Restart();
        // Cleared before the empty-list check, so removing every registration drops the previously
        // found pids.
        _registeredPids.Clear();
        if (gd.RegisteredExecutables.Count == 0) return;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Processes without a main window are skipped. Exceptions from inaccessible
                // processes are swallowed, and each Process is disposed in finally.
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                // ProcessName has no extension, so ".exe" is appended before comparing with
                // registered names.
                string name = p.ProcessName + ".exe";
                if (gd.RegisteredExecutables.Any(r => EqExe(r, name))) _registeredPids.Add(p.Id);
            }
            catch { } finally { p.Dispose(); }
        }
    }

    private FpsTargetInfo Describe(int pid)
    {
        string? name = SafeName(pid);
        string? title = SafeTitle(pid);
        // Status reflects the foreground window at the moment of this call, so it can differ
        // between pids in one ResolveAll.
        string status = ForegroundPid() == pid ? "Active" : "Running";
        return new FpsTargetInfo(pid, name, title, status, null);
    }

    private static bool EqExe(string a, string b)
    {
        // Strips a trailing ".exe" in any case and then trims, so "Game.EXE" and "game" compare
        // equal.
        static string N(string s) => (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? s[..^4] : s).Trim();
        return string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    private static string? SafeName(int pid)
    {
        // ForegroundPid returns 0 when no window is in front, and this yields null for it.
        if (pid <= 0) return null;
        try { using var p = Process.GetProcessById(pid); return p.ProcessName + ".exe"; }
        catch { return null; }
    }

    private static string? SafeTitle(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            var t = p.MainWindowTitle;
            // Blank or whitespace titles become null rather than empty strings.
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch { return null; }
    }

    private static int ForegroundPid()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return 0;
        _ = NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        // Returns 0 when there is no foreground window, which ResolveAutoAll uses to skip scoring.
        return (int)pid;
    }
}
