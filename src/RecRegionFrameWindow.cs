/*
 * Draws a thin coloured frame exactly over the recorded rectangle as a separate always-on-top,
 * click-through window that asks to be excluded from screen capture. Placement happens once, in
 * SourceInitialized, while the 400 ms timer only rereads the style provider for opacity and color
 * and closes the window once RecordingService stops recording.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;

namespace PelsaTo.App;

/// <summary>Thin styled rectangle showing the recorded region (excluded from its own capture).</summary>
public sealed class RecRegionFrameWindow : Window
{
    private readonly RecordingService _rec;
    private readonly Func<RecIndicatorStyle> _style;
    private readonly System.Drawing.Rectangle _rect;
    private readonly System.Windows.Controls.Border _frame;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private nint _hwnd;
    private string _lastColor = "";

    public RecRegionFrameWindow(RecordingService rec, Func<RecIndicatorStyle> styleProvider, System.Drawing.Rectangle recordedRect)
    {
        _rec = rec;
        _style = styleProvider;
        _rect = recordedRect;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.Manual; // explicit Left/Top/Width/Height

        // Red is only the initial brush; the forced ApplyStyle on Loaded replaces it with the
        // configured color.
        _frame = new Border
        {
            BorderThickness = new Thickness(3),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Red
        };
        Content = _frame;

        SourceInitialized += (_, _) =>
        {
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_LAYERED = 0x00080000;
            _hwnd = new WindowInteropHelper(this).Handle;
            var ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            ex |= WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, ex);
            // Exceptions from the affinity call are swallowed, so the frame still shows if the
            // call fails.
            try { NativeMethods.SetWindowDisplayAffinity(_hwnd, NativeMethods.WDA_EXCLUDEFROMCAPTURE); } catch { }
            // Positioning runs here because PresentationSource.FromVisual returns a source only
            // once the window handle exists; earlier, both scales would fall back to 1.0.
            PositionToRect();
        };

        Loaded += (_, _) => ApplyStyle(force: true);

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _timer.Tick += (_, _) =>
        {
            // The first tick after IsRecording turns false closes the frame, and the Closed
            // handler stops the timer.
            if (!_rec.IsRecording) { Close(); return; }
            ApplyStyle(force: false);
        };
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void PositionToRect()
    {
        var src = PresentationSource.FromVisual(this);
        double dxScale = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
        double dyScale = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
        // Device pixels become DIPs, e.g. a rect at 200,100 sized 800x600 on a 125 percent display
        // gives Left 160, Top 80, Width 640, Height 480.
        Left = _rect.Left * dxScale;
        Top = _rect.Top * dyScale;
        // Width and height are kept at least 1 DIP so an empty rectangle still yields a valid
        // window size.
        Width = Math.Max(1, _rect.Width * dxScale);
        Height = Math.Max(1, _rect.Height * dyScale);
    }

    private void ApplyStyle(bool force)
    {
        var s = _style();
        // Only opacity, clamped to 0.2–1.0, and the border color are updated; size and position
        // stay as set in SourceInitialized.
        Opacity = Math.Clamp(s.Opacity, 0.2, 1.0);
        if (force || s.Color != _lastColor)
        {
            _lastColor = s.Color;
            _frame.BorderBrush = new SolidColorBrush(ColorFor(s.Color));
        }
    }

    private static System.Windows.Media.Color ColorFor(string key) => key switch
    {
        "Orange" => System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x3B),
        "Yellow" => System.Windows.Media.Color.FromRgb(0xFF, 0xD8, 0x3B),
        "Green" => System.Windows.Media.Color.FromRgb(0x3B, 0xE0, 0x6A),
        "Cyan" => System.Windows.Media.Color.FromRgb(0x3B, 0xD8, 0xE0),
        "Magenta" => System.Windows.Media.Color.FromRgb(0xFF, 0x4B, 0xC4),
        "White" => System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF0),
        _ => System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x4D)
    };
}
