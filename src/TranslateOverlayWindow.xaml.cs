using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;
using System.Collections.Generic;

namespace PelsaTo.App
{
    /// <summary>A translated text box to place over the original text.</summary>
    public readonly record struct TranslatedBox(string Text, double XPx, double YPx, double WPx, double HPx, int LineCount = 1);

    /// <summary>
    /// Full-screen, click-through, transparent overlay. Paints translated text over
    /// each recognized text line, in place of the original. Excluded from its own
    /// screen captures so re-OCR never picks up its own text.
    /// </summary>
    public partial class TranslateOverlayWindow : Window
    {
        private IntPtr _hwnd;

        private int _noticeMaxLines;
        /// <summary>
        /// Apply the inline-notice appearance preferences (used by Trace mode).
        /// A max-lines cap of 0 means unlimited (text soft-wraps across as many lines as
        /// the size needs); greater than 0 caps at that many lines with an ellipsis.
        /// Opacity is the chip background alpha (0.1–1.0, default 0.7); fontSize the
        /// chip font size in DIPs (9–40, default 14); textColor optional #rrggbb ink.
        /// </summary>
        public void ApplyNoticeAppearance(double opacity, double fontSize, string? textColor, int maxLines = 0)
        {
            _noticeOpacity = Math.Clamp(opacity, 0.1, 1.0);
            _noticeFontSize = Math.Clamp(fontSize, 9.0, 40.0);
            // 0 means no cap, and anything above 20 is cut to 20.
            _noticeMaxLines = Math.Clamp(maxLines, 0, 20);
            if (!string.IsNullOrWhiteSpace(textColor))
            {
                // An unparsable color is ignored and the previous ink stays, unlike
                // ApplyAppearance, which falls back to white.
                try { var c = System.Windows.Media.ColorConverter.ConvertFromString(textColor!); if (c is Color col) _noticeInk = col; }
                catch { }
            }
        }

        // Appearance applied by the parent before rendering; these are the
        // defaults used until ApplyAppearance is called.
        private double _opacity = 0.92;     // background alpha
        private double _fontSize = 16;        // DIPs
        private double _minFontSize = 14;     // DIPs - glyphs never render below this
        private Brush _textBrush = Brushes.White;

        /// <summary>Inline-notice chip style (Trace mode), configurable separately.</summary>
        private double _noticeOpacity = 0.7;
        private double _noticeFontSize = 14;
        private Color _noticeInk = Color.FromRgb(0xCF, 0xD4, 0xC8);

        public TranslateOverlayWindow()
        {
            InitializeComponent();

            // Size to the primary monitor at the logical (DIP) level.
            Left = 0;
            Top = 0;
            // Primary-screen values are in DIPs, so the overlay covers only the primary monitor
            // and box coordinates map from its top-left.
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;

            SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // WS_EX_TRANSPARENT + WS_EX_NOACTIVATE + WS_EX_TOOLWINDOW so it never
            // steals input from the content beneath, stays out of alt-tab/taskbar,
            // and never grabs focus when shown. WS_EX_LAYERED sets up the alpha
            // composite that AllowsTransparency=true wants.
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_LAYERED = 0x00080000;
            // NOACTIVATE keeps focus with the window underneath when the overlay is shown.
            const int WS_EX_NOACTIVATE = 0x08000000;
            int ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            ex |= WS_EX_TRANSPARENT
                | WS_EX_NOACTIVATE
                | WS_EX_TOOLWINDOW
                | WS_EX_LAYERED;
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, ex);

            // Critical for self-translation correctness: the overlay paints
            // translated text on top of the original. Without this flag the next
            // capture would OCR our own translated rendering instead of the real
            // screen content you're reading.
            try { NativeMethods.SetWindowDisplayAffinity(_hwnd, NativeMethods.WDA_EXCLUDEFROMCAPTURE); }
            catch { /* earlier Win10 builds */ }
        }

