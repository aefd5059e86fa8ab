using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelsaTo.App.Helpers;

namespace PelsaTo.App;

/// <summary>
/// Select a capture region by dragging, then fine-tune it:
///  - ratio mode (pick a fixed aspect like 16:9): move the rectangle, or
///    resize it from any corner while keeping the ratio and staying fully on
///    screen, and read its exact pixel size;
///  - free mode: drag on the screen to define the box (Shift = 1:1).
/// Enter / OK confirms, Esc / Cancel exits. The selection is returned in native
/// device pixels; handles the DPI so the overlay always matches the real screens.
/// </summary>
public partial class AreaSelectWindow : Window
{
    /// <summary>Selected region in native device pixels, valid after DialogResult == true.</summary>
    public Int32Rect SelectionPx { get; private set; }

    public AreaSelectWindow()
    {
        InitializeComponent();

        bool en = Loc.Lang == "en";
        LblRatio.Text   = en ? "Ratio:" : "比率:";
        BtnOk.Content     = en ? "OK (Enter)" : "確定 (Enter)";
        BtnCancel.Content = en ? "Cancel (Esc)" : "キャンセル (Esc)";
        UpdateHint(en);

        // focusable so the keyboard (Enter/Esc, and the custom-ratio fields) works
        RootCanvas.Focusable = true;

        BuildRatioButtons(en);
        BuildHandles();

        // OK / Cancel / custom ratio
        BtnOk.Click += (_, _) => Confirm();
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        BtnCancel.Click += (_, _) => { DialogResult = false; Close(); };
        BtnCustom.Content = en ? "Custom" : "カスタム";
        BtnCustom.Click += (_, _) => ApplyCustomRatio();

        // digits only in the W/H boxes: preview every typed character; Enter applies the ratio.
        foreach (var tb in new[] { WCustom, HCustom })
        {
            tb.PreviewTextInput += (_, e) =>
            {
                foreach (char c in e.Text)
                    if (!char.IsDigit(c)) { e.Handled = true; return; }
            };
            tb.KeyDown += (_, e) =>
            {
                // Handled stops the bubbling KeyDown from reaching OnKey, so Enter here applies
                // the ratio without also confirming; the later KeyUp has IsDown false and is
                // ignored.
                if (e.Key == Key.Enter) { ApplyCustomRatio(); e.Handled = true; }
            };
        }

        // clicks on the toolbar are for its buttons — don't start a drag
        Toolbar.MouseLeftButtonDown += (_, e) => e.Handled = true;

        // Spanning the whole virtual screen covers every monitor and puts canvas (0,0) at the
        // virtual-screen top-left.
        Left   = SystemParameters.VirtualScreenLeft;
        Top    = SystemParameters.VirtualScreenTop;
        Width  = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        KeyDown += OnKey;
        KeyUp += OnKey;
        Loaded += (_, _) =>
        {
            // Activated and focused on load so Enter and Esc arrive without a first click.
            Activate();
            Focus();
            PlaceToolbar();
            FreeCursor();
        };
    }

