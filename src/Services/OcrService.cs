using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Drawing = System.Drawing;

namespace PelsaTo.App.Services;

/// <summary>
/// Text recognition with the OCR engine built into Windows. One recognizer language at a time:
/// the user's profile languages by default, or the one SetLanguage picked. Recognition honours
/// the OCR tuning settings (upscale, contrast, retry with the other languages).
/// </summary>
public sealed class OcrService
{
    // Screen text of this height in the upscaled image reads best; 'Auto' scales toward it.
    private const double TargetLinePx = 36;
    private const double MaxScale = 4;
    // Without Thorough the language sweep runs at most this often.
    private static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(1.5);

    private readonly LoggingService _log;
    // The live loop and a repeating quick translate may both recognize at once; the engine and
    // the tuning state below are used one call at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, OcrEngine?> _engines = new(StringComparer.OrdinalIgnoreCase);
    private OcrEngine? _profileEngine;
    private volatile OcrEngine? _engine;
    private double _autoScale = 2;
    private DateTime _lastRetry = DateTime.MinValue;

    public IReadOnlyList<OcrLang> AvailableLanguages { get; private set; } = Array.Empty<OcrLang>();

    public OcrService(LoggingService log)
    {
        _log = log;
        try
        {
            _profileEngine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (_profileEngine is null) _log.Warn("OCR: no recognizer for the user's profile languages.");
        }
        catch (Exception ex) { _log.Warn("OCR engine unavailable: " + ex.Message); }
        _engine = _profileEngine;
        RefreshAvailableLanguages();
    }

