/*
 * Keeps the overlay window placed on screen and tells callers when its content should be shown. A
 * Background-priority DispatcherTimer ticks every 90 ms and re-reads the settings and target
 * through delegates on each tick. Depending on the display rule and anchor mode, each tick picks
 * an area in physical pixels: the tracked game window, the monitor under the foreground window, or
 * the primary screen. It converts that area to DIPs with the overlay's device transform and moves
 * the overlay to a preset corner plus offsets. GateOpen and GameWindowDip are the state callers
 * read, and Start must run before anything moves.
 */
using System.Drawing;   // Rectangle
using System.Windows;   // Rect, PresentationSource
using System.Windows.Media;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// Keeps the OverlayWindow positioned per the overlay display rules
/// (InsideDetectedGameWindowOnly / ActiveMonitor / TargetGameWindow / ScreenFixed, anchor presets or Custom).
/// Exposes GateOpen so the caller can show/hide content while in game-window-only mode.
/// </summary>
public sealed class OverlayPlacementService
{
    /// <summary>
    /// Read on every tick rather than cached, so a changed rule, preset or target pid takes effect
    /// on the next tick.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly Func<FpsTargetInfo> _target;
    private readonly OverlayWindow _overlay;
    private readonly WindowTrackingService _tracker;
    /// <summary>
    /// Fired only when GateOpen actually flips, never on a tick that leaves it unchanged.
    /// </summary>
    private readonly Action _onGateChanged;
    private readonly LoggingService _log;
    private DispatcherTimer? _timer;

    /// <summary>
    /// Starts open, so the callback first fires when a tick closes the gate.
    /// </summary>
    public bool GateOpen { get; private set; } = true;
    /// <summary>
    /// Last tracked game-window rect in DIPs (top-left origin), or null when not tracking
    /// (e.g. InsideDetectedGameWindowOnly gated off). Used by the overlay's click-through window-cover.
    /// </summary>
    public Rect? GameWindowDip { get; private set; }

    public OverlayPlacementService(Func<AppSettings> settings, Func<FpsTargetInfo> target,
                                   OverlayWindow overlay, WindowTrackingService tracker,
                                   Action onGateChanged, LoggingService log)
    {
        _settings = settings; _target = target; _overlay = overlay; _tracker = tracker;
        _onGateChanged = onGateChanged; _log = log;
    }

    public void Start()
    {
        // DispatcherTimer binds to the current thread's dispatcher, so Start belongs on the UI
        // thread; the ticks then run there and may set the overlay's Left and Top.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void Tick()
    {
        try
        {
            var ov = _settings().Overlay;

            // This rule overrides AnchorMode: the overlay is always anchored to the game window,
            // and the gate follows whether that window is found.
            if (ov.DisplayRule == "InsideDetectedGameWindowOnly")
            {
                // A missing pid, no tracked window, or a window that isn't Usable all close the
                // gate and clear the cover rect.
                var game = _target().Pid is int p ? _tracker.ForPid(p) : null;
                if (game is null || !game.Usable)
                {
                    GameWindowDip = null;
                    SetGate(false);
                    return;
                }
                var gameDip = ToDip(game.X, game.Y, game.Width, game.Height);
                GameWindowDip = gameDip;
                SetGate(true);
                // In edit mode the gate and cover rect stay current, but the position is left to
                // the user's dragging.
                if (!ov.EditMode)
                    PlaceIn(gameDip, ov);
                return;
            }

            // No window-cover outside the game-window-only mode.
            GameWindowDip = null;

            if (ov.EditMode)     // allow dragging even if rule would hide
            {
                SetGate(true);
                return;
            }

            switch (ov.AnchorMode)
            {
                case "TargetGameWindow":
                {
                    var game = _target().Pid is int p ? _tracker.ForPid(p) : null;
                    // Unlike the game-window-only rule, this path leaves GameWindowDip null even
                    // while the game is found.
                    if (game is null || !game.Usable) { SetGate(false); return; }
                    SetGate(true);
                    PlaceIn(ToDip(game.X, game.Y, game.Width, game.Height), ov);
                    break;
                }
                case "ActiveMonitor":
                {
                    SetGate(true);
                    // Uses the bounds of the monitor holding the foreground window, so the overlay
                    // follows whichever screen the user is working on.
                    var screen = System.Windows.Forms.Screen.FromHandle(NativeMethods.GetForegroundWindow());
                    var r = screen.Bounds;
                    PlaceIn(ToDip(r.X, r.Y, r.Width, r.Height), ov);
                    break;
                }
                case "ScreenFixed":
                {
                    SetGate(true);
                    var primary = System.Windows.Forms.Screen.PrimaryScreen;
                    // With no primary screen the area collapses to a zero-size rectangle at the
                    // origin.
                    var r = primary?.Bounds ?? Rectangle.Empty;
                    PlaceIn(ToDip(r.X, r.Y, r.Width, r.Height), ov);
                    break;
                }
                // Unrecognised anchor modes open the gate and leave the overlay where it is.
                default:
                    SetGate(true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failing tick is logged and skipped; the timer keeps running and the gate keeps its
            // last value.
            _log.Warn($"Overlay placement failed: {ex.Message}");
        }
    }

    private void PlaceIn(Rect area, OverlaySettings ov)
    {
        var ow = _overlay.ActualWidth; var oh = _overlay.ActualHeight;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so nothing moves until
        // a later tick sees a measured size.
        if (ow <= 0 || oh <= 0) return;
        double x, y;
        var ox = ov.OffsetX; var oy = ov.OffsetY;
        switch (ov.PositionPreset)
        {
            // Offsets push inward from the chosen corner: with area.Right 1920, width 300 and
            // OffsetX 20, x is 1600.
            case "TopRight":    x = area.Right - ow - ox; y = area.Top + oy; break;
            case "BottomLeft":  x = area.Left + ox;        y = area.Bottom - oh - oy; break;
            case "BottomRight": x = area.Right - ow - ox;  y = area.Bottom - oh - oy; break;
            // Custom ignores both the area and the offsets.
            case "Custom":      // absolute position, not relative to any window
                x = ov.Position.X; y = ov.Position.Y; break;
            default:            x = area.Left + ox; y = area.Top + oy; break; // TopLeft
        }
        // The 0.5 DIP threshold stops sub-pixel rounding from re-setting Left and Top on every
        // tick.
        if (Math.Abs(_overlay.Left - x) > 0.5) _overlay.Left = x;
        if (Math.Abs(_overlay.Top - y) > 0.5) _overlay.Top = y;
    }

    /// <summary>
    /// Both axes are divided by the horizontal scale factor; at 150% scaling, 1920 px becomes 1280
    /// DIPs.
    /// </summary>
    private Rect ToDip(double px, double py, double pw, double ph)
    {
        var s = Scale();
        return new Rect(px / s, py / s, pw / s, ph / s);
    }

    private double Scale()
    {
        try
        {
            var src = PresentationSource.FromVisual(_overlay);
            // Before the window has a presentation source, or when the factor is not positive, the
            // scale falls back to 1.0.
            var dpi = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            return dpi <= 0 ? 1.0 : dpi;
        }
        catch { return 1.0; }
    }

    private void SetGate(bool open)
    {
        if (open == GateOpen) return;
        GateOpen = open;
        _onGateChanged();
    }
}
