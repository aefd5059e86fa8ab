/*
 * Shows live monitoring text for one target app in a borderless overlay window, normally letting
 * mouse input pass through to the window underneath. Initialize must run before ApplyAppearance or
 * RenderExplicit, because both read the settings it stores. The native window styles and the
 * capture setting can only be applied once the window handle exists, so OnSourceInitialized
 * applies them then. RenderExplicit builds one text line per enabled metric, orders the lines and
 * writes them into MetricsText. In edit mode the window takes mouse input and can be dragged.
 * After a drag it is clamped inside GameWindowDip, and Dragged is raised.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Null until Initialize runs; ApplyAppearance, ApplyBackground and RenderExplicit
        /// dereference it without a check, and only ApplyCaptureExclusion guards against null.
        /// </summary>
        private AppSettings _settings = default!;
        private LoggingService _log = default!;
        /// <summary>
        /// Zero until OnSourceInitialized; style and affinity calls made earlier return early, and
        /// OnSourceInitialized applies them again once the handle exists.
        /// </summary>
        private IntPtr _hwnd;
        /// <summary>
        /// Starts false, so a new overlay is click-through.
        /// </summary>
        private bool _editMode;

        /// <summary>ドラッグ移動完了後に発火（位置保存用）。</summary>
        public event Action? Dragged;

        /// <summary>現在編集対象のゲームウィンドウ矩形（DIP）。移動をこの範囲に制限する。</summary>
        public Rect? GameWindowDip { get; set; }

        /// <summary>このオーバーレイが紐づく登録アプリの実行名。</summary>
        public string? TargetExe { get; set; }

        public IntPtr Handle => _hwnd;

        public OverlayWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            Loaded += (_, _) => ApplyClickThrough(!_editMode);
        }

        public void Initialize(AppSettings settings, LoggingService log)
        {
            _settings = settings;
            _log = log;
            ApplyAppearance();
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // ORs in WS_EX_TOOLWINDOW and keeps every existing extended style bit.
            int ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE,
                ex | NativeMethods.WS_EX_TOOLWINDOW);
            ApplyClickThrough(!_editMode);
            ApplyCaptureExclusion();
        }

        private void ApplyCaptureExclusion()
        {
            if (_hwnd == IntPtr.Zero || _settings == null) return;
            try
            {
                // Re-evaluated on each ApplyAppearance, so toggling the setting takes effect
                // without recreating the window.
                uint affinity = _settings.Capture.ExcludeOverlaysFromCapture
                    ? NativeMethods.WDA_EXCLUDEFROMCAPTURE
                    : NativeMethods.WDA_NONE;
                // Any exception from the native call is caught and ignored, leaving the previous
                // affinity in place.
                NativeMethods.SetWindowDisplayAffinity(_hwnd, affinity);
            }
            catch { }
        }

        private void ApplyClickThrough(bool clickThrough)
        {
            if (_hwnd == IntPtr.Zero) return;
            int ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            // WS_EX_LAYERED is always kept on because WS_EX_TRANSPARENT lets clicks fall through
            // only on a layered window; only the transparent bit is toggled.
            ex |= NativeMethods.WS_EX_LAYERED;
            if (clickThrough) ex |= NativeMethods.WS_EX_TRANSPARENT;
            else ex &= ~NativeMethods.WS_EX_TRANSPARENT;
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, ex);
        }

        public void ApplyAppearance()
        {
            // The lower bound keeps the overlay from vanishing entirely, e.g. a setting of 0 gives
            // 0.1 and 1.5 gives 1.0.
            Opacity = Clamp(_settings.Overlay.Opacity, 0.1, 1.0);
            MetricsText.FontSize = Math.Max(8, _settings.Overlay.FontSize);
            // The hint is two points smaller with the same floor, e.g. font size 9 gives a hint of
            // 8 and size 20 gives 18.
            EditHint.FontSize = Math.Max(8, _settings.Overlay.FontSize - 2);
            MetricsText.FontFamily = AppFonts.Overlay(_settings.Overlay.Font);
            // An empty or unparsable colour string falls back to white.
            MetricsText.Foreground = ParseBrush(_settings.Overlay.TextColor, Brushes.White);
            ApplyBackground();
            ApplyCaptureExclusion();
        }

        private void ApplyBackground()
        {
            if (_editMode)
            {
                // Edit mode ignores ShowBackground and BackgroundOpacity and uses a fixed
                // translucent dark brush.
                RootBorder.Background = new SolidColorBrush(Color.FromArgb(0x66, 0x10, 0x10, 0x10));
                return;
            }
            // The clamped fraction is scaled to an alpha byte and truncated, e.g. 0.5 gives 127.5,
            // which becomes 127.
            byte bg = (byte)(Clamp(_settings.Overlay.BackgroundOpacity, 0, 1) * 255);
            RootBorder.Background = _settings.Overlay.ShowBackground
                ? new SolidColorBrush(Color.FromArgb(bg, 0x00, 0x00, 0x00))
                : Brushes.Transparent;
        }

        public void SetEditMode(bool enabled)
        {
            _editMode = enabled;
            EditHint.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ApplyBackground();
            // Edit mode turns click-through off so the window can receive the drag; leaving edit
            // mode turns it back on.
            ApplyClickThrough(!enabled);
        }

        public bool EditMode => _editMode;

        public void RenderExplicit(MonitoringSnapshot sys, int? fps, int? sync, bool? tearing,
            string status, string? name, string reason)
        {
            var m = _settings.Monitoring;
            string tempUnit = m.TemperatureUnit;
            string netUnit = m.NetworkUnit;

            // 項目ごとの表示文字列を辞書化（内部キーをキー）
            var items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var f = _settings.Fps;
            // When FPS is enabled and fps is null, the line reads "FPS: N/A", and the reason text
            // is appended only when ShowReasonWhenUnavailable is on and reason is non-empty.
            if (f.Enabled)
            {
                if (fps is int fi)
                {
                    items["FPS"] = $"FPS: {fi}";
                }
                else
                {
                    string fl = "FPS: N/A";
                    if (f.ShowReasonWhenUnavailable && !string.IsNullOrEmpty(reason))
                        fl += "  (" + reason + ")";
                    items["FPS"] = fl;
                }
            }

            // A CPU line is created only when at least one of its two parts is on, so no bare
            // "CPU: " line appears; with both on the parts are space-separated.
            if (m.CpuUsage || m.CpuTemperature)
            {
                var partsCpu = new List<string>();
                if (m.CpuUsage) partsCpu.Add(UnitFormatter.Percent(sys.CpuUsagePercent));
                if (m.CpuTemperature) partsCpu.Add(UnitFormatter.Temp(sys.CpuTemperatureC, tempUnit));
                items["CPU"] = "CPU: " + string.Join(" ", partsCpu);
            }

            if (m.GpuUsage || m.GpuTemperature)
            {
                var partsGpu = new List<string>();
                if (m.GpuUsage) partsGpu.Add(UnitFormatter.Percent(sys.GpuUsagePercent));
                if (m.GpuTemperature) partsGpu.Add(UnitFormatter.Temp(sys.GpuTemperatureC, tempUnit));
                items["GPU"] = "GPU: " + string.Join(" ", partsGpu);
            }

            if (m.VramUsage)
                items["VRAM"] = "VRAM: " + UnitFormatter.UsedTotalGb(sys.VramUsedGb, sys.VramTotalGb);

            if (m.RamUsage)
            {
                // Only "Percent" (any case) selects the percentage; any other value shows
                // used/total GB.
                string ramTxt = string.Equals(m.RamDisplayMode, "Percent", StringComparison.OrdinalIgnoreCase)
                    ? UnitFormatter.Percent(sys.RamUsagePercent)
                    : UnitFormatter.UsedTotalGb(sys.RamUsedGb, sys.RamTotalGb);
                items["RAM"] = "RAM: " + ramTxt;
            }

            if (m.NetworkUsage)
                items["NET"] = "NET ↓ " + UnitFormatter.NetSpeed(sys.NetDownBytesPerSec, netUnit)
                               + " ↑ " + UnitFormatter.NetSpeed(sys.NetUpBytesPerSec, netUnit);

            if (m.ShowClock)
            {
                // A blank format falls back to a 24-hour time with seconds.
                string fmt = string.IsNullOrWhiteSpace(m.ClockFormat) ? "HH:mm:ss" : m.ClockFormat;
                items["Clock"] = DateTime.Now.ToString(fmt);
            }

            // 項目順に並べ替え。一覧に無い項目は末尾に追加。
            var order = _settings.Overlay.ItemOrder ?? new List<string>();
            // Keys listed in ItemOrder come first, and each is removed once used, so a key
            // repeated in the order list appears once; the remaining items follow in the
            // dictionary's enumeration order. For example, order ["RAM","FPS"] with FPS, CPU and
            // RAM present gives RAM, FPS, CPU.
            var lines = new List<string>();
            foreach (var k in order)
            {
                if (items.TryGetValue(k, out var s)) { lines.Add(s); items.Remove(k); }
            }
            lines.AddRange(items.Values);

            // With every item disabled a fixed placeholder is shown, so the window never renders
            // empty text.
            if (lines.Count == 0) lines.Add("PELSATO");
            // Only "Horizontal" (any case) joins items on one line with pipes; any other layout
            // puts one item per line.
            bool horizontal = string.Equals(_settings.Overlay.Layout, "Horizontal", StringComparison.OrdinalIgnoreCase);
            MetricsText.Text = horizontal
                ? string.Join("  |  ", lines)
                : string.Join(Environment.NewLine, lines);
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Dragging is allowed only in edit mode; outside it the window is click-through and
            // normally gets no clicks.
            if (_editMode && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove returns only after the button is released, so the clamp and Dragged see
                // the final position; its exceptions are swallowed so the clamp still runs.
                try { DragMove(); }
                catch { /* ignore */ }
                ClampToGameWindow();
                Dragged?.Invoke();
            }
        }

        /// <summary>ドラッグでゲームウィンドウ外に出ないようクランプする。</summary>
        private void ClampToGameWindow()
        {
            if (GameWindowDip is not Rect area) return;
            double w = ActualWidth, h = ActualHeight;
            // Before layout the actual size is zero, and clamping with it would be meaningless.
            if (w <= 0 || h <= 0) return;

            // Example: area 0–1920, width 300 and Left 1800 give min(1800, 1620) = 1620; when the
            // window is wider than the area, the Max pins it to the area's left edge.
            double left = Math.Min(Math.Max(Left, area.Left), Math.Max(area.Left, area.Right - w));
            double top = Math.Min(Math.Max(Top, area.Top), Math.Max(area.Top, area.Bottom - h));
            Left = left;
            Top = top;
        }

        private static double Clamp(double v, double min, double max) => Math.Min(max, Math.Max(min, v));

        private static Brush ParseBrush(string hex, Brush fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { return fallback; }
        }
    }
}
