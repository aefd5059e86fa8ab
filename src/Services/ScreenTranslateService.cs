using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using static PelsaTo.App.Helpers.Loc;
using Drawing = System.Drawing;

namespace PelsaTo.App.Services;

/// <summary>
/// Screen translation in three forms: the live loop (reads the target window or regions again and
/// again and paints the translation over them), quick translate (one picked rectangle, optionally
/// repeated) and chat translate (what the user typed, translated onto the clipboard, with a
/// notice over the game). The quick result and the chat notice share one overlay; the live loop
/// has its own.
/// </summary>
public sealed class ScreenTranslateService
{
    private const uint GW_HWNDPREV = 3;
    private const int DWMWA_CLOAKED = 14;
    private const ushort VK_CONTROL = 0x11;

    private readonly LoggingService _log;
    private readonly Func<TranslationSettings> _settings;
    private readonly OcrService _ocr;
    private readonly TranslationService _translator;
    private readonly Dispatcher _dispatcher;
    private readonly HashSet<IntPtr> _own = new();

    // A live screen shows mostly the same lines pass after pass; their translations are kept so
    // only new text goes out.
    private readonly Dictionary<string, string> _cache = new();

    private CancellationTokenSource? _liveCts;
    private TranslateOverlayWindow? _liveOverlay;
    private IReadOnlyList<TranslatedBox> _liveBoxes = Array.Empty<TranslatedBox>();
    private string _lastLiveError = "";

    // The shared quick / notice overlay and the work that keeps it up (repeat, auto-hide).
    private TranslateOverlayWindow? _quickOverlay;
    private CancellationTokenSource? _quickCts;
    private IReadOnlyList<TranslatedBox> _quickBoxes = Array.Empty<TranslatedBox>();
    private bool _chatBusy;

    public event Action? StatusChanged;

    /// <summary>True between Start and Stop.</summary>
    public bool Running { get; private set; }

    /// <summary>One line for the Translate tab.</summary>
    public string Status { get; private set; } = "";

    /// <summary>True from QuickTranslateAsync until DismissQuick, so the hotkey dismisses.</summary>
    public bool QuickActive { get; private set; }

    /// <summary>True while a chat notice or its preview is shown.</summary>
    public bool ChatNoticeVisible { get; private set; }

    public ScreenTranslateService(LoggingService log, Func<TranslationSettings> settings, OcrService ocr,
        TranslationService translator, Dispatcher dispatcher)
    {
        _log = log;
        _settings = settings;
        _ocr = ocr;
        _translator = translator;
        _dispatcher = dispatcher;
    }

    /// <summary>A window of this app: never counts as covering the target.</summary>
    public void RegisterOwnWindow(IntPtr hwnd)
    {
        lock (_own) _own.Add(hwnd);
    }

    // ------------------------------------------------------------------ live loop

    public void Start()
    {
        if (Running) return;
        Running = true;
        var cts = new CancellationTokenSource();
        _liveCts = cts;
        OnUi(() => _liveOverlay ??= NewOverlay());
        _lastLiveError = "";
        SetStatus(L("画面翻訳: 開始しています…", "Screen translation: starting…"));
        _ = Task.Run(() => LiveLoopAsync(cts.Token));
        _log.Info("Screen translation started.");
    }

    /// <summary>Stops the loop and closes its overlay; the Enabled setting is left alone.</summary>
    public void Stop()
    {
        if (!Running) return;
        Running = false;
        _liveCts?.Cancel();
        _liveCts = null;
        OnUi(() =>
        {
            _liveOverlay?.Close();
            _liveOverlay = null;
            _liveBoxes = Array.Empty<TranslatedBox>();
        });
        SetStatus(L("画面翻訳: 停止中", "Screen translation: off"));
        _log.Info("Screen translation stopped.");
    }