        /// <summary>
        /// Apply user appearance preferences. Brush is frozen so it can be
        /// shared safely by every rendered box.
        /// </summary>
        public void ApplyAppearance(double opacity, double fontSize, string? textColor = null, double minFontSize = 14)
        {
            _opacity = Math.Clamp(opacity, 0.1, 1.0);
            // Font size has a floor of 8 but no ceiling, while the minimum font is kept within
            // 8–40.
            _fontSize = Math.Max(8, fontSize);
            _minFontSize = Math.Clamp(minFontSize, 8, 40);
            if (!string.IsNullOrWhiteSpace(textColor))
            {
                try
                {
                    var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textColor!));
                    brush.Freeze();
                    _textBrush = brush;
                }
                catch { _textBrush = Brushes.White; }
            }
        }

        /// <summary>
        /// Scale from physical pixels to overlay DIPs: GetDpiForWindow(_hwnd) when a
        /// handle is live, otherwise VisualTreeHelper.GetDpi, otherwise 1.
        /// </summary>
        private double DpiScale()
        {
            try
            {
                if (_hwnd != IntPtr.Zero)
                {
                    uint d = NativeMethods.GetDpiForWindow(_hwnd);
                    // GetDpiForWindow returns 96 at 100%, so 144 gives 1.5. A zero result falls
                    // through to the WPF value.
                    if (d > 0) return d / 96.0;
                }
            }
            catch { }
            // Only the horizontal factor is used, and it applies to both axes.
            try { return VisualTreeHelper.GetDpi(this).DpiScaleX; }
            catch { return 1.0; }
        }

        /// <summary>
        /// Replace the canvas with one Border+TextBlock per box. Cheap to call
        /// every frame: allocations are bounded by visible lines, and we never
        /// retain old children.
        /// </summary>
        public void Render(IReadOnlyList<TranslatedBox> boxes)
        {
            // Cleared first, so an empty list leaves the overlay blank.
            HostCanvas.Children.Clear();
            double dpiScale = DpiScale();

            // Frozen background brush shared across all boxes.
            var bgBrush = new SolidColorBrush(Color.FromArgb(
                (byte)(_opacity * 255), 0x10, 0x12, 0x16));
            bgBrush.Freeze();

            foreach (var box in boxes)
            {
                if (string.IsNullOrWhiteSpace(box.Text)) continue;

                // Logical position/size in overlay DIPs.
                double dipX = box.XPx / dpiScale;
                double dipY = box.YPx / dpiScale;
                double dipH = box.HPx / dpiScale;
                double dipW = box.WPx / dpiScale;

                // Font size estimated from the height of one visual line.
                int lines = Math.Max(1, box.LineCount);
                // 72% of one line's height approximates the glyph size. For example, 60 px high at
                // 150% is 40 DIP; over 2 lines that is 20 per line, giving an estimate of 14.4.
                // With the defaults 16 and 14 it stays 14.4 and scale is 1.
                double estimated = dipH / lines * 0.72;
                // Taking the max keeps Clamp's lower bound at or below its upper one, since
                // Math.Clamp throws when min exceeds max.
                double requestedFont = Math.Max(_fontSize, _minFontSize);
                double effectiveFont = Math.Clamp(estimated, _minFontSize, requestedFont);
                // When the minimum font pushes text above the estimate, e.g. 14 against 10, a
                // scale of 1.4 widens MaxWidth to match. Tiny heights skip this to avoid dividing
                // by near zero.
                double scale = estimated > 0.5
                    ? Math.Max(1.0, effectiveFont / estimated)
                    : 1.0;
                bool wrap = lines > 1;

                var textBlock = new TextBlock
                {
                    Text = box.Text,
                    Foreground = _textBrush,
                    FontSize = effectiveFont,
                    TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,

                    // Translations are often longer than the original text, so
                    // single lines get a wider budget than wrapping ones.
                    MaxWidth = wrap
                        ? Math.Max(dipW * scale, 200)
                        : Math.Max(dipW * 2.5 * scale, 200),
                };

                var fittingChip = new Border
                {
                    Background = bgBrush,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(3, 0, 3, 0),
                    MinWidth = dipW,
                    MinHeight = dipH,
                    Child = textBlock,
                };
                Canvas.SetLeft(fittingChip, dipX);
                Canvas.SetTop(fittingChip, dipY);
                HostCanvas.Children.Add(fittingChip);
            }
        }

        /// <summary>Build one inline-notice text line (wraps inside the chip instead of one endless row).</summary>
        private TextBlock Line(string text, Brush ink, double size, double maxWidth)
        {
            var tb = new TextBlock
            {
                Text = text, Foreground = ink, FontSize = size,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = maxWidth,
            };
            if (_noticeMaxLines > 0)
            {
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                // BlockLineHeight makes every line exactly LineHeight, so MaxHeight holds exactly
                // the cap. Size 14 gives 20 DIP lines, so 3 lines give 60 DIP before the ellipsis.
                tb.LineHeight = Math.Ceiling(size * 1.4);
                tb.MaxHeight = tb.LineHeight * _noticeMaxLines;
                tb.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            return tb;
        }

        /// <summary>Clears the overlay canvas (Trace mode replaces inline boxes with a Notice).</summary>
        public void ClearBoxes() => HostCanvas.Children.Clear();

        /// <summary>
        /// Trace mode: render only a small, muted, centered notice over the line's bounds
        /// (physical px → DPI-adjusted), instead of inline translated boxes.
        /// </summary>
        public void RenderNotice(string text, double xPx, double yPx, double wPx, double hPx, bool error = false, string? sub = null)
        {
            // Clears any earlier notice or boxes, and blank text leaves the overlay empty.
            HostCanvas.Children.Clear();
            if (string.IsNullOrWhiteSpace(text))
                return;

            double dpiScale = DpiScale();
            double dipX = xPx / dpiScale;
            double dipY = yPx / dpiScale;
            double dipW = wPx / dpiScale;
            double dipH = hPx / dpiScale;

            // Notice chip - low-contrast, never ARGB 0 (fully invisible). Appearance
            // (opacity, font size, ink) comes from settings via ApplyNoticeAppearance.
            var bg = new SolidColorBrush(Color.FromArgb((byte)(Math.Clamp(_noticeOpacity, 0.1, 1.0) * 255), 0x0E, 0x10, 0x14));
            bg.Freeze();
            Color ink = error ? Color.FromRgb(0xD9, 0xA1, 0x5A) : _noticeInk;
            var fg = new SolidColorBrush(ink);
            fg.Freeze();
            // The border uses the ink color at about 40% alpha.
            var border = new SolidColorBrush(Color.FromArgb(0x66, ink.R, ink.G, ink.B));
            border.Freeze();

            double fs = Math.Clamp(_noticeFontSize, 9.0, 40.0);
            // This is 55% of the overlay width, kept within 360–900 DIP. A width of 1920 gives
            // 900, 1280 gives 704, and a width of 0 before layout gives 360.
            double notifyMax = Math.Min(Math.Max(ActualWidth * 0.55, 360.0), 900.0);

            var main = Line(text, fg, fs, notifyMax);

            // Optional second line (e.g. "español → English"); smaller + dimmer, under the main text.
            FrameworkElement inner = main;
            if (!string.IsNullOrWhiteSpace(sub))
            {
                var subBrush = new SolidColorBrush(Color.FromArgb(0xB0, fg.Color.R, fg.Color.G, fg.Color.B));
                subBrush.Freeze();
                // One and a half DIP smaller than the main line but at least 10.5, so at size 9
                // the sub line comes out larger, at 10.5.
                var subText = Line(sub!, subBrush, Math.Max(10.5, fs - 1.5), notifyMax);
                subText.Margin = new Thickness(0, 2, 0, 0);
                var stack = new StackPanel();
                stack.Children.Add(main);
                stack.Children.Add(subText);
                inner = stack;
            }

            var chip = new Border
            {
                Background = bg, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
                Opacity = 0.9,               // quieter than the page text
                Child = inner,
            };

            // The chip is not in the tree yet, so it is measured by hand to get its size for
            // placement. The text MaxWidth bounds the width.
            chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double cw = chip.DesiredSize.Width;
            double ch = chip.DesiredSize.Height;

            // Centered over the line's horizontal span.
            double left = dipX + (dipW - cw) / 2;
            // Prefer just above the line; fall back to inside its top if there's no room.
            double top = dipY - ch - 6;
            if (top < 0)
                top = dipY + Math.Max(0, (dipH - ch) / 2);
            // The inner Max(0, …) pins a chip wider or taller than the overlay to the top-left
            // corner instead of a negative offset.
            left = Math.Max(0, Math.Min(left, Math.Max(0, ActualWidth - cw)));
            top = Math.Max(0, Math.Min(top, Math.Max(0, ActualHeight - ch)));

            Canvas.SetLeft(chip, left);
            Canvas.SetTop(chip, top);
            HostCanvas.Children.Add(chip);
        }
    }
}
