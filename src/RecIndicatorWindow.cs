/*
 * Shows a small always-on-top recording pill (a dot plus an elapsed-time label) over a corner or
 * the centre of the recorded rectangle. The constructor builds the visual tree and hooks three
 * steps: SourceInitialized sets click-through extended styles and display affinity, Loaded runs
 * ApplyStyle with force, and a 400 ms DispatcherTimer refreshes the label and reruns ApplyStyle
 * until RecordingService stops recording, when the window closes itself. ApplyStyle reads the
 * style provider on each call, so setting changes apply live.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;
using Shape = System.Windows.Shapes.Shape;

namespace PelsaTo.App;

/// <summary>Styled ● REC pill, excluded from its own capture.</summary>
public sealed class RecIndicatorWindow : Window
{
    private readonly RecordingService _rec;
    private readonly Func<RecIndicatorStyle> _style;
    private readonly System.Drawing.Rectangle _rect;
    private readonly TextBlock _text;
    private readonly Ellipse _dot;
    private readonly Border _border;
    /// <summary>
    /// Shared with the border's LayoutTransform rather than a RenderTransform, so scaling changes
    /// the measured size and, through SizeToContent, the window's ActualWidth and ActualHeight that
    /// Reposition reads.
    /// </summary>
    private readonly System.Windows.Media.ScaleTransform _scale = new(1, 1);
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private nint _hwnd;
    /// <summary>
    /// Last applied color, scale and position, compared in ApplyStyle so brushes are rebuilt and
    /// layout redone only when a setting changes.
    /// </summary>
    private string _lastColor = "";
    private double _lastScale = -1;
    private string _lastPos = "";

    public RecIndicatorWindow(RecordingService rec, Func<RecIndicatorStyle> styleProvider, System.Drawing.Rectangle recordedRect)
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
        SizeToContent = SizeToContent.WidthAndHeight;

        _dot = new Ellipse { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _text = new TextBlock
        {
            Text = "REC 00:00",
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(_dot);
        row.Children.Add(_text);

        _border = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xC8, 0x10, 0x12, 0x0A)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5, 12, 5),
            Child = row,
            LayoutTransform = _scale
        };
        Content = _border;

        SourceInitialized += (_, _) =>
        {
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_LAYERED = 0x00080000;
            _hwnd = new WindowInteropHelper(this).Handle;
            var ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            // WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input pass through to what
            // lies beneath, and WS_EX_TOOLWINDOW keeps the pill out of Alt+Tab.
            ex |= WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, ex);
            // Hidden from its own capture.
            try { NativeMethods.SetWindowDisplayAffinity(_hwnd, NativeMethods.WDA_EXCLUDEFROMCAPTURE); } catch { }
        };

        Loaded += (_, _) => ApplyStyle(force: true);

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _timer.Tick += (_, _) =>
        {
            // The end of recording is found by polling: the first tick after IsRecording turns
            // false closes the window, and the Closed handler stops the timer.
            if (!_rec.IsRecording) { Close(); return; }
            // The colon is escaped as custom time formats require; hours are not part of the
            // format.
            _text.Text = $"REC {_rec.Elapsed:mm\\:ss}";
            ApplyStyle(force: false);
        };
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void ApplyStyle(bool force)
    {
        var s = _style();
        // Opacity is reapplied on every call and clamped, so a setting of 0.05 becomes 0.2.
        Opacity = Math.Clamp(s.Opacity, 0.2, 1.0);

        if (force || s.Color != _lastColor)
        {
            _lastColor = s.Color;
            var col = ColorFor(s.Color);
            _dot.Fill = new SolidColorBrush(col);
            _text.Foreground = new SolidColorBrush(col);
            _border.BorderBrush = new SolidColorBrush(col);
        }
        // Scale is clamped to 0.6–2.5 and compared with a 0.001 tolerance; UpdateLayout forces an
        // immediate measure so the new size is known before repositioning.
        var sc = Math.Clamp(s.Scale, 0.6, 2.5);
        if (force || Math.Abs(sc - _lastScale) > 0.001)
        {
            _lastScale = sc;
            _scale.ScaleX = _scale.ScaleY = sc;
            UpdateLayout();
        }
        // After the scale block, _lastScale is within 0.001 of sc, so this condition holds on
        // every call and the pill is repositioned on each tick.
        if (force || s.Position != _lastPos || Math.Abs(sc - _lastScale) <= 0.001)
        {
            _lastPos = s.Position;
            Reposition(s.Position);
        }
    }

    private void Reposition(string pos)
    {
        // _rect is in device pixels while Left and Top are in DIPs; TransformFromDevice supplies
        // the factor, falling back to 1.0 while the window has no presentation source.
        var src = PresentationSource.FromVisual(this);
        double dxScale = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
        double dyScale = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
        double w = ActualWidth; double h = ActualHeight;
        double px = _rect.Left * dxScale, py = _rect.Top * dyScale, pr = _rect.Right * dxScale, pb = _rect.Bottom * dyScale;
        double left, top;
        switch (pos)
        {
            case "TopLeft": left = px + 12; top = py + 12; break;
            case "BottomLeft": left = px + 12; top = pb - h - 12; break;
            case "BottomRight": left = pr - w - 12; top = pb - h - 12; break;
            case "Center": left = px + (pr - px - w) / 2; top = py + (pb - py - h) / 2; break;
            // Any other position string puts the pill 12 DIP in from the top-right corner.
            // Example: a 1920x1080 rect at 150 percent scaling gives dxScale 0.667 and pr 1280, so
            // a 120 DIP wide pill gets left 1148 and top 12.
            default: left = pr - w - 12; top = py + 12; break;
        }
        // The pill is clamped 2 DIP inside the work area of the monitor that holds the recorded
        // rectangle. Right and bottom are checked first, so a pill larger than the area ends
        // pinned to the left or top edge.
        var wa = System.Windows.Forms.Screen.FromRectangle(_rect).WorkingArea;
        var work = new Rect(wa.Left * dxScale, wa.Top * dyScale, wa.Width * dxScale, wa.Height * dyScale);
        if (left + w > work.Right) left = work.Right - w - 2;
        if (left < work.Left) left = work.Left + 2;
        if (top + h > work.Bottom) top = work.Bottom - h - 2;
        if (top < work.Top) top = work.Top + 2;
        Left = left; Top = top;
    }

    /// <summary>
    /// Maps a color name to a fixed RGB value; any other key, including null, takes the last arm.
    /// </summary>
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
