using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

// タスクトレイのアイコン。ダブルクリックで設定画面、右クリックメニューから設定／オーバーレイ切替／終了。
// WPF has no notification-area icon of its own, so this uses the WinForms NotifyIcon.
public sealed class TrayService : IDisposable
{
    readonly LoggingService _log;
    NotifyIcon? _icon;
    ContextMenuStrip? _menu;
    Icon? _ownIcon;
    Dispatcher? _dispatcher;

    public event Action? OpenRequested;
    public event Action? ToggleOverlayRequested;
    public event Action? ExitRequested;

    public TrayService(LoggingService log) { _log = log; }

    public void Initialize()
    {
        if (_icon != null) return;
        _dispatcher = Dispatcher.CurrentDispatcher;

        _menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem();
        var overlay = new ToolStripMenuItem();
        var exit = new ToolStripMenuItem();
        open.Click += (_, _) => Raise(() => OpenRequested?.Invoke());
        overlay.Click += (_, _) => Raise(() => ToggleOverlayRequested?.Invoke());
        exit.Click += (_, _) => Raise(() => ExitRequested?.Invoke());
        _menu.Items.AddRange(new ToolStripItem[] { open, overlay, new ToolStripSeparator(), exit });
        // Texts are read each time the menu opens, so a language switch reaches them without
        // rebuilding the menu. The words match the hotkey labels.
        _menu.Opening += (_, _) =>
        {
            open.Text = Loc.L("設定画面を開く", "Open settings");
            overlay.Text = Loc.L("オーバーレイ ON/OFF", "Toggle overlay");
            exit.Text = Loc.L("終了", "Exit");
        };

        // No icon file ships; the exe's own icon is used, the generic one when it has none.
        try
        {
            if (Environment.ProcessPath is { } exe) _ownIcon = Icon.ExtractAssociatedIcon(exe);
        }
        catch (Exception ex) { _log.Warn("Tray: exe icon unavailable: " + ex.Message); }

        _icon = new NotifyIcon
        {
            Icon = _ownIcon ?? SystemIcons.Application,
            Text = "PELSATO",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Raise(() => OpenRequested?.Invoke());
        };
        _log.Info("Tray icon shown.");
    }

    // Handlers run after the click has finished, since Exit leads to Dispose of this very menu
    // and icon while WinForms is still inside their click handling.
    void Raise(Action raise) => _dispatcher?.BeginInvoke(raise);

    /// <summary>A balloon tip. Callers decide whether notifications are wanted.</summary>
    public void Notify(string title, string text)
    {
        try { _icon?.ShowBalloonTip(4000, title, text, ToolTipIcon.Info); }
        catch (Exception ex) { _log.Warn("Tray notice failed: " + ex.Message); }
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area at once, not at the next hover.
        if (_icon != null)
        {
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
        _menu?.Dispose();
        _menu = null;
        _ownIcon?.Dispose();
        _ownIcon = null;
    }
}