    /// <summary>"" = the user's profile languages. An uninstalled language keeps the profile
    /// engine. Takes effect from the next recognition.</summary>
    public void SetLanguage(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) { _engine = _profileEngine; return; }
        var engine = EngineFor(tag);
        if (engine is null)
        {
            _log.Warn($"OCR language '{tag}' is not installed; using the profile languages.");
            _engine = _profileEngine;
            return;
        }
        _engine = engine;
        _log.Info("OCR language: " + engine.RecognizerLanguage.LanguageTag);
    }

    /// <summary>Re-reads the installed recognizer languages (after a language pack change).</summary>
    public void RefreshAvailableLanguages()
    {
        try
        {
            AvailableLanguages = OcrEngine.AvailableRecognizerLanguages
                .Select(l => new OcrLang(l.LanguageTag, l.DisplayName)).ToList();
        }
        catch (Exception ex)
        {
            _log.Warn("OCR languages could not be listed: " + ex.Message);
            AvailableLanguages = Array.Empty<OcrLang>();
        }
    }

    private OcrEngine? EngineFor(string tag)
    {
        lock (_engines)
        {
            if (_engines.TryGetValue(tag, out var cached)) return cached;
            OcrEngine? engine = null;
            try
            {
                var lang = new Language(tag);
                if (OcrEngine.IsLanguageSupported(lang)) engine = OcrEngine.TryCreateFromLanguage(lang);
            }
            catch (Exception ex) { _log.Warn($"OCR language '{tag}': {ex.Message}"); }
            _engines[tag] = engine;
            return engine;
        }
    }

    /// <summary>
    /// Recognizes the lines of <paramref name="image"/>, in the engine's reading order and in the
    /// image's own pixels. Language is the tag the lines were read with ("" when no engine).
    /// </summary>
    public async Task<(IReadOnlyList<OcrLine> Lines, string Language)> RecognizeAsync(
        Drawing.Bitmap image, OcrTuning tuning, CancellationToken ct)
    {
        var engine = _engine;
        if (engine is null) return (Array.Empty<OcrLine>(), "");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            double scale = tuning.Scale switch { 0 => _autoScale, >= 1 and <= 4 => tuning.Scale, _ => 1 };
            var lines = await ReadAsync(engine, image, scale, tuning.Enhance, ct).ConfigureAwait(false);

            if (tuning.Scale == 0 && lines.Count > 0)
            {
                // Pick the factor that brings the typical line to the height the engine reads
                // best; when it moved, read again with it so this result already profits.
                var heights = lines.Select(l => l.Height).OrderBy(h => h).ToList();
                double median = heights[heights.Count / 2];
                double pick = median > 0 ? Math.Clamp(Math.Round(TargetLinePx / median * 2) / 2, 1, MaxScale) : scale;
                if (pick != _autoScale)
                {
                    _autoScale = pick;
                    var again = await ReadAsync(engine, image, pick, tuning.Enhance, ct).ConfigureAwait(false);
                    if (again.Count > 0) lines = again;
                }
            }

            string language = engine.RecognizerLanguage.LanguageTag;
            // The engine reads one language at a time and gives zero lines on a script mismatch.
            if (lines.Count == 0 && tuning.AutoLanguage
                && (tuning.Thorough || DateTime.UtcNow - _lastRetry >= RetryGap))
            {
                _lastRetry = DateTime.UtcNow;
                if (tuning.Scale == 0) scale = _autoScale;
                foreach (var other in RetryEngines(engine))
                {
                    ct.ThrowIfCancellationRequested();
                    var found = await ReadAsync(other, image, scale, tuning.Enhance, ct).ConfigureAwait(false);
                    if (found.Count == 0) continue;
                    lines = found;
                    language = other.RecognizerLanguage.LanguageTag;
                    break;
                }
            }
            return (lines, language);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The Windows default (profile) and input languages first, then every other
    /// installed recognizer; never the engine that just read nothing.</summary>
    private IEnumerable<OcrEngine> RetryEngines(OcrEngine tried)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { tried.RecognizerLanguage.LanguageTag };
        var candidates = new List<OcrEngine?> { _profileEngine };
        try { candidates.Add(EngineFor(Language.CurrentInputMethodLanguageTag)); } catch { }
        foreach (var l in AvailableLanguages) candidates.Add(EngineFor(l.Tag));
        foreach (var e in candidates)
            if (e is not null && seen.Add(e.RecognizerLanguage.LanguageTag))
                yield return e;
    }

    private static async Task<List<OcrLine>> ReadAsync(OcrEngine engine, Drawing.Bitmap image, double scale,
        bool enhance, CancellationToken ct)
    {
        // The engine refuses images past MaxImageDimension on either side.
        double max = OcrEngine.MaxImageDimension;
        scale = Math.Min(scale, Math.Min(max / image.Width, max / image.Height));
        int w = Math.Max(1, (int)(image.Width * scale));
        int h = Math.Max(1, (int)(image.Height * scale));
        double sx = (double)w / image.Width, sy = (double)h / image.Height;

        byte[] bgra = Pixels(image, w, h);
        if (enhance) AutoContrast(bgra);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(), BitmapPixelFormat.Bgra8, w, h);
        var result = await engine.RecognizeAsync(bitmap).AsTask(ct).ConfigureAwait(false);

        var lines = new List<OcrLine>();
        foreach (Windows.Media.Ocr.OcrLine line in result.Lines)
        {
            if (line.Words.Count == 0) continue;
            // A line's box is the union of its words' boxes.
            double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
            foreach (var word in line.Words)
            {
                var rc = word.BoundingRect;
                l = Math.Min(l, rc.X); t = Math.Min(t, rc.Y);
                r = Math.Max(r, rc.X + rc.Width); b = Math.Max(b, rc.Y + rc.Height);
            }
            string text = JoinCjk(line.Text);
            if (string.IsNullOrWhiteSpace(text)) continue;
            lines.Add(new OcrLine(text, l / sx, t / sy, (r - l) / sx, (b - t) / sy));
        }
        return lines;
    }

    /// <summary>Draws the image at the recognition size and returns its BGRA bytes (stride w*4).</summary>
    private static byte[] Pixels(Drawing.Bitmap image, int w, int h)
    {
        using var scaled = new Drawing.Bitmap(w, h, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Drawing.Graphics.FromImage(scaled))
        {
            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(image, new Drawing.Rectangle(0, 0, w, h));
        }
        var data = scaled.LockBits(new Drawing.Rectangle(0, 0, w, h), Drawing.Imaging.ImageLockMode.ReadOnly,
            Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * w * 4, w * 4);
            return bytes;
        }
        finally { scaled.UnlockBits(data); }
    }

    /// <summary>Stretches the luminance between the 1st and 99th percentile over the full range,
    /// so faint game text on a busy background stands out.</summary>
    private static void AutoContrast(byte[] bgra)
    {
        var hist = new int[256];
        for (int i = 0; i < bgra.Length; i += 4)
            hist[(bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8]++;
        int n = bgra.Length / 4, cut = n / 100, lo = 0, hi = 255;
        for (int acc = 0; lo < 255 && (acc += hist[lo]) <= cut; lo++) { }
        for (int acc = 0; hi > 0 && (acc += hist[hi]) <= cut; hi--) { }
        // A flat image has nothing to stretch.
        if (hi - lo < 16) return;
        var map = new byte[256];
        for (int v = 0; v < 256; v++) map[v] = (byte)Math.Clamp((v - lo) * 255 / (hi - lo), 0, 255);
        for (int i = 0; i < bgra.Length; i += 4)
        {
            bgra[i] = map[bgra[i]];
            bgra[i + 1] = map[bgra[i + 1]];
            bgra[i + 2] = map[bgra[i + 2]];
        }
    }

    /// <summary>Windows OCR puts a space between CJK characters; LineGrouping joins CJK without
    /// one, so a space with CJK on both sides is dropped. (Hangul keeps its word spaces.)</summary>
    private static string JoinCjk(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ' && sb.Length > 0 && i + 1 < text.Length && Cjk(sb[^1]) && Cjk(text[i + 1]))
                continue;
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    private static bool Cjk(char c)
        => (c >= 0x3000 && c <= 0x30FF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0x4E00 && c <= 0x9FFF)
        || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60);
}
