/*
 * Shows one overlay window over a detected game process and keeps it aligned with that game's
 * window. A 90 ms background timer runs Tick, which picks one active target process, closes the
 * overlays of all other processes, and creates or reuses the active process's OverlayWindow. Tick
 * then converts the game window's rectangle to DIPs, places the overlay by a corner preset and a
 * per-executable offset, and renders monitoring and FPS data. It hides the overlay when the game
 * window is unusable or another process's window covers it. Between ticks, a location-change
 * WinEvent hook on the active process repositions the overlay, and in edit mode a drag stores a
 * new offset and saves it. Start must be called first, because until then the timer is null and
 * RefreshActiveState does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// Célfolyamatonként egy overlay-ablak, amely a játék ablakát követi.
///
/// Ablakkövetés: 90 ms-os pozicionáló tick + EVENT_OBJECT_LOCATIONCHANGE
/// (a követett folyamat saját HWND-jére szűrve).
/// </summary>
public sealed class GameOverlayManager
{
    /// <summary>
    /// A delegate rather than a snapshot, so every tick and placement reads the settings as they
    /// are at that moment.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly FpsTargetService _fpsTarget;
    private readonly FpsMonitorService _fps;
    private readonly WindowTrackingService _tracker;
    private readonly MonitoringService _monitoring;
    /// <summary>
    /// Persists settings after a drag or a position reset; its exceptions are caught and logged at
    /// each call.
    /// </summary>
    private readonly Action _save;
    private readonly LoggingService _log;
    /// <summary>
    /// Keyed by process id. After a Tick reaches the close loop, only the active process's entry
    /// can remain.
    /// </summary>
    private readonly Dictionary<int, OverlayWindow> _overlays = new();
    /// <summary>
    /// Keeps the last non-null reading, so the overlay still shows a number between throttled reads
    /// and after a read returns null.
    /// </summary>
    private readonly Dictionary<int, int> _lastFps = new();   // pid → utolsó érvényes
    /// <summary>
    /// Throttles _fps.ReadFor. It is shared across processes, so switching the active game does not
    /// reset it.
    /// </summary>
    private readonly Stopwatch _fpsClock = Stopwatch.StartNew();
    private DispatcherTimer? _timer;
    private bool _editMode;
    /// <summary>
    /// The last target chosen by foreground or fallback, so the overlay stays on it while focus is
    /// on a non-target window.
    /// </summary>
    private int _stickyPid;

    // Lassú occlusion-ellenőrzés: a teljes Z-sorrend enumerációt ne futtassuk minden 90 ms-os tickben.
    private const int OcclusionIntervalMs = 270;
    private readonly Stopwatch _occlusionClock = Stopwatch.StartNew();
    /// <summary>
    /// Cached occlusion result, reused by ticks between slow checks.
    /// </summary>
    private bool _lastOccluded;
    private int _lastOcclusionPid;

    /// <summary>
    /// Windows belonging to this process are never counted as covering the overlay.
    /// </summary>
    private static readonly int OwnPid = Environment.ProcessId;

    private bool _backgroundActive = true;
    private bool _suspended;
    public bool Suspended
    {
        get => _suspended;
        // Acts only on an actual change, then starts or stops the timer through
        // RefreshActiveState.
        set { if (_suspended == value) return; _suspended = value; RefreshActiveState(); }
    }

    // === Ablakkövetés: EVENT_OBJECT_LOCATIONCHANGE ===
    // Egyetlen hook a követett PID-re; annak ablakára szűrünk,
    // csak azon pozicionálunk.
    private nint _followHook;
    private int _followPid;
    private nint _followHwnd;
    /// <summary>
    /// Holds the callback delegate for the lifetime of the native hook, so the garbage collector
    /// cannot reclaim it while native code still points to it.
    /// </summary>
    private NativeMethods.WinEventDelegate? _followProc;

    public GameOverlayManager(
        Func<AppSettings> settings,
        FpsTargetService fpsTarget,
        FpsMonitorService fps,
        WindowTrackingService tracker,
        MonitoringService monitoring,
        Action save,
        LoggingService log)
    {
        _settings = settings;
        _fpsTarget = fpsTarget;
        _fps = fps;
        _tracker = tracker;
        _monitoring = monitoring;
        _save = save;
        _log = log;
    }

    public void Start()
    {
        // Background priority lets input and rendering on the dispatcher run ahead of overlay
        // ticks.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(90) };
        _timer.Tick += (_, _) => Tick();
        RefreshActiveState();
    }

    /// <summary>Azonnali tick.</summary>
    public void Refresh() => Tick();

    public void SetBackgroundActive(bool active)
    {
        if (_backgroundActive == active) return;
        _backgroundActive = active;
        RefreshActiveState();
    }

    private bool ShouldRun() => _timer is not null && !_suspended && _backgroundActive;

    private void RefreshActiveState()
    {
        // Before Start there is no timer, so Suspended and background changes only record state.
        if (_timer is null) return;

        if (ShouldRun())
        {
            if (!_timer.IsEnabled) _timer.Start();
            Tick();
            return;
        }

        // On stop, overlays are hidden but kept in _overlays, so resuming reuses the same windows.
        if (_timer.IsEnabled) _timer.Stop();
        RemoveFollowHook();
        HideAll();
    }

    public void ApplyAppearanceAll()
    {
        foreach (var ov in _overlays.Values) ov.ApplyAppearance();
    }

    public void SetEditMode(bool enabled)
    {
        // Edit mode is pushed to existing overlays here, and GetOrCreate applies it to new ones.
        _editMode = enabled;
        foreach (var ov in _overlays.Values) ov.SetEditMode(enabled);
        RefreshActiveState();
    }

    // ----------------------------------------------------------------------

    private void Tick()
    {
        try
        {
            var s = _settings();

            // Edit mode keeps overlays running even when the overlay setting is off, so they can
            // still be dragged.
            if (Suspended || (!s.Overlay.Enabled && !_editMode)) { HideAll(); return; }

            _fpsTarget.Resolve();

            // Többcélos folyamatok felderítése
            IReadOnlyList<FpsTargetInfo> all = _fpsTarget.CurrentAll;
            // Duplicate process ids collapse into one entry; the null-forgiving access relies on
            // every CurrentAll entry having a Pid.
            HashSet<int> allPids = all.Select(g => g.Pid!.Value).ToHashSet()!;

            // AKTÍV (megjelenő) folyamat = FOREGROUND (ha detektált); „GameActive" módban különben nincs;
            // egyébként a detektált utoljára „használt" (sticky) → különben az első detektált.
            // A többi folyamat overlaya bezárul.
            bool gameActive = string.Equals(s.GameDetection.Mode, "GameActive", StringComparison.OrdinalIgnoreCase);
            // Example: targets {100, 200}, foreground 300, sticky 200. Outside GameActive mode the
            // active pid is 200; in GameActive mode without edit mode it is 0.
            int fg = ForegroundPid();
            int activePid;
            if (allPids.Contains(fg))
            {
                activePid = fg;
                _stickyPid = fg;
            }
            else if (gameActive && !_editMode)
            {
                activePid = 0;
            }
            else if (_stickyPid > 0 && allPids.Contains(_stickyPid))
            {
                activePid = _stickyPid;
            }
            else
            {
                // With no targets FirstOrDefault returns 0, which means no overlay. "First" is the
                // HashSet's enumeration order.
                activePid = allPids.FirstOrDefault();
                _stickyPid = activePid;
            }

            // FPS-monitor: CSAK az aktív folyamatot figyeli
            _fps.SetTargets(s.Fps.Enabled && activePid > 0 ? new[] { activePid } : Array.Empty<int>());
            if (!s.Fps.Enabled) _lastFps.Clear();   // FPS kikapcsolva: nem marad elavult szám

            // Inaktív overlayek zárása
            foreach (var pid in _overlays.Keys.Where(p => p != activePid).ToList())
                CloseOverlay(pid);

            // No active process: every overlay has just been closed, so the hook is removed too.
            if (activePid == 0)
            {
                RemoveFollowHook();
                return;
            }

            // Az aktív folyamat konfigja + ablakinfója
            var gi = all.First(g => g.Pid == activePid);
            var gw = _tracker.ForPid(activePid);
            var ov = GetOrCreate(activePid);
            // TargetExe is refreshed on every tick because PlaceIn, OnDragged and
            // ResetActivePosition key the stored offsets by it.
            ov.TargetExe = gi.ProcessName;

            // Nincs usable game-window (nincs ablaka / nem látható) → az overlay elrejtve.
            if (gw is null || !gw.Usable)
            {
                // Hidden, not closed, so the overlay returns when the window becomes usable again.
                if (ov.IsVisible) ov.Hide();
                return;
            }

            // Követő hook az aktív ablakra; ha nem települ, a 90 ms-os poll követ.
            UpdateFollowHook(activePid, gw.Hwnd);

            // Játékablak területe DIP-ben
            var area = ToDip(ov, gw);
            // Stored for OnDragged, which measures the drag offset against this rectangle.
            ov.GameWindowDip = area;

            // FPS + sync — folyamat-egyéni olvasó (elérhetetlen → nulla FPS helyett „nem érhető el")
            int? fps = null;
            int? sync = null;
            bool? tearing = null;
            // Example: UpdateIntervalMs 100 gives a 250 ms interval; 1000 gives 1000 ms.
            int fpsInterval = Math.Max(250, s.Monitoring.UpdateIntervalMs);
            if (s.Fps.Enabled && _fpsClock.ElapsedMilliseconds >= fpsInterval)
            {
                var v = _fps.ReadFor(activePid);
                // A null read keeps the previous value instead of dropping to zero.
                if (v is not null) _lastFps[activePid] = v.Value;
                _fpsClock.Restart();
            }
            if (s.Fps.Enabled)
            {
                fps = _lastFps.TryGetValue(activePid, out var lf) ? lf : null;
                sync = _fps.SyncFor(activePid);
                tearing = _fps.TearingFor(activePid);
            }

            // Pozíció: szerkesztés alatt → NE igazítsd vissza (különben a húzás állhatatlan lenne)
            if (!_editMode) PlaceIn(ov, area, s.Overlay);

            // With FPS on and no value, the monitor's unavailable reason is used, falling back to
            // the target's own Reason when that is null.
            var fpsText = s.Fps.Enabled ? (fps is null ? _fps.UnavailableReason ?? gi.Reason : gi.Reason) : gi.Reason;
            ov.RenderExplicit(_monitoring.Latest, fps, sync, tearing, gi.Status, gi.ProcessName, fpsText);

            // Takarás-ellenőrzés ritkítva: takart overlay elrejtve.
            if (!_editMode)
            {
                // Recomputed when the active process changes or after 270 ms, roughly every third
                // 90 ms tick.
                if (activePid != _lastOcclusionPid
                    || _occlusionClock.ElapsedMilliseconds >= OcclusionIntervalMs)
                {
                    _lastOccluded = IsOverlayOccluded(ov, activePid);
                    _lastOcclusionPid = activePid;
                    _occlusionClock.Restart();
                }

                // Returns before Show, so an occluded overlay stays hidden until a later check
                // clears it.
                if (_lastOccluded) { if (ov.IsVisible) ov.Hide(); return; }
            }

            if (!ov.IsVisible) ov.Show();
        }
        catch (Exception ex)
        {
            // Failures are logged and the timer keeps ticking, so the next tick tries again.
            _log.Warn("Overlay manager tick failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Samples five device-pixel points (four corners inset by 2 px, plus the centre) in one
    /// EnumWindows walk, which visits top-level windows from the top of the Z order down. Each
    /// point must reach one of the game's own windows before any other process's window, or the
    /// overlay counts as occluded.
    /// </summary>
    private bool IsOverlayOccluded(OverlayWindow ov, int gamePid)
    {
        double ww = ov.ActualWidth, wh = ov.ActualHeight;
        // An overlay that is not laid out yet, or only a few pixels wide, is treated as uncovered.
        if (ww <= 2 || wh <= 2) return false;

        double scale = Scale(ov);
        // DIP to device pixels: Left 100 at scale 1.5 gives 150.
        int wx = (int)Math.Round(ov.Left * scale), wy = (int)Math.Round(ov.Top * scale);
        int wr = (int)Math.Round(ww * scale), wb = (int)Math.Round(wh * scale);

        // sarok- + középponti próbapöttyök — egyetlen Z-sorrend bejárás
        var px = new[] { wx + 2, wx + wr - 2, wx + 2, wx + wr - 2, wx + wr / 2 };
        // Example: wx 150, wr 300 gives x probes 152, 448, 152, 448, 300.
        var py = new[] { wy + 2, wy + 2, wy + wb - 2, wy + wb - 2, wy + wb / 2 };
        var covered = new bool[5];
        int unresolved = px.Length;
        nint skip = ov.Handle;
        bool occluded = false;

        NativeMethods.EnumWindows((hWnd, _) =>
        {
            // The overlay itself is skipped, not used as a stopping point, so windows below it in
            // the Z order are still examined.
            if (hWnd == skip) return true;
            if (!NativeMethods.IsWindowVisible(hWnd) || NativeMethods.IsIconic(hWnd)) return true;
            if (!NativeMethods.GetWindowRect(hWnd, out var r)) return true;
            if (r.Right - r.Left <= 0 || r.Bottom - r.Top <= 0) return true;

            bool overlapsAny = false;
            for (int i = 0; i < px.Length; i++)
                if (!covered[i] && px[i] >= r.Left && px[i] < r.Right && py[i] >= r.Top && py[i] < r.Bottom)
                { overlapsAny = true; break; }
            // Windows over none of the unresolved points are irrelevant.
            if (!overlapsAny) return true;

            // DWM-rejtett (cloaked) ablak nem takar
            try
            {
                // Cloaked windows are ignored. If the query fails or throws, the window is still
                // treated as real.
                if (NativeMethods.DwmGetWindowAttribute(hWnd, 14 /* DWMWA_CLOAKED */, out int cloaked, sizeof(int)) == 0
                    && cloaked != 0)
                    return true;
            }
            catch { }
            NativeMethods.GetWindowThreadProcessId(hWnd, out var wpid);
            if ((int)wpid == OwnPid) return true;    // saját ablakaink nem takarnak

            // The first foreign window over an unresolved point ends the walk with an occluded
            // result.
            if ((int)wpid != gamePid) { occluded = true; return false; }   // idegen ablak takar

            // a játék saját ablaka: az általa fedett pöttyök eldőltek
            for (int i = 0; i < px.Length; i++)
                if (!covered[i] && px[i] >= r.Left && px[i] < r.Right && py[i] >= r.Top && py[i] < r.Bottom)
                { covered[i] = true; unresolved--; }
            // Returning false stops the enumeration once every point has been claimed by the
            // game's windows.
            return unresolved > 0;
        }, IntPtr.Zero);

        // takart vagy fel nem oldott pötty → elrejtés
        return occluded || unresolved > 0;
    }

    /// <summary>
    /// M11 is the horizontal device scale, for example 1.5 at 144 DPI. It falls back to 1.0 when
    /// there is no presentation source, no composition target, or an exception.
    /// </summary>
    private static double Scale(Window w)
    {
        try { return PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice.M11 is { } m && m > 0 ? m : 1.0; }
        catch { return 1.0; }
    }

    private static int ForegroundPid()
    {
        var h = NativeMethods.GetForegroundWindow();
        // No foreground window yields 0, which never matches a target pid.
        if (h == IntPtr.Zero) return 0;
        NativeMethods.GetWindowThreadProcessId(h, out var pid);
        return (int)pid;
    }

    private OverlayWindow GetOrCreate(int pid)
    {
        if (_overlays.TryGetValue(pid, out var ov)) return ov;
        ov = new OverlayWindow();
        ov.Initialize(_settings(), _log);
        ov.SetEditMode(_editMode);
        // The handler captures this overlay, so OnDragged receives the same instance that raised
        // Dragged.
        ov.Dragged += () => OnDragged(ov);
        _overlays[pid] = ov;
        return ov;
    }

    // === Ablakkövetés (EVENT_OBJECT_LOCATIONCHANGE) ===

    private void UpdateFollowHook(int pid, nint hwnd)
    {
        // Reinstalls only when the process or window changes; otherwise it returns on every tick.
        if (_followHook != IntPtr.Zero && pid == _followPid && hwnd == _followHwnd)
            return;   // már ezt követjük

        RemoveFollowHook();
        // Reached after removal, so an invalid pid or window leaves no hook.
        if (pid <= 0 || hwnd == IntPtr.Zero) return;

        _followProc ??= WinEventProc;                  // delegátum életben tartása (GC ellen)
        // Thread id 0 covers every thread of the process. Flags 0 is out-of-context, so callbacks
        // arrive on this dispatcher thread and may touch WPF objects.
        _followHook = NativeMethods.SetWinEventHook(
            NativeMethods.EVENT_OBJECT_LOCATIONCHANGE,
            NativeMethods.EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, _followProc,
            (uint)pid, 0, 0);

        // The fields are set only on success. After a failure _followHook stays zero, so the next
        // tick attempts the install again.
        if (_followHook != IntPtr.Zero)
        {
            _followPid = pid;
            _followHwnd = hwnd;
        }
        else
        {
            // sikertelen → csak a 90 ms-os poll követ
            _log.Warn("Overlay follow hook install failed; using poll follow only.");
        }
    }

    private void RemoveFollowHook()
    {
        if (_followHook != IntPtr.Zero)
        {
            try { NativeMethods.UnhookWinEvent(_followHook); } catch { }
            _followHook = IntPtr.Zero;
        }
        _followPid = 0;
        _followHwnd = IntPtr.Zero;
    }

    // Szűrés a callbackben is: csak a követett ablak helyváltozása számít.
    private void WinEventProc(nint hook, uint ev, nint hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        // The process-wide hook also reports carets, scrollbars and child windows, so only the
        // followed top-level window itself passes.
        if (ev != NativeMethods.EVENT_OBJECT_LOCATIONCHANGE) return;
        if (idObject != NativeMethods.OBJID_WINDOW || idChild != NativeMethods.CHILDID_SELF) return;
        if (hwnd == IntPtr.Zero || hwnd != _followHwnd) return;
        FollowActive();
    }

    private void FollowActive()
    {
        try
        {
            // Repositions only an overlay that is already shown and not being dragged; showing and
            // hiding stay with Tick.
            if (Suspended || _editMode || _followPid <= 0) return;
            if (!_overlays.TryGetValue(_followPid, out var ov) || !ov.IsVisible) return;

            var gw = _tracker.ForWindow(_followHwnd, _followPid);
            if (gw is null || !gw.Usable) return;   // nem usable → a poll Tick gondoskodik róla

            var area = ToDip(ov, gw);
            ov.GameWindowDip = area;
            PlaceIn(ov, area, _settings().Overlay);
        }
        catch (Exception ex) { _log.Warn("Overlay follow failed: " + ex.Message); }
    }

    private void OnDragged(OverlayWindow ov)
    {
        // A drag before the first placement has no game rectangle to measure against, so it is
        // ignored.
        if (ov.GameWindowDip is not { } area)
            return;

        var s = _settings().Overlay;

        // The offset is measured inward from the preset's corner, as PlaceIn applies it, rounded
        // and clamped at 0. Left 130.4 over area.Left 100 gives 30 from the left.
        bool fromRight = s.PositionPreset is "TopRight" or "BottomRight";
        bool fromBottom = s.PositionPreset is "BottomLeft" or "BottomRight";
        // Example for a right preset: area.Right 900, width 200, Left 650 gives dx = 900 − 200 −
        // 650 = 50.
        var dx = Math.Max(0, Math.Round(fromRight ? area.Right - ov.ActualWidth - ov.Left : ov.Left - area.Left));
        var dy = Math.Max(0, Math.Round(fromBottom ? area.Bottom - ov.ActualHeight - ov.Top : ov.Top - area.Top));

        // célfolyamatonkénti eltolás mentése
        s.SetOffsetForExe(ov.TargetExe, dx, dy);

        // The offset is already set in memory even if saving fails.
        try { _save(); } catch (Exception ex) { _log.Warn("Save overlay offset failed: " + ex.Message); }
    }

    /// <summary>
    /// Clears the stored offsets of every tracked overlay and restores the default offset of 20,20,
    /// then re-places through an immediate tick.
    /// </summary>
    public void ResetActivePosition()
    {
        var s = _settings().Overlay;

        foreach (var ov in _overlays.Values)
            s.ClearOffsetForExe(ov.TargetExe);
        s.OffsetX = 20;
        s.OffsetY = 20;

        try { _save(); } catch (Exception ex) { _log.Warn("Reset overlay position failed: " + ex.Message); }
        Refresh();
    }

    private static void PlaceIn(OverlayWindow ov, Rect area, OverlaySettings s)
    {
        double ww = ov.ActualWidth, wh = ov.ActualHeight;
        // Zero size before the first layout pass would place the overlay wrongly, so placement
        // waits for a later tick.
        if (ww <= 0 || wh <= 0) return;

        var (ox, oy) = s.OffsetForExe(ov.TargetExe);
        double left, top;

        // Any unrecognised preset falls through to top-left placement.
        switch (s.PositionPreset)
        {
            case "TopRight":
                left = area.Right - ww - ox; top = area.Top + oy; break;
            case "BottomLeft":
                left = area.Left + ox; top = area.Bottom - wh - oy; break;
            case "BottomRight":
                left = area.Right - ww - ox; top = area.Bottom - wh - oy; break;
            default: // TopLeft
                left = area.Left + ox; top = area.Top + oy; break;
        }

        // The half-DIP tolerance skips rewriting the position over sub-pixel differences, which
        // would otherwise trigger a window move on every tick.
        if (Math.Abs(ov.Left - left) > 0.5) ov.Left = left;
        if (Math.Abs(ov.Top - top) > 0.5) ov.Top = top;
    }

    private static Rect ToDip(OverlayWindow ov, GameWindowInfo gw)
    {
        double dpi;
        try
        {
            // The same scale as Scale, but taken from the overlay. Example: a game X of 1920
            // device pixels at 1.5 becomes 1280 DIPs.
            dpi = PresentationSource.FromVisual(ov)?.CompositionTarget?.TransformToDevice.M11 is { } m && m > 0 ? m : 1.0;
        }
        catch { dpi = 1.0; }

        return new Rect(gw.X / dpi, gw.Y / dpi, gw.Width / dpi, gw.Height / dpi);
    }

    private void CloseOverlay(int pid)
    {
        if (_overlays.TryGetValue(pid, out var ov))
        {
            // A failing Close is swallowed, and the entry and its cached FPS are still removed.
            try { ov.Close(); } catch { }
            _overlays.Remove(pid);
            _lastFps.Remove(pid);
        }
    }

    private void HideAll()
    {
        foreach (var ov in _overlays.Values)
            if (ov.IsVisible) ov.Hide();
    }

    public void CloseAll()
    {
        // The hook is removed and all windows are closed; the timer is left as it is.
        RemoveFollowHook();
        foreach (var pid in _overlays.Keys.ToList())
            CloseOverlay(pid);
    }
}