    private async Task LiveLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var t = _settings();
            try
            {
                await LivePassAsync(t, ct).ConfigureAwait(false);
                _lastLiveError = "";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // The same failure every pass (offline, say) is logged once.
                if (ex.Message != _lastLiveError) _log.Warn("Screen translation pass failed: " + ex.Message);
                _lastLiveError = ex.Message;
                SetStatus(L("画面翻訳: エラー — ", "Screen translation: error — ") + ex.Message);
            }
            // 0 means as fast as it goes; the short floor keeps an idle screen from spinning a core.
            try { await Task.Delay(Math.Max(t.IntervalMs, 50), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task LivePassAsync(TranslationSettings t, CancellationToken ct)
    {
        var screen = PrimaryBounds();
        Drawing.Rectangle? win = null;
        var target = (Hwnd: IntPtr.Zero, Pid: 0);
        if (!string.IsNullOrWhiteSpace(t.TargetExe))
        {
            var w = FindTargetWindow(t.TargetExe);
            if (w is null)
            {
                // Only while the chosen app runs; until then nothing is shown.
                await RenderLiveAsync(Array.Empty<TranslatedBox>(), t, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                SetStatus(L($"画面翻訳: {t.TargetExe} のウィンドウを待っています", $"Screen translation: waiting for the {t.TargetExe} window"));
                return;
            }
            win = new Drawing.Rectangle((int)w.X, (int)w.Y, (int)w.Width, (int)w.Height);
            target = (w.Hwnd, w.Pid);
        }

        // Without a target app the whole primary screen stands in for the window, and regions
        // are screen pixels; with one they are relative to its window.
        var whole = win ?? screen;
        var areas = new List<Drawing.Rectangle>();
        if (t.WholeWindow) areas.Add(whole);
        else
            foreach (var r in t.Regions.ToList())
                areas.Add(r.FullWindow ? whole
                    : new Drawing.Rectangle(r.X + (win?.X ?? 0), r.Y + (win?.Y ?? 0), r.Width, r.Height));
        if (areas.Count == 0)
        {
            await RenderLiveAsync(Array.Empty<TranslatedBox>(), t, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            SetStatus(L("画面翻訳: 翻訳範囲が登録されていません", "Screen translation: no regions registered"));
            return;
        }

        var covers = target.Hwnd != IntPtr.Zero ? CoveringRects(target.Hwnd, target.Pid) : new List<Drawing.Rectangle>();
        var tuning = Tuning(t);
        var blocks = new List<(LineBlock Block, string From)>();
        int hidden = 0;
        bool noEngine = false;
        foreach (var a0 in areas)
        {
            // The overlay covers the primary screen only.
            var a = Drawing.Rectangle.Intersect(a0, screen);
            if (a.Width < 4 || a.Height < 4) continue;
            // An area another app's window lies over shows nothing.
            if (covers.Any(c => c.IntersectsWith(a))) { hidden++; continue; }
            var (found, lang) = await ReadAreaAsync(a, tuning, ct).ConfigureAwait(false);
            if (lang.Length == 0) noEngine = true;
            blocks.AddRange(found.Select(b => (b, SourceFor(t, lang))));
        }

        var texts = await TranslateBlocksAsync(blocks, t.TargetLanguage, null, ct).ConfigureAwait(false);
        var boxes = ToBoxes(blocks.Select(b => b.Block).ToList(), texts, screen);
        await RenderLiveAsync(boxes, t, ct).ConfigureAwait(false);
        // A pass that outlived Stop leaves Stop's "off" status in place.
        if (ct.IsCancellationRequested) return;

        string status = noEngine ? NoEngineText()
            : L($"画面翻訳中: {boxes.Count} 件", $"Screen translation on: {boxes.Count} blocks");
        if (hidden > 0)
            status += L($"（{hidden} 範囲は別ウィンドウに隠れています）", $" ({hidden} covered by another window)");
        SetStatus(status);
    }

    private Task RenderLiveAsync(IReadOnlyList<TranslatedBox> boxes, TranslationSettings t, CancellationToken ct)
        => _dispatcher.InvokeAsync(() =>
        {
            // A pass that outlived Stop (or a Stop/Start around a region pick) draws nothing.
            if (ct.IsCancellationRequested || _liveOverlay is null) return;
            _liveBoxes = boxes;
            _liveOverlay.ApplyAppearance(t.Opacity, t.FontSize, t.TextColor, t.MinFontSize);
            _liveOverlay.Render(boxes);
        }).Task;

    /// <summary>Pushes the appearance settings into the open overlays and redraws their boxes.</summary>
    public void ApplyAppearanceNow()
    {
        OnUi(() =>
        {
            var t = _settings();
            if (_liveOverlay is not null)
            {
                _liveOverlay.ApplyAppearance(t.Opacity, t.FontSize, t.TextColor, t.MinFontSize);
                _liveOverlay.Render(_liveBoxes);
            }
            if (_quickOverlay is not null && QuickActive && !ChatNoticeVisible && _quickBoxes.Count > 0)
            {
                _quickOverlay.ApplyAppearance(t.Opacity, t.FontSize, t.TextColor, t.MinFontSize);
                _quickOverlay.Render(_quickBoxes);
            }
        });
    }

    // ------------------------------------------------------------------ quick translate

    /// <summary>Translates one rectangle (native device pixels) onto the shared overlay; with
    /// repeat on it is read again every interval until DismissQuick.</summary>
    public async Task QuickTranslateAsync(int x, int y, int width, int height)
    {
        DismissQuick();
        var cts = new CancellationTokenSource();
        _quickCts = cts;
        var ct = cts.Token;
        QuickActive = true;
        var rect = new Drawing.Rectangle(x, y, width, height);
        string copied = "";
        try
        {
            // The selection window has only just closed; give the screen a frame to redraw.
            await Task.Delay(60, ct);
            while (true)
            {
                var t = _settings();
                try
                {
                    var (boxes, text) = await QuickPassAsync(rect, t, ct);
                    ct.ThrowIfCancellationRequested();
                    if (boxes.Count == 0)
                        ShowQuickNotice(L("この範囲では文字を読み取れませんでした。", "No text was read in that area."), rect, t);
                    else
                    {
                        _quickBoxes = boxes;
                        var o = QuickOverlay();
                        o.ApplyAppearance(t.Opacity, t.FontSize, t.TextColor, t.MinFontSize);
                        o.Render(boxes);
                    }
                    // Repeating passes copy only when the text changed.
                    if (t.QuickCopyToClipboard && text.Length > 0 && text != copied)
                    {
                        if (ClipboardText.TryWriteWithRetry(text, 10, 30)) copied = text;
                        else _log.Warn("Quick translate: clipboard write failed, error " + ClipboardText.LastError);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.Warn("Quick translate failed: " + ex.Message);
                    ShowQuickNotice(L("翻訳できませんでした: ", "Translation failed: ") + ex.Message, rect, t);
                }
                if (!t.QuickRepeat) break;
                await Task.Delay(Math.Max(t.IntervalMs, 50), ct);
            }
            var after = _settings();
            if (after.QuickAutoDismiss)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, after.QuickDismissSec)), ct);
                DismissQuick();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private async Task<(List<TranslatedBox> Boxes, string Text)> QuickPassAsync(Drawing.Rectangle rect,
        TranslationSettings t, CancellationToken ct)
    {
        var tuning = Tuning(t);
        var (blocks, lang) = await Task.Run(() => ReadAreaAsync(rect, tuning, ct), ct);
        if (lang.Length == 0) throw new InvalidOperationException(NoEngineText());
        var from = SourceFor(t, lang);
        var texts = await TranslateBlocksAsync(blocks.Select(b => (b, from)).ToList(), t.TargetLanguage, null, ct);
        var boxes = ToBoxes(blocks, texts, PrimaryBounds());
        return (boxes, string.Join(Environment.NewLine, texts.Where(s => !string.IsNullOrWhiteSpace(s))));
    }

    private void ShowQuickNotice(string text, Drawing.Rectangle rect, TranslationSettings t)
    {
        _quickBoxes = Array.Empty<TranslatedBox>();
        var o = QuickOverlay();
        o.ApplyNoticeAppearance(t.ChatNoticeOpacity, t.ChatNoticeFontSize, t.ChatNoticeTextColor, t.ChatNoticeMaxLines);
        var s = PrimaryBounds();
        o.RenderNotice(text, rect.X - s.X, rect.Y - s.Y, rect.Width, rect.Height, error: true);
    }

    /// <summary>Stops quick work (repeat, timers) and hides the shared overlay; also ends a chat
    /// notice.</summary>
    public void DismissQuick()
    {
        OnUi(() =>
        {
            _quickCts?.Cancel();
            _quickCts = null;
            QuickActive = false;
            ChatNoticeVisible = false;
            _quickBoxes = Array.Empty<TranslatedBox>();
            if (_quickOverlay is not null)
            {
                _quickOverlay.ClearBoxes();
                _quickOverlay.Hide();
            }
        });
    }

    public void CloseQuickOverlay()
    {
        OnUi(() =>
        {
            _quickOverlay?.Close();
            _quickOverlay = null;
        });
    }

    /// <summary>The shared overlay, created on first use and shown; call on the UI thread.</summary>
    private TranslateOverlayWindow QuickOverlay()
    {
        _quickOverlay ??= NewOverlay();
        if (!_quickOverlay.IsVisible) _quickOverlay.Show();
        // RenderNotice places the chip by the overlay's size, which a fresh window has only
        // after a layout pass.
        _quickOverlay.UpdateLayout();
        return _quickOverlay;
    }

    private static TranslateOverlayWindow NewOverlay()
    {
        var o = new TranslateOverlayWindow { ShowActivated = false };
        o.Show();
        return o;
    }

    // ------------------------------------------------------------------ chat translate

    /// <summary>
    /// Copies what the user typed in the focused chat box (Ctrl+A, Ctrl+C), translates it onto
    /// the clipboard, pastes it back with autoReplace (Ctrl+V), and shows it in a notice. Runs on
    /// the UI thread, where the hotkeys arrive.
    /// </summary>
    public async Task ChatTranslateAsync(bool autoReplace)
    {
        if (_chatBusy) return;
        _chatBusy = true;
        var t = _settings();
        var anchor = NoticeAnchor(t.ChatNoticePosition);
        try
        {
            // With the hotkey's Shift still down, the injected Ctrl+A / Ctrl+V would arrive as
            // Ctrl+Shift+A / Ctrl+Shift+V, the app's own capture and settings hotkeys.
            await WaitForModifiersUpAsync();
            uint seq = NativeMethods.GetClipboardSequenceNumber();
            SendCtrl('A');
            await Task.Delay(40);
            SendCtrl('C');
            string text = await ReadCopiedTextAsync(seq);
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowNotice(t, L("チャット欄の文字をコピーできませんでした。入力欄に文を打った状態で押してください。",
                    "Nothing was copied. Press it with your message typed in the chat box."), anchor, null, true);
                return;
            }

            string translated = (await _translator.TranslateAsync(new[] { text }, t.OutgoingSourceLanguage,
                t.OutgoingLanguage, CancellationToken.None, t.OutgoingEngine))[0];
            if (!ClipboardText.TryWriteWithRetry(translated, 10, 30))
            {
                ShowNotice(t, L("クリップボードに書き込めませんでした。", "Couldn't write to the clipboard.")
                    + $" ({ClipboardText.LastError})", anchor, null, true);
                return;
            }
            // The typed text is still selected, so the paste replaces it.
            if (autoReplace)
            {
                await Task.Delay(30);
                SendCtrl('V');
            }
            var mine = ShowNotice(t, translated, anchor, null, false);

            // The reading-back comes after the clipboard is set, so it never delays the paste.
            if (!t.ShowBackTranslation) return;
            try
            {
                // With an auto-detected source it is read back in the app's own language.
                string back = !string.IsNullOrWhiteSpace(t.OutgoingSourceLanguage) ? t.OutgoingSourceLanguage
                    : Lang == "en" ? "en" : "ja";
                string readBack = (await _translator.TranslateAsync(new[] { translated }, t.OutgoingLanguage, back,
                    CancellationToken.None, t.OutgoingEngine))[0];
                if (ChatNoticeVisible && _quickCts == mine && _quickOverlay is not null)
                    _quickOverlay.RenderNotice(translated, anchor.X, anchor.Y, anchor.W, anchor.H, sub: "↩ " + readBack);
            }
            catch (Exception ex) { _log.Warn("Chat back-translation failed: " + ex.Message); }
        }
        catch (Exception ex)
        {
            _log.Warn("Chat translate failed: " + ex.Message);
            ShowNotice(t, L("チャット翻訳に失敗しました: ", "Chat translation failed: ") + ex.Message, anchor, null, true);
        }
        finally { _chatBusy = false; }
    }

    /// <summary>Shows a sample notice with the current notice settings.</summary>
    public void PreviewChatNotice()
    {
        var t = _settings();
        OnUi(() => ShowNotice(t, "I'll be there in a minute.", NoticeAnchor(t.ChatNoticePosition),
            t.ShowBackTranslation ? "↩ " + L("すぐ行きます。", "I'm on my way.") : null, false));
    }

    /// <summary>Shows the notice on the shared overlay (in place of any quick result) and hides it
    /// after ChatNoticeDismissSec. Returns the token source that owns it.</summary>
    private CancellationTokenSource ShowNotice(TranslationSettings t, string text,
        (double X, double Y, double W, double H) a, string? sub, bool error)
    {
        DismissQuick();
        var cts = new CancellationTokenSource();
        _quickCts = cts;
        var o = QuickOverlay();
        o.ApplyNoticeAppearance(t.ChatNoticeOpacity, t.ChatNoticeFontSize, t.ChatNoticeTextColor, t.ChatNoticeMaxLines);
        o.RenderNotice(text, a.X, a.Y, a.W, a.H, error, sub);
        ChatNoticeVisible = true;
        _ = HideLaterAsync(t.ChatNoticeDismissSec, cts.Token);
        return cts;
    }

    private async Task HideLaterAsync(double seconds, CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds)), ct); }
        catch (OperationCanceledException) { return; }
        DismissQuick();
    }

    /// <summary>Where the notice goes, in physical pixels from the primary screen's top-left:
    /// RenderNotice centres the chip on this span and prefers just above it.</summary>
    private static (double X, double Y, double W, double H) NoticeAnchor(string position)
    {
        var s = PrimaryBounds();
        (double, double, double, double) top = (0, 0, s.Width, s.Height * 0.1);
        switch (position)
        {
            case "top": return top;
            case "bottom": return (0, s.Height * 0.88, s.Width, 0);
            case "cursor":
                return NativeMethods.GetCursorPos(out var p) ? (p.X - s.X, p.Y - s.Y - 8, 0, 8) : top;
        }
        // "auto": just above the line being typed on; a game that draws its own chat box has no
        // caret to find, so it goes to the top.
        var fg = NativeMethods.GetForegroundWindow();
        uint tid = NativeMethods.GetWindowThreadProcessId(fg, out _);
        var gi = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        if (fg == IntPtr.Zero || !NativeMethods.GetGUIThreadInfo(tid, ref gi) || gi.hwndCaret == IntPtr.Zero) return top;
        var c = new NativeMethods.POINT { X = gi.rcCaret.Left, Y = gi.rcCaret.Top };
        if (!NativeMethods.ClientToScreen(gi.hwndCaret, ref c)) return top;
        double h = Math.Max(1, gi.rcCaret.Bottom - gi.rcCaret.Top);
        // Centred over the input box the caret sits in.
        if (NativeMethods.GetWindowRect(gi.hwndCaret, out var box) && box.Right > box.Left)
            return (box.Left - s.X, c.Y - s.Y, box.Right - box.Left, h);
        return (c.X - s.X, c.Y - s.Y, 0, h);
    }

    private static async Task WaitForModifiersUpAsync()
    {
        int[] keys = { 0x10, 0x11, 0x12, 0x5B, 0x5C }; // Shift, Ctrl, Alt, left / right Win
        var until = DateTime.UtcNow.AddMilliseconds(1500);
        while (DateTime.UtcNow < until && keys.Any(k => (NativeMethods.GetAsyncKeyState(k) & 0x8000) != 0))
            await Task.Delay(15);
    }

    private static void SendCtrl(char key)
    {
        static NativeMethods.INPUT Key(ushort vk, bool up) => new()
        {
            type = NativeMethods.INPUT_KEYBOARD,
            u = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = vk, dwFlags = up ? NativeMethods.KEYEVENTF_KEYUP : 0 } },
        };
        var inputs = new[] { Key(VK_CONTROL, false), Key(key, false), Key(key, true), Key(VK_CONTROL, true) };
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
    }

    /// <summary>The text Ctrl+C put on the clipboard, or "" when the clipboard did not change in
    /// time (nothing selected, or a box that doesn't copy).</summary>
    private static async Task<string> ReadCopiedTextAsync(uint before)
    {
        var until = DateTime.UtcNow.AddMilliseconds(800);
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(25);
            if (NativeMethods.GetClipboardSequenceNumber() == before) continue;
            try
            {
                var text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch (Exception) { } // held open by the copying app; try again
        }
        return "";
    }

    // ------------------------------------------------------------------ shared pieces

    /// <summary>
    /// The target app's window origin in physical pixels: the first usable window of a process
    /// named like <paramref name="exe"/> ("name.exe"). False when none is running or visible.
    /// </summary>
    public static bool TryGetTargetWindowOrigin(string exe, out int x, out int y)
    {
        x = y = 0;
        var w = FindTargetWindow(exe);
        if (w is null) return false;
        x = (int)w.X;
        y = (int)w.Y;
        return true;
    }

    private static GameWindowInfo? FindTargetWindow(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        var name = exe.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        Process[] procs;
        try { procs = Process.GetProcessesByName(name); }
        catch { return null; }
        try
        {
            var tracker = new WindowTrackingService();
            foreach (var p in procs)
                if (tracker.ForPid(p.Id) is { Usable: true } w) return w;
            return null;
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }
    }

    /// <summary>Screen rectangles of other apps' windows above the target in the z-order.
    /// Click-through overlays, cloaked and own windows and the taskbar don't cover anything.</summary>
    private List<Drawing.Rectangle> CoveringRects(IntPtr target, int pid)
    {
        var list = new List<Drawing.Rectangle>();
        var h = NativeMethods.GetWindow(target, GW_HWNDPREV);
        for (int guard = 0; h != IntPtr.Zero && guard < 2000; guard++, h = NativeMethods.GetWindow(h, GW_HWNDPREV))
        {
            if (!NativeMethods.IsWindowVisible(h) || NativeMethods.IsIconic(h)) continue;
            lock (_own) if (_own.Contains(h)) continue;
            NativeMethods.GetWindowThreadProcessId(h, out uint owner);
            if ((int)owner == pid) continue;
            if ((NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TRANSPARENT) != 0) continue;
            if (NativeMethods.DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) continue;
            // The always-on-top taskbar overlaps a maximised window's invisible border.
            var cls = new System.Text.StringBuilder(32);
            NativeMethods.GetClassName(h, cls, cls.Capacity);
            if (cls.ToString() is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") continue;
            if (!NativeMethods.GetWindowRect(h, out var r) || r.Right <= r.Left || r.Bottom <= r.Top) continue;
            list.Add(Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
        }
        return list;
    }

    /// <summary>Captures one screen area, reads it and groups the lines; positions come back in
    /// screen pixels. The overlays are excluded from capture, so their own text is never read.</summary>
    private async Task<(List<LineBlock> Blocks, string Language)> ReadAreaAsync(Drawing.Rectangle a, OcrTuning tuning,
        CancellationToken ct)
    {
        using var bmp = new Drawing.Bitmap(a.Width, a.Height, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(a.X, a.Y, 0, 0, a.Size, Drawing.CopyPixelOperation.SourceCopy);
        var (lines, lang) = await _ocr.RecognizeAsync(bmp, tuning, ct).ConfigureAwait(false);
        var placed = lines.Select(l => l with { X = l.X + a.X, Y = l.Y + a.Y }).ToList();
        return (LineGrouping.Group(placed), lang);
    }

    /// <summary>Translates the block texts, each group of one source language in one call;
    /// texts translated before come from the cache.</summary>
    private async Task<string[]> TranslateBlocksAsync(List<(LineBlock Block, string From)> blocks, string to,
        string? engine, CancellationToken ct)
    {
        var result = new string[blocks.Count];
        string eng = engine ?? _settings().Engine;
        foreach (var group in Enumerable.Range(0, blocks.Count).GroupBy(i => blocks[i].From))
        {
            var need = new List<int>();
            lock (_cache)
                foreach (var i in group)
                {
                    if (_cache.TryGetValue(CacheKey(eng, group.Key, to, blocks[i].Block.Text), out var hit)) result[i] = hit;
                    else need.Add(i);
                }
            if (need.Count == 0) continue;
            var got = await _translator.TranslateAsync(need.Select(i => blocks[i].Block.Text).ToList(), group.Key, to, ct, engine)
                .ConfigureAwait(false);
            lock (_cache)
            {
                if (_cache.Count > 5000) _cache.Clear();
                for (int k = 0; k < need.Count; k++)
                {
                    result[need[k]] = got[k];
                    _cache[CacheKey(eng, group.Key, to, blocks[need[k]].Block.Text)] = got[k];
                }
            }
        }
        return result;
    }

    private static string CacheKey(string engine, string from, string to, string text) => $"{engine}\u0001{from}\u0001{to}\u0001{text}";

    private static List<TranslatedBox> ToBoxes(List<LineBlock> blocks, IReadOnlyList<string> texts, Drawing.Rectangle screen)
    {
        var boxes = new List<TranslatedBox>(blocks.Count);
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            if (string.IsNullOrWhiteSpace(texts[i])) continue;
            boxes.Add(new TranslatedBox(texts[i], b.X - screen.X, b.Y - screen.Y, b.Width, b.Height, b.LineCount));
        }
        return boxes;
    }

    private static OcrTuning Tuning(TranslationSettings t)
        => new(t.OcrScale, t.OcrEnhance, t.OcrAutoLanguage, t.AlwaysTryOtherOcrLanguages);

    /// <summary>The OCR language is also the source language; "Auto (profile)" lets the
    /// translator detect it.</summary>
    private static string SourceFor(TranslationSettings t, string ocrLanguage)
        => string.IsNullOrWhiteSpace(t.OcrLanguage) ? "" : ocrLanguage;

    private static string NoEngineText()
        => L("OCRが使えません。OCR言語パックを導入してください。", "OCR is unavailable. Install an OCR language pack.");

    private static Drawing.Rectangle PrimaryBounds()
        => System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new Drawing.Rectangle(0, 0, 1920, 1080);

    private void SetStatus(string status)
    {
        if (status == Status) return;
        Status = status;
        _dispatcher.InvokeAsync(() => StatusChanged?.Invoke());
    }

    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.Invoke(action);
    }
}