    // Undo any window-clip so the mouse is free to leave this fullscreen window
    // (e.g., to drag into another monitor) cleanly.
    private void FreeCursor()
    {
        try
        {
            NativeMethods.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            NativeMethods.ClipCursor(IntPtr.Zero);
        }
        catch { /* non-fatal */ }
        // ClipCursor is released again every 120 ms, eight times in all; the timer also stops when
        // the window closes.
        int attempts = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        timer.Tick += (_, _) =>
        {
            try { NativeMethods.ClipCursor(IntPtr.Zero); } catch { }
            if (++attempts >= 8) timer.Stop();
        };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private void UpdateHint(bool en) =>
        Hint.Text = en
            ? "Drag to select.  Shift = 1:1.  Or pick a ratio above, move/resize, then Enter."
            : "ドラッグで範囲選択。 Shift=1:1。 または上で比率を選び、移動/伸縮して Enter で確定。";

    // ---------- ratio buttons ----------
    private static readonly (string Label, int W, int H)[] Ratios =
    {
        ("自由/Free", 0, 0), ("16:9", 16, 9), ("16:10", 16, 10), ("4:3", 4, 3),
        ("3:2", 3, 2), ("1:1", 1, 1), ("21:9", 21, 9), ("9:16", 9, 16),
    };

    private void BuildRatioButtons(bool en)
    {
        foreach (var (label, w, h) in Ratios)
        {
            var btn = new Button
            {
                Content = en ? label.Replace("自由/", "") : label.Replace("/Free", ""),
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(9, 4, 9, 4)
            };
            int rw = w, rh = h;
            btn.Click += (_, _) => SelectRatio(rw, rh);
            RatioButtons.Children.Add(btn);
        }
    }

    // ---------- ratio selection / editing ----------
    private double _aspect = 16.0 / 9.0;

    private readonly Thumb _moveThumb = new();
    private readonly Thumb[] _grips = new Thumb[4]; // 0 TL, 1 TR, 2 BL, 3 BR

    private void BuildHandles()
    {
        _moveThumb.Cursor = Cursors.SizeAll;
        _moveThumb.Opacity = 0;
        // A non-null background makes the thumb's whole area hit-testable, while Opacity 0 keeps
        // it unseen.
        _moveThumb.Template = TransparentThumbTemplate();
        _moveThumb.Visibility = Visibility.Collapsed;
        _moveThumb.DragDelta += (_, e) => MoveRect(e.HorizontalChange, e.VerticalChange);
        RootCanvas.Children.Add(_moveThumb);

        Cursor[] cursors = { Cursors.SizeNWSE, Cursors.SizeNESW, Cursors.SizeNESW, Cursors.SizeNWSE };
        for (int i = 0; i < 4; i++)
        {
            int idx = i;
            var g = new Thumb { Width = 14, Height = 14, Cursor = cursors[i], Visibility = Visibility.Collapsed, Template = GripTemplate() };
            g.DragDelta += (_, e) => ResizeRect(idx, e.HorizontalChange, e.VerticalChange);
            _grips[i] = g;
            // Grips are added after the move thumb, so they sit above it and receive clicks at the
            // corners.
            RootCanvas.Children.Add(g);
        }
    }

    private static ControlTemplate TransparentThumbTemplate()
    {
        var t = new ControlTemplate(typeof(Thumb));
        var f = new FrameworkElementFactory(typeof(Border));
        f.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)));
        t.VisualTree = f;
        return t;
    }

    private static ControlTemplate GripTemplate()
    {
        var t = new ControlTemplate(typeof(Thumb));
        var f = new FrameworkElementFactory(typeof(Border));
        f.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)));
        f.SetValue(Border.BorderBrushProperty, Brushes.White);
        f.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        f.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        t.VisualTree = f;
        return t;
    }

    // center the toolbar horizontally on the primary monitor's midline
    private void PlaceToolbar()
    {
        Toolbar.UpdateLayout();
        double primCenter = SystemParameters.PrimaryScreenWidth;
        double screenX = -SystemParameters.VirtualScreenLeft;
        // The canvas origin is the virtual-screen origin, so the primary monitor starts at
        // -VirtualScreenLeft. With a 1920-wide monitor left of the primary, VirtualScreenLeft is
        // -1920 and the primary begins at canvas x = 1920.
        Canvas.SetLeft(Toolbar, screenX + Math.Max(0, (primCenter - Toolbar.ActualWidth) / 2));
        Canvas.SetTop(Toolbar, -SystemParameters.VirtualScreenTop + 16);
    }

    private void ApplyCustomRatio()
    {
        // Non-numeric, zero or out-of-range input is ignored and the current mode stays.
        if (int.TryParse(WCustom.Text, out int w) && int.TryParse(HCustom.Text, out int h)
            && w > 0 && h > 0 && w <= 9999 && h <= 9999)
        {
            SelectRatio(w, h);          // keep focus here so the keyboard still works
            RootCanvas.Focus();
        }
    }

    /// Enter ratio mode (w:h) or back to free-draw mode (0,0).
    private void SelectRatio(int w, int h)
    {
        // A 0 in either part means free mode; custom ratios only ever pass positive values.
        if (w == 0 || h == 0) { ExitRatioMode(); return; }   // 自由: drag a rectangle on screen

        _ratioMode = true;
        _aspect = (double)w / h;
        Cursor = Cursors.Arrow;      // show, let the handles do the work, not the crosshair

        // default fitted rectangle: 55% of primary height, centered on the primary screen
        double prim = SystemParameters.PrimaryScreenHeight;
        double primW = SystemParameters.PrimaryScreenWidth;
        double vl = -SystemParameters.VirtualScreenLeft;
        double vt = -SystemParameters.VirtualScreenTop;
        // On a 1920×1080 primary at 16:9 this gives rh = 594 and rw = 1056. The 90% cap only bites
        // for wide ratios on narrow screens: 21:9 on 1280×1024 gives rw ≈ 1314, capped to 1152,
        // and rh ≈ 493.7.
        double rh = prim * 0.55, rw = rh * _aspect;
        if (rw > primW * 0.9) { rw = primW * 0.9; rh = rw / _aspect; }
        _rw = rw; _rh = rh;
        _rx = vl + (primW - rw) / 2;
        _ry = vt + (prim - rh) / 2;

        SelRect.Visibility = Visibility.Visible;
        SizeReadout.Visibility = Visibility.Visible;
        _moveThumb.Visibility = Visibility.Visible;
        foreach (var g in _grips) g.Visibility = Visibility.Visible;
        ApplyRatioRect();
    }

    private void ExitRatioMode()
    {
        _ratioMode = false;
        Cursor = Cursors.Cross;
        _moveThumb.Visibility = Visibility.Collapsed;
        foreach (var g in _grips) g.Visibility = Visibility.Collapsed;
        SelRect.Visibility = Visibility.Collapsed;
        SizeReadout.Visibility = Visibility.Collapsed;
        // Unpositioned again, so Enter before a new drag cancels instead of taking the ratio rect.
        SelRect.ClearValue(Canvas.LeftProperty);
    }

    private void MoveRect(double dx, double dy)
    {
        _rx = Clamp(_rx + dx, 0, ActualWidth - _rw);
        _ry = Clamp(_ry + dy, 0, ActualHeight - _rh);
        ApplyRatioRect();
    }

    /// Resize from a corner, keeping the ratio and the opposite corner anchored.
    private void ResizeRect(int corner, double dx, double dy)
    {
        // "left" and "top" mean that edge stays anchored: TR and BR keep the left edge, BL and BR
        // keep the top edge, so a positive delta always grows the box.
        bool left = corner == 1 || corner == 3, top = corner == 2 || corner == 3;
        // Vertical motion is scaled by the aspect into width units so both axes compare on one
        // scale.
        double mx = left ? dx : -dx, my = (top ? dy : -dy) * _aspect;
        // The larger pull wins. At 16:9, dragging BR by (10, 9) gives mx = 10 and my = 16, so the
        // width grows by 16 and the height by 9.
        double delta = Math.Abs(mx) >= Math.Abs(my) ? mx : my;

        double w = _rw + delta, h = w / _aspect;
        if (w < MinSide) { w = MinSide; h = w / _aspect; }

        double right = _rx + _rw, bottom = _ry + _rh;
        double x = left ? _rx : right - w, y = top ? _ry : bottom - h;

        // keep the whole rectangle on screen
        if (x < 0) { double over = -x; x = 0; w -= over; h = w / _aspect; if (!top) y = bottom - h; }
        // Each clip shrinks the box, recomputes the other side from the aspect and re-anchors the
        // moving edge from the opposite corner, so the ratio holds after every step.
        if (y < 0) { double over = -y; y = 0; h -= over; w = h * _aspect; if (!left) x = right - w; }
        if (x + w > ActualWidth) { w = ActualWidth - x; h = w / _aspect; if (!top) y = bottom - h; }
        if (y + h > ActualHeight) { h = ActualHeight - y; w = h * _aspect; if (!left) x = right - w; }

        // Near a screen edge the clipped box can fall below MinSide; the step is then dropped and
        // the previous rectangle kept.
        if (w < MinSide || h < MinSide) return;
        _rx = x; _ry = y; _rw = w; _rh = h;
        ApplyRatioRect();
    }

    /// Apply (_rx, _ry, _rw, _rh) to the rectangle, handles, and size readout.
    private void ApplyRatioRect()
    {
        Canvas.SetLeft(SelRect, _rx); Canvas.SetTop(SelRect, _ry);
        SelRect.Width = _rw; SelRect.Height = _rh;
        Canvas.SetLeft(_moveThumb, _rx); Canvas.SetTop(_moveThumb, _ry);
        _moveThumb.Width = _rw; _moveThumb.Height = _rh;
        PlaceGrip(0, _rx, _ry); PlaceGrip(1, _rx + _rw, _ry);
        PlaceGrip(2, _rx, _ry + _rh); PlaceGrip(3, _rx + _rw, _ry + _rh);
        UpdateReadout(_rx, _ry, _rw, _rh);
    }

    private void PlaceGrip(int i, double cx, double cy)
    {
        Canvas.SetLeft(_grips[i], cx - _grips[i].Width / 2);
        Canvas.SetTop(_grips[i], cy - _grips[i].Height / 2);
    }

    /// <summary>
    /// Wired to both KeyDown and KeyUp, so pressing or releasing Shift mid-drag redraws at once
    /// without waiting for a mouse move; Enter acts only on the press.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
        else if (e.Key is Key.Enter && e.IsDown)
        {
            Confirm();
        }
        else if (!_ratioMode && _dragging)
        {
            bool shift = e.Key is Key.LeftShift or Key.RightShift;
            if (shift) UpdateRect(_startDip, Constrain(_startDip, _lastDip));
        }
    }

    // ---------- mouse ----------
    private Point _startDip, _lastDip;
    private bool _dragging;
    private bool _ratioMode;
    private double _rx, _ry, _rw, _rh;          // ratio-mode rect, in DIPs
    private const double MinSide = 24;

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // in ratio mode the move thumb and grips handle the mouse
        if (_ratioMode) return;
        _startDip = e.GetPosition(RootCanvas);
        _lastDip = _startDip;
        _dragging = true;
        SelRect.Visibility = Visibility.Visible;
        SizeReadout.Visibility = Visibility.Visible;
        UpdateRect(_startDip, _startDip);
        // Capture keeps mouse-up delivered even when the button is released outside the window.
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_ratioMode || !_dragging) return;
        _lastDip = e.GetPosition(RootCanvas);
        UpdateRect(_startDip, Constrain(_startDip, _lastDip));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_ratioMode || !_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        // Free mode confirms as soon as the button is released; there is no separate adjust step.
        Confirm();
    }

    /// While Shift is held, force a square by making the larger delta win.
    private static Point Constrain(Point a, Point b)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return b;
        double dx = b.X - a.X, dy = b.Y - a.Y, m = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // From (100,100) to (130,80): m = 30, giving (130,70); the square keeps the drag's
        // direction on each axis.
        return new Point(a.X + (dx < 0 ? -m : m), a.Y + (dy < 0 ? -m : m));
    }

    private void UpdateRect(Point a, Point b)
    {
        // Normalised so dragging up or left still gives a positive size.
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        double w = Math.Abs(a.X - b.X), h = Math.Abs(a.Y - b.Y);
        Canvas.SetLeft(SelRect, x);
        Canvas.SetTop(SelRect, y);
        SelRect.Width = w;
        SelRect.Height = h;
        UpdateReadout(x, y, w, h);
    }

    private void Confirm()
    {
        double x, y, w, h;
        if (_ratioMode)
        {
            x = _rx; y = _ry; w = _rw; h = _rh;
        }
        else
        {
            x = Canvas.GetLeft(SelRect); y = Canvas.GetTop(SelRect);
            w = SelRect.Width; h = SelRect.Height;
            // NaN means SelRect was never positioned, so Enter before any drag cancels; a click
            // without a drag gives a size under 2 and cancels too.
            if (double.IsNaN(x) || w < 2 || h < 2) { DialogResult = false; Close(); return; }
        }

        // window DIP -> screen DIP (window origin == virtual-screen origin)
        Point topLeft = PointToScreen(new Point(x, y));
        Point botRight = PointToScreen(new Point(x + w, y + h));
        int px = (int)Math.Round(Math.Min(topLeft.X, botRight.X));
        int py = (int)Math.Round(Math.Min(topLeft.Y, botRight.Y));
        int pw = (int)Math.Round(Math.Abs(botRight.X - topLeft.X));
        int ph = (int)Math.Round(Math.Abs(botRight.Y - topLeft.Y));
        // Rounding can still leave under 2 pixels; that also counts as a cancel.
        if (pw < 2 || ph < 2) { DialogResult = false; Close(); return; }

        SelectionPx = new Int32Rect(px, py, pw, ph);
        DialogResult = true;
        Close();
    }

    private void UpdateReadout(double xDip, double yDip, double wDip, double hDip)
    {
        Point tl = PointToScreen(new Point(xDip, yDip));
        Point br = PointToScreen(new Point(xDip + wDip, yDip + hDip));
        int pw = (int)Math.Round(Math.Abs(br.X - tl.X));
        int ph = (int)Math.Round(Math.Abs(br.Y - tl.Y));
        SizeText.Text = $"{pw} × {ph}  ({Ratio(pw, ph)})";

        SizeReadout.UpdateLayout(); // so ActualWidth/Height reflect the new text
        double lx = xDip;
        double ly = yDip - SizeReadout.ActualHeight - 6;
        // If the readout would sit within 2 DIPs of the top, it goes below the box instead.
        if (ly < 2) ly = yDip + hDip + 6;
        if (lx + SizeReadout.ActualWidth > ActualWidth)
            lx = Math.Max(0, ActualWidth - SizeReadout.ActualWidth);
        Canvas.SetLeft(SizeReadout, Math.Max(0, lx));
        Canvas.SetTop(SizeReadout, Math.Max(0, ly));
    }

    private static string Ratio(int w, int h)
    {
        if (w <= 0 || h <= 0) return "–";
        int g = Gcd(w, h);
        int a = w / g, b = h / g;
        // Reduced terms above 64 switch to a decimal: 1920×1080 reduces by 120 to 16:9, while
        // 1921×1080 has gcd 1 and shows 1.78:1.
        return (a <= 64 && b <= 64) ? $"{a}:{b}" : $"{(double)w / h:0.00}:1";
    }

    /// <summary>
    /// Returns 1 for (0, 0), so callers never divide by zero.
    /// </summary>
    private static int Gcd(int a, int b) { while (b != 0) { (a, b) = (b, a % b); } return a == 0 ? 1 : a; }

    /// <summary>
    /// Unlike Math.Clamp, an empty range (hi &lt; lo) returns lo instead of throwing, so a box
    /// larger than the window pins at 0.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) =>
        hi < lo ? lo : Math.Max(lo, Math.Min(hi, v));
}
