/*
 * Builds a WPF audio mixer inside a host panel from snapshots taken from the audio service. It
 * shows an output-device row, an input-device row, an optional microphone-boost row and one row
 * per app session. A 500 ms timer calls Refresh. Refresh rebuilds every row when the set of
 * devices, boost range or session keys changes, and otherwise pushes current volume and mute state
 * into the existing rows. A 40 ms timer calls TickMeters, which reads peaks and feeds a decaying
 * level into each slider's meter. User changes go back through slider, button and picker handlers
 * to the service setters, and the _suppress flag keeps programmatic slider or picker changes from
 * being echoed back. Nothing runs until Start is called, and Stop or Dispose halts both timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;

namespace PelsaTo.App;

/// <summary>
/// オーディオミキサーの表示部 (Windows WASAPI セッション音量)。
///
/// 設計メモ:
///  - 行は「状態 (出力 / 入力デバイス / アプリセッション)」ごとに保持し、500ms の
///    ポールで音量・ミュートをスライダー/ボタンに反映する。
///  - メーターは UI Timer (40ms = 25fps) で描く。
/// </summary>
public sealed class AudioMixerView : IDisposable
{
    // テーマの Text / Muted / Accent に追従する色キー。
    private const string BrushText = "Text";
    private const string BrushMuted = "Muted";
    /// <summary>
    /// The accent key colours section headers and is also looked up for the system-sound icon
    /// colour.
    /// </summary>
    private const string BrushHead = "Accent";

    /// <summary>マイクブーストの 1 行。スライダーと連動テキストを持つ。</summary>
    private Slider _boostSlider;
    /// <summary>
    /// The boost slider and its dB text are null whenever no boost row exists. Rebuild resets both,
    /// and UpdateMicrophoneBoost checks for null before using them.
    /// </summary>
    private TextBlock _boostValue;

    /// <summary>
    /// デバイスプルダウンが開いている件数 (各 ComboBox で +1/-1)。複数枠が
    /// 並ぶので「全部閉じた」時に PickerClosed を出す。
    /// </summary>
    private int _pickersOpen;

    /// <summary>
    /// True while at least one device dropdown is counted as open. Refresh checks the same counter
    /// before deciding whether to rebuild.
    /// </summary>
    public bool IsPickerOpen => _pickersOpen > 0;
    /// <summary>
    /// Raised only from a DropDownClosed handler, when the open count falls back to zero. Rebuild
    /// setting the count to zero does not raise it.
    /// </summary>
    public event Action PickerClosed;

    /// <summary>TextBlock の文字色をテーマキーに結び付ける。</summary>
    private static TextBlock Themed(TextBlock tb, string key)
    {
        // A resource reference rather than a fixed brush, so the text colour follows later theme
        // resource changes.
        tb.SetResourceReference(TextBlock.ForegroundProperty, key);
        return tb;
    }

    private sealed class Row
    {
        /// <summary>
        /// AddRow derives Kind from Key: "render" and "capture" keep their own name, and every
        /// other key becomes "session". ApplyVolume, ApplyMute and TickMeters switch on this value.
        /// </summary>
        public string Key = "", Kind = "";   // Kind: render / capture / session
        public Slider Slider;
        public System.Windows.Controls.Button Mute;
        public TextBlock Pct;                // 行右端の数値表示
        /// <summary>
        /// Read by the mute button to decide the toggle and by TickMeters to zero the meter.
        /// SetMuteVisual overwrites it on every poll.
        /// </summary>
        public bool Muted;                   // 現在のミュート状態
        /// <summary>
        /// The last level passed to the meter, used as the starting point for the next tick's
        /// decay.
        /// </summary>
        public double Level;                 // 直近のメーター表示値 (減衰計算用)
    }
    /// <summary>
    /// Holds only volume rows, keyed by row key. The boost row is kept separately in _boostSlider
    /// and _boostValue.
    /// </summary>
    private readonly Dictionary<string, Row> _rows = new();

    // アプリの実行ファイルからアイコン画像を拾ってキャッシュ (null = 取れなかった印)。
    private readonly Dictionary<string, ImageSource> _iconCache = new();

    /// <summary>
    /// 行集合の署名。これが変わるまで行を作り直さないので、
    /// 展開中のプルダウンを閉じることにはならない。
    /// </summary>
    private string _membershipSig = " ";

    private readonly AudioMixerService _svc;
    private readonly Panel _host;
    private readonly bool _en;
    private readonly bool _showMicBoost;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _meterTimer;
    /// <summary>
    /// _suppress is set while code itself writes slider values or fills a picker, so the change
    /// handlers skip calling the service. _running makes Start idempotent.
    /// </summary>
    private bool _suppress, _running;
    /// <summary>
    /// Guards Refresh against re-entry while a refresh is already in progress.
    /// </summary>
    private bool _refreshing;

    /// <param name="showMicBoost">マイクブースト行を出すか。既定は false。</param>
    public AudioMixerView(AudioMixerService svc, Panel host, bool english, bool showMicBoost = false)
    {
        _svc = svc; _host = host; _en = english; _showMicBoost = showMicBoost;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Polls volume and mute state every 500 ms.
        _timer.Tick += (_, _) => Refresh();
        // メーターだけ速く。
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        // Meters redraw every 40 ms, independently of the slower poll.
        _meterTimer.Tick += (_, _) => TickMeters();
    }

    /// <summary>
    /// Returns the English text when the view was created with english = true, otherwise the
    /// Japanese text.
    /// </summary>
    private string L(string ja, string en) => _en ? en : ja;

    public void Start()
    {
        // A second Start without a Stop in between does nothing.
        if (_running) return;
        _running = true;
        // Refresh runs once immediately, so rows appear without waiting for the first 500 ms tick.
        Refresh();
        _timer.Start();
        _meterTimer.Start();
    }

    public void Stop()
    {
        // Stop leaves the rows in place. A later Start refreshes them straight away.
        _running = false;
        _timer.Stop();
        _meterTimer.Stop();
    }

    public void Dispose() => Stop();

    // ---------------- リフレッシュ ----------------

    private void Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            AudioSnapshot snap;
            // If the snapshot throws, this tick is skipped silently and the next tick tries again.
            try { snap = _svc.Snapshot(); }
            catch { return; }

            // 行集合の署名 (機材やセッションが現れた時だけ作り直す)。
            var sig = (snap.Render?.Id ?? "-") + "\x01" + (snap.Capture?.Id ?? "-") + "\x01"
                      + (_showMicBoost ? snap.MicrophoneBoost is { } mb
                            ? $"{mb.MinDb:0.###}/{mb.MaxDb:0.###}/{mb.StepDb:0.###}" : "-" : "-")
                      + "\x01" + string.Join(",", snap.Sessions.Select(s => s.Key));
            // The signature joins the render Id, the capture Id, the boost range (only when boost
            // is shown) and the session keys in order. A session appearing, disappearing or
            // changing order triggers a rebuild, but volume or mute changes do not.
            if (sig != _membershipSig)
            {
                // 作り直すと開いているプルダウンが消えてしまう。ユーザーが
                // 操作している最中はこの回は諦め、次の回まで待つ。
                if (_pickersOpen > 0) return;
                // Rebuild already fills the rows from this snapshot, so the method stores the
                // signature and returns without the per-row update below.
                Rebuild(snap);
                _membershipSig = sig;
                return;
            }

            // Update does nothing for keys that have no row, for example when the device row was
            // replaced by a "not found" note.
            if (snap.Render is { } r) Update("render", r.Volume, r.Muted);
            if (snap.Capture is { } c) Update("capture", c.Volume, c.Muted);
            // The boost level is updated only when the boost row is enabled. UpdateMicrophoneBoost
            // also returns if that row was never built.
            if (_showMicBoost && snap.MicrophoneBoost is { } boost) UpdateMicrophoneBoost(boost);
            foreach (var s in snap.Sessions) Update(s.Key, s.Volume, s.Muted);
        }
        finally { _refreshing = false; }
    }

    private void Update(string key, float vol, bool mute)
    {
        // A key with no row, such as a session that has no row yet, is ignored.
        if (!_rows.TryGetValue(key, out var row)) return;
        // While the user is dragging the slider or it has keyboard focus, the poll leaves the
        // value alone so it does not fight the user. Mute state is still updated below.
        if (!row.Slider.IsMouseCaptureWithin && !row.Slider.IsKeyboardFocusWithin)
        {
            // Converts the 0–1 scalar to a whole percent, for example 0.456 → 46.
            var pct = (int)Math.Round(vol * 100);
            // Differences under 1 % are ignored, so rounding noise does not rewrite the slider
            // every poll. The percent text changes only together with the slider.
            if (Math.Abs(row.Slider.Value - pct) >= 1)
            {
                // Without the suppress flag, ValueChanged would call ApplyVolume and send the
                // polled value straight back to the service.
                _suppress = true;
                row.Slider.Value = pct;
                _suppress = false;
                row.Pct.Text = pct + "%";
            }
        }
        SetMuteVisual(row, mute);
    }

    private void Rebuild(AudioSnapshot snap)
    {
        // Removes every child and row. The old pickers are gone, so their open count is reset to
        // zero.
        _host.Children.Clear();
        _rows.Clear();
        _boostSlider = null;
        _boostValue = null;
        _pickersOpen = 0;

        AddHeader(L("出力デバイス", "Output device"));
        AddDeviceRow("render", false, snap.Render,
            L("既定の出力デバイスが見つかりません。", "No default output device."));

        AddHeader(L("入力デバイス / マイク", "Input device / microphone"));
        AddDeviceRow("capture", true, snap.Capture,
            L("既定の入力デバイスが見つかりません。", "No default input device."));

        // The boost row needs an input device, the showMicBoost option and boost info in the
        // snapshot.
        if (snap.Capture is not null && _showMicBoost)
        {
            var boost = snap.MicrophoneBoost;
            if (boost != null)
            {
                AddMicrophoneBoostRow(boost);
                AddNote(L("上の音量とは別のハードウェア増幅です。上げすぎるとノイズや音割れが増える場合があります。",
                    "Hardware amplification on top of the volume above. Too much gain can add noise or distortion."));
            }
        }

        AddHeader(L("アプリ別音量", "App volumes"));
        // When there are no sessions, a note is shown instead of rows.
        if (snap.Sessions.Count == 0)
        {
            AddNote(L("音を出しているアプリはありません。", "No apps are playing audio."));
            return;
        }
        // The system session gets a drawn speaker icon. Other sessions get their executable's
        // icon, or none.
        foreach (var s in snap.Sessions)
            AddRow(s.Key, s.IsSystem ? L("システム音", "System sounds") : s.Name, s.Volume, s.Muted,
                   s.IsSystem ? SystemSoundIcon() : ResolveIcon(s.Key, s.Pid));
    }

    /// <summary>
    /// 出力 / 入力の行。名前列をデバイス選択のプルダウンにする。
    /// </summary>
    private void AddDeviceRow(string key, bool capture, AudioDeviceInfo dev, string missing)
    {
        // A missing device shows the supplied note and adds no row, so polls for that key are
        // ignored.
        if (dev == null) { AddNote(missing); return; }
        // The picker is null when the service lists no endpoints. AddRow then shows the device
        // name as plain text.
        var combo = BuildDevicePicker(capture, out var failureNote);
        AddRow(key, dev.Name, dev.Volume, dev.Muted, null, combo);
        // The failure note goes directly under the row and stays collapsed until a selection is
        // refused.
        if (failureNote != null) _host.Children.Add(failureNote);
    }

    /// <summary>
    /// 既定デバイス選択のプルダウン。失敗メッセージは表示用の
    /// <see cref="TextBlock"/> として返す (呼び出し側がパネルへ足す)。
    /// 選択失敗時は失敗表示を出し、プルダウンを現在の状態へ戻す。
    /// </summary>
    private ComboBox BuildDevicePicker(bool capture, out TextBlock failureNote)
    {
        failureNote = null;
        var endpoints = _svc.ListEndpoints(capture);
        // With no endpoints there is nothing to choose, so no picker and no failure note are
        // created.
        if (endpoints.Count == 0) return null;

        var combo = new ComboBox { Height = 24, Margin = new Thickness(0, 0, 8, 0),
                                   HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                   VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var failure = Themed(new TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 0, 4), Visibility = Visibility.Collapsed,
            Text = L("Windowsが既定のデバイスの変更を受け付けませんでした。",
                     "Windows refused the change of default device.") }, BrushMuted);

        // The initial fill selects the endpoint the service marks as default.
        FillPicker(combo, endpoints);
        // プルダウンを開いている間はポーラがリストを作り直さない。
        combo.DropDownOpened += (_, _) =>
        {
            // While the count is above zero, Refresh postpones any rebuild that would destroy this
            // open dropdown.
            _pickersOpen++;
            // 開いた時点で接続状態を取り直す (開いたまま放置しても古くならない)。
            var fresh = _svc.ListEndpoints(capture);
            // The list is refilled only when the count changes or an Id at some position differs,
            // compared case-insensitively. An identical list keeps the current items.
            if (fresh.Count > 0 && !SameEndpoints(combo, fresh)) FillPicker(combo, fresh);
        };
        combo.DropDownClosed += (_, _) =>
        {
            // The counter never goes below zero, even if close events outnumber open events.
            if (_pickersOpen > 0) _pickersOpen--;
            if (_pickersOpen == 0) PickerClosed?.Invoke();
        };
        combo.SelectionChanged += (_, _) =>
        {
            // Selections made by FillPicker run with _suppress set and are ignored here.
            if (_suppress) return;
            if (combo.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            var ok = _svc.SetDefaultEndpoint(id, capture);
            // The failure note stays visible until a later selection succeeds.
            failure.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
            // On failure the list is re-read and refilled, so the selection jumps back to the
            // endpoint that is still default.
            if (!ok)
            {
                // 「変わった」ように見せないため、現在の既定へ戻す。
                FillPicker(combo, _svc.ListEndpoints(capture));
            }
        };
        failureNote = failure;
        return combo;
    }

    private void FillPicker(ComboBox combo, List<AudioMixerService.AudioEndpointChoice> list)
    {
        // Clearing the items and setting SelectedItem both raise SelectionChanged. The flag stops
        // those events from calling SetDefaultEndpoint.
        _suppress = true;
        try
        {
            combo.Items.Clear();
            foreach (var ep in list)
            {
                var item = new ComboBoxItem { Content = ep.Name, Tag = ep.Id, ToolTip = ep.FullName };
                combo.Items.Add(item);
                // If more than one entry is marked default, the last one ends up selected.
                if (ep.IsDefault) combo.SelectedItem = item;
            }
            // When nothing is marked default, the first entry is only shown as selected. No
            // default change is sent, because _suppress is set.
            if (combo.SelectedItem == null && combo.Items.Count > 0) combo.SelectedIndex = 0;
            // The closed combo shows the selected endpoint's full name as its tooltip.
            combo.ToolTip = (combo.SelectedItem as ComboBoxItem)?.ToolTip;
        }
        finally { _suppress = false; }
    }

    private static bool SameEndpoints(ComboBox combo,
        List<AudioMixerService.AudioEndpointChoice> list)
    {
        // Lists of equal length but in a different order count as different.
        if (combo.Items.Count != list.Count) return false;
        for (var i = 0; i < list.Count; i++)
        {
            if (combo.Items[i] is not ComboBoxItem { Tag: string id }
                || !string.Equals(id, list[i].Id, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>システム音行の先頭アイコン (壊れた絵文字フォントに依らない線画スピーカー)。</summary>
    private ImageSource SystemSoundIcon() =>
        PelsaTo.App.Helpers.GlyphIcons.SystemSound(
            System.Windows.Application.Current?.TryFindResource(BrushHead)
                as System.Windows.Media.SolidColorBrush is { } accent
                ? accent.Color
                : System.Windows.Media.Color.FromRgb(169, 222, 1));

    /// <summary>
    /// セッションの行頭に出す実行ファイルのアイコン。PID から実行ファイルの
    /// パスを解決し、ファイルに同梱のアイコンを取り出す。取れなければ null
    /// (=行に余計な余白を作らない)。
    /// </summary>
    private ImageSource ResolveIcon(string key, int pid)
    {
        // The cache is keyed by session key, not PID, and stores null results too, so a failed
        // lookup is not retried.
        if (_iconCache.TryGetValue(key, out var cached)) return cached;
        ImageSource src = null;
        try
        {
            // Gets the executable path for the session's PID through NativeMethods.ProcessExePath.
            var path = NativeMethods.ProcessExePath(pid);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // The GDI icon is disposed at the end of this scope, after it has been copied into
                // a WPF bitmap. Freeze makes that bitmap immutable.
                using var icon = Icon.ExtractAssociatedIcon(path);
                if (icon != null)
                {
                    src = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                }
            }
        }
        catch { /* アクセス不可・消失はアイコンなしで扱う。 */ }
        // Caching null means a session without an icon skips the native lookup on later rebuilds.
        _iconCache[key] = src; // null も記録して二度目は引かない。
        return src;
    }

    private void AddHeader(string text)
    {
        // Bold header in the accent colour, with extra space above to separate sections.
        _host.Children.Add(Themed(new TextBlock
        {
            Text = text, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 4)
        }, BrushHead));
    }

    private void AddNote(string text)
    {
        _host.Children.Add(Themed(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 2)
        }, BrushMuted));
    }

    /// <summary>
    /// 名前 / スライダー / ミュートボタン / 数値 を横一列に並べる 1 行。
    /// <paramref name="icon"/> に画像を渡すと名前列の先頭に画像を置く。
    /// <paramref name="nameContent"/> に要素を渡すと名前列の
    /// 内容を差し替える (出力 / 入力の行=デバイス選択プルダウン。
    /// null なら見出し用の文字列 <paramref name="name"/> を出す)。
    /// </summary>
    private void AddRow(string key, string name, float vol, bool mute,
                        ImageSource icon = null, UIElement nameContent = null)
    {
        // A duplicate key is ignored, so the first row with that key wins.
        if (_rows.ContainsKey(key)) return;
        // Example: a volume of 0.734 starts the slider and the text at 73.
        var pct = (int)Math.Round(vol * 100);

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        // Columns: the name takes the remaining width, then the slider (150), the mute button (40)
        // and the percent text (44).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });

        UIElement nameEl;
        // When a picker is supplied, it replaces the whole name column, and the icon and name
        // arguments are not used.
        if (nameContent != null)
        {
            nameEl = nameContent;
        }
        else
        {
            var namePanel = new StackPanel { Orientation = Orientation.Horizontal,
                                             Margin = new Thickness(0, 0, 8, 0) };
            // Without an icon, the name text starts at the left edge, with no empty image slot.
            if (icon != null)
                namePanel.Children.Add(new System.Windows.Controls.Image
                {
                    Source = icon, Width = 18, Height = 18,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0), SnapsToDevicePixels = true
                });
            namePanel.Children.Add(Themed(new TextBlock
            {
                Text = name, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name
            }, BrushText));
            nameEl = namePanel;
        }
        Grid.SetColumn(nameEl, 0);

        var slider = new Slider { Minimum = 0, Maximum = 100, Value = pct,
                                  VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                  IsSnapToTickEnabled = false, SmallChange = 2, LargeChange = 10 };
        // 音量バーのメータースタイル (リソースにあれば)。
        if (MeterSliderStyle != null) slider.Style = MeterSliderStyle;
        // マウスホイールはコンテナへバブルさせず、スライダー上では音量を 5% ずつ動かす。
        slider.PreviewMouseWheel += (_, e) =>
        {
            // Every wheel event moves 5 points, whatever the size of Delta. For example 98 plus
            // one step up is clamped to 100.
            double nv = slider.Value + (e.Delta > 0 ? 5 : -5);   // ホイールを倒した分の %
            // Setting Value fires ValueChanged, so wheel changes reach the service like drags do.
            // Handled stops the surrounding container from scrolling.
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, nv));
            e.Handled = true;
        };
        Grid.SetColumn(slider, 1);

        // The emoji font is set so the speaker glyphs set by SetMuteVisual render.
        var mb = new System.Windows.Controls.Button { Padding = new Thickness(4, 2, 4, 2),
                              Margin = new Thickness(6, 0, 0, 0),
                              VerticalAlignment = System.Windows.VerticalAlignment.Center,
                              FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji") };
        Grid.SetColumn(mb, 2);

        var pctText = Themed(new TextBlock
        {
            Text = pct + "%", VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(4, 0, 0, 0)
        }, BrushMuted);
        Grid.SetColumn(pctText, 3);

        // Kind is derived from the key, as described on the Row field.
        var row = new Row { Key = key, Kind = key is "render" or "capture" ? key : "session",
                            Slider = slider, Mute = mb, Pct = pctText, Muted = mute };

        slider.ValueChanged += (_, _) =>
        {
            if (_suppress) return;
            // Converts percent back to a scalar, for example 73 → 0.73, before sending it.
            var v = (float)(slider.Value / 100.0);
            pctText.Text = (int)Math.Round(slider.Value) + "%";
            ApplyVolume(row, v);
        };
        mb.Click += (_, _) =>
        {
            // The toggle is based on the last known state, which the poll keeps in sync. The
            // visual changes at once rather than waiting for the next poll.
            var m = !row.Muted;
            ApplyMute(row, m);
            SetMuteVisual(row, m);
        };
        // Sets the initial icon, tooltip and opacity from the snapshot state.
        SetMuteVisual(row, mute);

        grid.Children.Add(nameEl);
        grid.Children.Add(slider);
        grid.Children.Add(mb);
        grid.Children.Add(pctText);
        _host.Children.Add(grid);
        // The row is registered only after it is in the panel, so Update and TickMeters see
        // complete rows.
        _rows[key] = row;
    }

    /// <summary>マイクブーストの行 (スライダー + ↺ 最小値に戻す + 値 dB)。</summary>
    private void AddMicrophoneBoostRow(MicrophoneBoostInfo boost)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        // The last column is wider than in volume rows to fit text such as "+10 dB".
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

        var name = Themed(new TextBlock
        {
            Text = L("マイクブースト", "Microphone boost"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = L("ドライバが公開する追加のハードウェアゲイン", "Additional hardware gain exposed by the driver"),
            Margin = new Thickness(0, 0, 8, 0)
        }, BrushText);
        Grid.SetColumn(name, 0);

        // A step of zero or less falls back to 1 dB, which keeps tick snapping and wheel steps
        // usable.
        var step = boost.StepDb > 0 ? boost.StepDb : 1f;
        // The starting value is clamped into the driver's range. For example, a level of 40 with a
        // maximum of 30 starts the slider at 30.
        var slider = new Slider
        {
            Minimum = boost.MinDb, Maximum = boost.MaxDb,
            Value = Math.Clamp(boost.LevelDb, boost.MinDb, boost.MaxDb),
            TickFrequency = step, IsSnapToTickEnabled = true,
            SmallChange = step, LargeChange = Math.Max(5, step),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // 音量のスライダーと同じ挙動にする (ホイールは dB で動かす)。
        slider.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel event moves one dB step, and the result is clamped to the range.
            var nv = slider.Value + (e.Delta > 0 ? step : -step);
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, nv));
            e.Handled = true;
        };
        Grid.SetColumn(slider, 1);

        var reset = new System.Windows.Controls.Button
        {
            Content = "↺", ToolTip = L("最小値へ戻す (" + FormatDb(boost.MinDb) + ")",
                                       "Reset to minimum (" + FormatDb(boost.MinDb) + ")"),
            Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(reset, 2);

        var value = Themed(new TextBlock
        {
            Text = FormatDb(boost.LevelDb), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(4, 0, 0, 0)
        }, BrushMuted);
        Grid.SetColumn(value, 3);

        // The slider value is already in dB, so it is sent to the service unchanged.
        slider.ValueChanged += (_, _) =>
        {
            if (_suppress) return;
            var v = (float)slider.Value;
            value.Text = FormatDb(v);
            _svc.SetMicrophoneBoost(v);
        };
        reset.Click += (_, _) =>
        {
            // The service is set first. The slider is then moved under _suppress so ValueChanged
            // does not send the same value a second time.
            _svc.SetMicrophoneBoost(boost.MinDb);
            _suppress = true;
            slider.Value = boost.MinDb;
            _suppress = false;
            value.Text = FormatDb(boost.MinDb);
        };

        grid.Children.Add(name);
        grid.Children.Add(slider);
        grid.Children.Add(reset);
        grid.Children.Add(value);
        _host.Children.Add(grid);
        // Stored so UpdateMicrophoneBoost can sync this row on later polls.
        _boostSlider = slider;
        _boostValue = value;
    }

    private void UpdateMicrophoneBoost(MicrophoneBoostInfo boost)
    {
        var slider = _boostSlider;
        // Skipped when there is no boost row, or while the user is dragging or focused on the
        // slider.
        if (slider == null || _boostValue == null
            || slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin) return;
        // The tolerance is the larger of 0.05 dB and a quarter step. For example, a 10 dB step
        // ignores differences under 2.5 dB.
        if (Math.Abs(slider.Value - boost.LevelDb) < Math.Max(0.05, boost.StepDb / 4d)) return;
        _suppress = true;
        slider.Value = Math.Clamp(boost.LevelDb, boost.MinDb, boost.MaxDb);
        _suppress = false;
        // The text shows the reported level even when the slider had to clamp it.
        _boostValue.Text = FormatDb(boost.LevelDb);
    }

    /// <summary>dB 値の表示 (0 は符号を付けない、整数なら小数を出さない)。</summary>
    private static string FormatDb(float db)
    {
        // Values within 0.01 of zero become exactly 0, so the result is "+0 dB" rather than a tiny
        // signed number.
        if (Math.Abs(db) < 0.01f) db = 0;
        // Near-integers print without decimals, for example 12.004 → "+12 dB". Other values keep
        // up to two decimals, for example -3.5 → "-3.5 dB".
        var core = Math.Abs(db - MathF.Round(db)) < 0.01f
            ? MathF.Round(db).ToString("0")
            : db.ToString("0.##");
        // Zero and positive values get an explicit "+". Negative values already carry their sign
        // from the formatting.
        return (db >= 0 ? "+" : "") + core + " dB";
    }

    // 音量バーのメータースタイル (リソース MixerSlider)。
    // null なら既定の Slider 見た目。
    private static readonly System.Windows.Style MeterSliderStyle =
        System.Windows.Application.Current?.TryFindResource("MixerSlider") as System.Windows.Style;

    // ---------------- メーター ----------------

    /// <summary>
    /// メーターを描く。直近のピークに音量とミュート状態を掛けた値を
    /// スライダーのメーターへ渡す。
    /// </summary>
    private void TickMeters()
    {
        foreach (var row in _rows.Values)
        {
            // Each row asks the service for its own peak on every tick: device peaks for render
            // and capture, and a per-key peak for sessions.
            var peak = row.Kind switch
            {
                "render" => _svc.GetRenderPeak(),
                "capture" => _svc.GetCapturePeak(),
                _ => _svc.GetSessionPeak(row.Key)
            };
            // The meter is scaled by the slider position, and muted rows target zero.
            var vol = row.Muted ? 0 : Math.Clamp(row.Slider.Value / 100.0, 0, 1);
            // The square root lifts quiet peaks. For example, a peak of 0.25 at 80 % volume gives
            // 0.5 × 0.8 = 0.4.
            var target = Math.Sqrt(Math.Clamp(peak, 0f, 1f)) * vol;
            // 上昇は即時、下降は 0.82 倍ずつ減衰させる。
            var level = target >= row.Level ? target : row.Level * 0.82;
            // Falling from 0.4 to silence takes 22 ticks (about 0.9 s) before the level drops
            // below 0.006 and snaps to 0.
            if (level < 0.006) level = 0;
            // Rows that are and were at zero are skipped, so idle meters are not redrawn.
            if (level == 0 && row.Level == 0) continue;   // 止まっている行は触らない
            row.Level = level;
            // The new level is passed to MixerSlider.SetLevel for this slider.
            MixerSlider.SetLevel(row.Slider, level);
        }
    }

    private void ApplyVolume(Row row, float v)
    {
        // Device rows use the device setters. Any other kind sends the session key.
        switch (row.Kind)
        {
            case "render": _svc.SetRenderVolume(v); break;
            case "capture": _svc.SetCaptureVolume(v); break;
            default: _svc.SetSessionVolume(row.Key, v); break;
        }
    }

    private void ApplyMute(Row row, bool m)
    {
        // Same dispatch as ApplyVolume, but for mute.
        switch (row.Kind)
        {
            case "render": _svc.SetRenderMute(m); break;
            case "capture": _svc.SetCaptureMute(m); break;
            default: _svc.SetSessionMute(row.Key, m); break;
        }
    }

    private void SetMuteVisual(Row row, bool mute)
    {
        // The stored state is updated here as well, so the next button click toggles from what was
        // last shown.
        row.Muted = mute;
        row.Mute.Content = mute ? "🔇" : "🔊";
        row.Mute.ToolTip = mute ? L("ミュート解除", "Unmute") : L("ミュート", "Mute");
        // A muted row's slider is dimmed to half opacity.
        row.Slider.Opacity = mute ? 0.5 : 1;
    }
}
