/*
 * A WPF window, built entirely in code, loads a recording's frames into memory as JPEG byte arrays
 * and shows them one at a time. The user scrubs with a slider, marks an in/out range, plays that
 * range back, and exports it as AVI or animated GIF. Setting `_seek.Value` is how both scrubbing
 * and playback change the picture, because the slider's ValueChanged handler calls ShowFrame.
 * `_inPoint` and `_outPoint` are frame indices that UpdateInOut turns into a label and a highlight
 * bar. Each export copies the frames, range and rates into locals, hands them to `_app.Recording`
 * on a worker task, and posts the result back through the Dispatcher.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;
using MediaStretch = System.Windows.Media.Stretch;

namespace PelsaTo.App;

/// <summary>
/// Recorded loops → GIF or video, with a trim range. The slider holds the whole recording;
/// "Set in" / "Set out" mark the range that gets exported.
/// </summary>
public sealed class VideoEditorWindow : Window
{
    private readonly App _app;
    private readonly string _defaultDir;

    /// <summary>
    /// Each entry is one whole JPEG image from the AVI. Only LoadAvi assigns a new list and nothing
    /// here edits it in place, so an export can hand this reference to a background task.
    /// </summary>
    private List<byte[]> _frames = new();
    private int _sourceFps = 12;     // frame rate of the loaded recording; GIF export uses its own FPS
    /// <summary>
    /// Both points are indices into `_frames`. After a load they are 0 and Count-1, and the Set in
    /// / Set out handlers keep in &lt;= out.
    /// </summary>
    private int _inPoint;            // first kept frame
    private int _outPoint;           // last kept frame
    /// <summary>
    /// Stays null until a load succeeds. Both exports return early while it is empty, and its
    /// folder is the fallback output directory.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Shared by SaveVideo and Export, so while either one runs, neither button starts a second
    /// job.
    /// </summary>
    private bool _busy;

    private readonly Image _preview;
    private readonly Slider _seek;
    private readonly TextBlock _fileLabel, _frameLabel, _inOutLabel, _status;
    private readonly ComboBox _gifFps, _gifWidth;
    private readonly Button _btnIn, _btnOut, _btnClearRange, _btnExport, _btnSaveVideo, _btnOpenFolder;

    /// <summary>
    /// Insets the track background by half the thumb width. UpdateMarkers hard-codes the matching 6
    /// (one side) and 12 (both sides).
    /// </summary>
    private const double ThumbHalf = 6;

    private readonly Grid _timeline = new() { Height = 22 };     // selection overlay behind the slider
    private readonly Border _trackBg = new()
    {
        Height = 6, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(ThumbHalf, 0, ThumbHalf, 0),
    };
    private readonly Border _selBar = new()     // highlight of the chosen range
    {
        Height = 6, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false,
    };
    private readonly Button _btnPlay = new() { Width = 40, IsEnabled = false };
    /// <summary>
    /// Its interval is set from the source frame rate each time playback starts in TogglePlay.
    /// </summary>
    private readonly DispatcherTimer _playTimer = new();
    private bool _playing;

    public VideoEditorWindow(App app, string defaultDir)
    {
        _app        = app;
        _defaultDir = defaultDir;

        // The language is read once here, so these captions stay as built. L(), by contrast,
        // checks Loc.Lang on every call.
        var en = Loc.Lang == "en";
        Title = en ? "Video editor" : "動画編集";

        _preview = new Image { Stretch = MediaStretch.Uniform };

        // Stays disabled with Maximum 0 until LoadAvi sets the range to the frame count.
        _seek = new Slider { Minimum = 0, Maximum = 0, IsEnabled = false };

        _btnIn  = new Button { Content = en ? "Set in"  : "ここを開始" };
        _btnOut = new Button { Content = en ? "Set out" : "ここを終了" };
        _btnClearRange = new Button { Content = en ? "Clear range" : "範囲をクリア" };
        _fileLabel  = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        _frameLabel = new TextBlock();
        _inOutLabel = new TextBlock();

        _gifFps   = new ComboBox { Width = 70 };
        _gifWidth = new ComboBox { Width = 90 };

        _btnExport    = new Button { Content = en ? "Export GIF"   : "GIFを書き出し", IsEnabled = false };
        _btnSaveVideo = new Button { Content = en ? "Save video"   : "動画として保存", IsEnabled = false };
        _btnOpenFolder = new Button { Content = en ? "Open folder" : "フォルダを開く" };

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // ---- Layout / look ----
        Width = 760; Height = 600; MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference, unlike a static lookup, follows later changes to the "Bg" brush;
        // the other controls use the same pattern.
        SetResourceReference(BackgroundProperty, "Bg");

        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // open / folder
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // preview
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // timeline
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // in/out
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // output
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // status

        // Open-a-file row
        var btnOpen = new Button { Content = en ? "Open…" : "開く…", Padding = new Thickness(12, 5, 12, 5) };
        btnOpen.Click += (_, _) => OpenFile();
        var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(btnOpen, Dock.Left);
        _btnOpenFolder.Padding = new Thickness(12, 5, 12, 5);
        _btnOpenFolder.Click += (_, _) => OpenOutputFolder();
        DockPanel.SetDock(_btnOpenFolder, Dock.Right);
        _fileLabel.VerticalAlignment = VerticalAlignment.Center;
        _fileLabel.Margin = new Thickness(10, 0, 10, 0);
        _fileLabel.SetResourceReference(ForegroundProperty, "Muted");
        _fileLabel.Text = en ? "(no file)" : "(ファイル未選択)";
        topBar.Children.Add(btnOpen);
        topBar.Children.Add(_btnOpenFolder);
        topBar.Children.Add(_fileLabel);
        Grid.SetRow(topBar, 0);
        root.Children.Add(topBar);

        // Preview — click to play/pause the selected range
        var previewBox = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4), Cursor = Cursors.Hand, Child = _preview,
        };
        previewBox.SetResourceReference(BackgroundProperty, "Panel");
        previewBox.SetResourceReference(BorderBrushProperty, "Edge");
        previewBox.MouseLeftButtonUp += (_, _) => TogglePlay();
        Grid.SetRow(previewBox, 1);
        root.Children.Add(previewBox);

        // Timeline with the selected range drawn behind the slider
        _trackBg.SetResourceReference(Border.BackgroundProperty, "EdgeSoft");
        _selBar.SetResourceReference(Border.BackgroundProperty, "Accent");
        _seek.VerticalAlignment = VerticalAlignment.Center;
        // The cast truncates, so a dragged value such as 3.7 shows frame 3.
        _seek.ValueChanged += (_, _) => ShowFrame((int)_seek.Value);
        // The custom style is applied only when the application defines it; otherwise the default
        // slider look stays.
        if (Application.Current?.TryFindResource("TrimSlider") is Style trimStyle) _seek.Style = trimStyle;
        // All three share one grid cell and stack in this order, so the slider draws on top of the
        // highlight, which draws on top of the track.
        _timeline.Children.Add(_trackBg);
        _timeline.Children.Add(_selBar);
        _timeline.Children.Add(_seek);
        // The highlight's pixel position depends on ActualWidth, so it is recomputed whenever the
        // timeline is resized.
        _timeline.SizeChanged += (_, _) => UpdateMarkers();
        var transport = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        _btnPlay.Content = "▶"; _btnPlay.Padding = new Thickness(2);
        _btnPlay.ToolTip = en ? "Play / pause the selected range (or click the preview)" : "選んだ範囲を再生 / 一時停止（プレビュークリックでも可）";
        _btnPlay.Click += (_, _) => TogglePlay();
        DockPanel.SetDock(_btnPlay, Dock.Left);
        _frameLabel.SetResourceReference(ForegroundProperty, "Text");
        _frameLabel.VerticalAlignment = VerticalAlignment.Center;
        _frameLabel.Margin = new Thickness(12, 0, 0, 0);
        _frameLabel.Width = 185;                             // fixed so the slider doesn't shift as digits change
        _frameLabel.TextAlignment = TextAlignment.Center;
        DockPanel.SetDock(_frameLabel, Dock.Right);
        _timeline.Margin = new Thickness(8, 0, 0, 0);
        transport.Children.Add(_btnPlay);
        transport.Children.Add(_frameLabel);
        transport.Children.Add(_timeline);
        Grid.SetRow(transport, 2);
        root.Children.Add(transport);
        _playTimer.Tick += (_, _) => AdvancePlay();

        _btnClearRange.Padding = _btnOut.Padding = _btnIn.Padding = new Thickness(10, 4, 10, 4);
        // Takes the frame under the slider as the new start and drags the end along if needed.
        // Example: with range 0–10 and the slider at 15, both points become 15.
        _btnIn.Click += (_, _) => { _inPoint = (int)_seek.Value; if (_outPoint < _inPoint) _outPoint = _inPoint; UpdateInOut(); };
        // Mirror of Set in: a new end before the start pulls the start back to it, so the range
        // never inverts.
        _btnOut.Click += (_, _) => { _outPoint = (int)_seek.Value; if (_inPoint > _outPoint) _inPoint = _outPoint; UpdateInOut(); };
        var markerButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(48, 8, 0, 0) };
        markerButtons.Children.Add(_btnIn);
        _btnOut.Margin = new Thickness(8, 0, 0, 0);
        markerButtons.Children.Add(_btnOut);
        _btnClearRange.Margin = new Thickness(16, 0, 0, 0);
        _btnClearRange.ToolTip = en ? "Select the whole recording again" : "切り抜きを解除して全体に戻します";
        // Does nothing with no recording loaded; otherwise restores the full 0..Count-1 range.
        _btnClearRange.Click += (_, _) => { if (_frames.Count == 0) return; _inPoint = 0; _outPoint = _frames.Count - 1; UpdateInOut(); };
        markerButtons.Children.Add(_btnClearRange);
        _inOutLabel.SetResourceReference(ForegroundProperty, "Text");
        _inOutLabel.VerticalAlignment = VerticalAlignment.Center;
        _inOutLabel.Margin = new Thickness(14, 0, 0, 0);
        markerButtons.Children.Add(_inOutLabel);
        Grid.SetRow(markerButtons, 3);
        root.Children.Add(markerButtons);

        // Output — two rows: video (AVI) and animated GIF
        _btnExport.Padding = _btnSaveVideo.Padding = new Thickness(12, 5, 12, 5);
        _btnExport.ToolTip    = en ? "Export the trimmed range as an animated GIF" : "切り抜いた範囲をアニメGIFとして書き出し";
        _btnExport.Click      += (_, _) => Export();
        _btnSaveVideo.ToolTip = en ? "Save the trimmed range as a video (AVI, video only)" : "切り抜いた範囲を動画（AVI・映像のみ）として保存";
        _btnSaveVideo.Click   += (_, _) => SaveVideo();

        foreach (var fps in new[] { 6, 8, 10, 12, 15 })
            _gifFps.Items.Add(new ComboBoxItem { Content = fps.ToString(), Tag = fps });
        // Index 2 selects 10 fps, the same value Export falls back to when nothing is selected.
        _gifFps.SelectedIndex = 2;
        _gifFps.ToolTip = en ? "GIF playback frame rate (frames per second)" : "GIFの再生フレームレート（1秒あたりのコマ数）";
        foreach (var w in new[] { 320, 480, 640, 800 })
            _gifWidth.Items.Add(new ComboBoxItem { Content = w.ToString(), Tag = w });
        // Index 2 selects 640, the same width Export falls back to.
        _gifWidth.SelectedIndex = 2;
        _gifWidth.ToolTip = en ? "Maximum GIF width in pixels (height keeps aspect)" : "GIFの最大幅（px）。高さはアスペクト比を維持";

        var saveRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        saveRow.Children.Add(FormatTag(en ? "Video" : "動画", en ? "AVI" : "AVI"));
        saveRow.Children.Add(_btnSaveVideo);
        var gifRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        gifRow.Children.Add(FormatTag("GIF", en ? "animated" : "アニメーション"));
        gifRow.Children.Add(FieldTag(en ? "FPS:" : "フレームレート:", 0));
        gifRow.Children.Add(_gifFps);
        gifRow.Children.Add(FieldTag(en ? "Width:" : "幅(px):", 16));
        gifRow.Children.Add(_gifWidth);
        _btnExport.Margin = new Thickness(16, 0, 0, 0);
        gifRow.Children.Add(_btnExport);
        var panel = new StackPanel();
        panel.Children.Add(Heading(en ? "Export the trimmed range" : "切り抜いた範囲を書き出す"));
        panel.Children.Add(saveRow);
        panel.Children.Add(gifRow);
        var exportBox = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 10),
            Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(1),
            Child = panel,
        };
        exportBox.SetResourceReference(BackgroundProperty, "Panel");
        exportBox.SetResourceReference(BorderBrushProperty, "Edge");
        Grid.SetRow(exportBox, 4);
        root.Children.Add(exportBox);

        _status.Margin = new Thickness(0, 8, 0, 0);
        _status.SetResourceReference(ForegroundProperty, "Muted");
        Grid.SetRow(_status, 5);
        root.Children.Add(_status);

        Content = root;
        // Stops the timer when the window closes, so ticks do not keep changing the slider
        // afterwards.
        Closed += (_, _) => _playTimer.Stop();
    }

    /// <summary>
    /// The Japanese text comes first and the English second; Loc.Lang is checked at each call.
    /// </summary>
    private string L(string ja, string en) => Loc.Lang == "en" ? en : ja;

    private static TextBlock Heading(string text)
    {
        var t = new TextBlock { Text = text, FontWeight = FontWeights.Bold };
        t.SetResourceReference(ForegroundProperty, "Accent");
        return t;
    }

    /// <summary>
    /// The fixed width of 132 makes the controls after the tag start at the same x in both the
    /// video row and the GIF row.
    /// </summary>
    private static StackPanel FormatTag(string name, string kind)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Width = 132, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var n = new TextBlock { Text = name, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        n.SetResourceReference(ForegroundProperty, "Text");
        var k = new TextBlock { Text = " (" + kind + ")", VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 11 };
        k.SetResourceReference(ForegroundProperty, "Muted");
        row.Children.Add(n);
        row.Children.Add(k);
        return row;
    }

    /// <summary>
    /// `left` sets the gap before the label: 0 for the first field in a row, 16 for later ones.
    /// </summary>
    private static TextBlock FieldTag(string text, double left)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(left, 0, 6, 0) };
        t.SetResourceReference(ForegroundProperty, "Text");
        return t;
    }

    // ---- File ----
    private void OpenFile()
    {
        // Uses the WinForms dialog and starts in the default folder, or in the user's Videos
        // folder when that folder does not exist.
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "PELSATO recording (*.avi)|*.avi|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(_defaultDir) ? _defaultDir :
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        LoadAvi(dlg.FileName);
    }

    /// <summary>
    /// All frames are read before any field changes, so a file with no readable frames only sets
    /// the status text and the previous recording stays loaded. Any exception is shown as the
    /// status message.
    /// </summary>
    private void LoadAvi(string path)
    {
        try
        {
            var jpegs = AviMjpegReader.ReadFrames(path);
            if (jpegs.Count == 0)
            {
                _status.Text = L("フレームを読み込めませんでした（対応形式はPELSATOの.avi）。", "Could not read frames (only PELSATO .avi is supported).");
                return;
            }
            _frames = jpegs;
            _sourceFps = AviMjpegReader.ReadFps(path);
            _path = path;
            _inPoint = 0;
            _outPoint = jpegs.Count - 1;

            // Maximum is set before Value so 0..Count-1 is accepted. Setting Value to 0 raises
            // ValueChanged only if the value moved, which is why ShowFrame(0) is called explicitly
            // below.
            _seek.Maximum = jpegs.Count - 1;
            _seek.IsEnabled = true;
            _seek.Value = 0;
            _fileLabel.Text = Path.GetFileName(path);
            _btnExport.IsEnabled = _btnSaveVideo.IsEnabled = _btnPlay.IsEnabled = true;
            // Stops any playback left running from the previous recording.
            StopPlay();

            ShowFrame(0);
            UpdateInOut();
            _status.Text = L($"{jpegs.Count} フレーム / {_sourceFps} fps", $"{jpegs.Count} frames / {_sourceFps} fps");
        }
        catch (Exception ex)
        {
            _status.Text = L("読み込み失敗: ", "Load failed: ") + ex.Message;
        }
    }

    /// <summary>
    /// Clamps the index, decodes that frame's JPEG into the preview, and refreshes the time/frame
    /// label. It is a no-op while nothing is loaded.
    /// </summary>
    private void ShowFrame(int index)
    {
        if (_frames.Count == 0) return;
        index = Math.Clamp(index, 0, _frames.Count - 1);
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(_frames[index]);
            // OnLoad decodes the whole stream during EndInit, so the bitmap no longer depends on
            // the MemoryStream. Freeze then makes it immutable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            _preview.Source = bmp;
        }
        catch { }
        // Example at 12 fps with 120 frames and index 30: "0:02.5 / 0:09.9   31/120". The second
        // clock shows the last frame, 119/12 = 9.92 s.
        _frameLabel.Text = $"{Clock(index)} / {Clock(_frames.Count - 1)}   {index + 1}/{_frames.Count}";
    }

    private void UpdateInOut()
    {
        // The range is inclusive. Example: in 10, out 33 at 12 fps gives 24 frames, 2.0 s.
        // Math.Max avoids dividing by a zero rate.
        var secs = (_outPoint - _inPoint + 1) / (double)Math.Max(1, _sourceFps);
        var whole = _frames.Count > 0 && _inPoint == 0 && _outPoint == _frames.Count - 1;
        _inOutLabel.Text = whole
            ? L($"範囲: 全体（約 {secs:F1} 秒）", $"Range: whole recording (~{secs:F1}s)")
            : L($"範囲: {_inPoint + 1}–{_outPoint + 1}（約 {secs:F1} 秒）",
                $"Range: {_inPoint + 1}–{_outPoint + 1} (~{secs:F1}s)");
        // Clear range is only useful once the range has been trimmed.
        _btnClearRange.IsEnabled = !whole && _frames.Count > 0;
        UpdateMarkers();
    }

    // ---- Play / pause of the selected range ----
    private void TogglePlay()
    {
        // With fewer than two frames there is nothing to step through.
        if (_frames.Count <= 1) return;
        _playing = !_playing;
        if (_playing)
        {
            // Starting outside the range, or on or past its end, rewinds to the in point. Pressing
            // play at the end therefore replays the range.
            if (_seek.Value < _inPoint || _seek.Value >= _outPoint)   // start from the IN point
                _seek.Value = _inPoint;
            // One tick per source frame, with a 20 ms floor. At 12 fps that is 83.3 ms; at 60 fps
            // it would be 16.7 ms, raised to 20 ms, so playback tops out at 50 fps.
            _playTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, 1000.0 / Math.Max(1, _sourceFps)));
            _playTimer.Start();
            _btnPlay.Content = "⏸";
        }
        else
        {
            StopPlay();
        }
    }

    /// <summary>
    /// Each tick moves the slider one frame forward, and ValueChanged redraws the preview. Playback
    /// does not loop; it stops past the out point.
    /// </summary>
    private void AdvancePlay()
    {
        if (_frames.Count <= 1) { _playTimer.Stop(); return; }
        int next = (int)_seek.Value + 1;
        if (next > _outPoint || next > _seek.Maximum) { StopPlay(); return; }  // stop at the OUT point / end of range
        _seek.Value = next;   // ValueChanged → ShowFrame
    }

    private void StopPlay()
    {
        _playing = false;
        _playTimer.Stop();
        _btnPlay.Content = "▶";
    }

    /// <summary>
    /// Maps the in/out indices to pixels along the track. Example: timeline width 412 gives avail
    /// 400; with 101 frames, in 25 and out 75, the margin is 6 + 100 = 106 and the width is 200.
    /// </summary>
    private void UpdateMarkers()
    {
        if (_frames.Count <= 1) { _selBar.Width = 0; return; }   // nothing to trim
        var avail = _timeline.ActualWidth - 12.0;     // width minus the slider's thumb padding
        // Before the first layout ActualWidth is 0. The early return leaves the bar as it is, and
        // the SizeChanged handler reruns this once a width exists.
        if (avail <= 0) return;
        var total = (double)(_frames.Count - 1);
        double left  = _inPoint  / total;
        double right = _outPoint / total;
        _selBar.Margin = new Thickness(6 + left * avail, 0, 0, 0);
        // The 2-pixel minimum keeps a one-frame range (in == out) visible.
        _selBar.Width  = Math.Max(2, (right - left) * avail);
    }

    private string Clock(int frame)
    {
        // Formats minutes:seconds with one decimal. Example: frame 750 at 12 fps is 62.5 s, shown
        // as "1:02.5".
        var sec = frame / (double)Math.Max(1, _sourceFps);
        return $"{(int)(sec / 60)}:{sec % 60:00.0}";
    }

    /// <summary>
    /// The same guards as Export apply. Only the Save video button is disabled here, and it is
    /// re-enabled from the UI thread when the worker finishes.
    /// </summary>
    private void SaveVideo()
    {
        if (_busy || _frames.Count == 0 || string.IsNullOrEmpty(_path)) return;
        _busy = true;
        _btnSaveVideo.IsEnabled = false;
        _status.Text = L("動画を書き出し中…", "Saving video…");

        // The rate, range and frame list are copied into locals so the worker uses the values from
        // the click, even if the user moves the markers while it runs.
        var srcFps = _sourceFps;
        int inP = _inPoint, outP = _outPoint;
        var jpegs = _frames;
        // Writes to the default folder if it exists, otherwise next to the loaded file.
        var outDir = Directory.Exists(_defaultDir) ? _defaultDir : Path.GetDirectoryName(_path)!;

        Task.Run(() =>
        {
            var res = _app.Recording.SaveTrimmedVideo(jpegs, inP, outP, outDir, srcFps);
            // Controls belong to the UI thread, so the result is posted back through the
            // Dispatcher before any state or text is touched.
            Dispatcher.BeginInvoke(() =>
            {
                _busy = false;
                _btnSaveVideo.IsEnabled = true;
                _status.Text = res.Success
                    ? L("動画を保存しました: " + res.Path, "Video saved: " + res.Path)
                    : L("保存失敗: " + res.Error, "Save failed: " + res.Error);
            });
        });
    }

    private void OpenOutputFolder()
    {
        // Uses the same folder choice as the exports. With neither the default folder nor a loaded
        // file it does nothing.
        var dir = Directory.Exists(_defaultDir) ? _defaultDir
                 : !string.IsNullOrEmpty(_path) ? Path.GetDirectoryName(_path) : null;
        if (string.IsNullOrEmpty(dir)) return;
        // The path is quoted so a folder name with spaces reaches explorer.exe as one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { _status.Text = L("フォルダを開けません: ", "Could not open folder: ") + ex.Message; }
    }

    /// <summary>
    /// Exports the current range as a GIF through the same snapshot-then-worker pattern as
    /// SaveVideo. It also passes the chosen GIF frame rate and maximum width.
    /// </summary>
    private void Export()
    {
        if (_busy || _frames.Count == 0 || string.IsNullOrEmpty(_path)) return;
        _busy = true;
        _btnExport.IsEnabled = false;
        _status.Text = L("GIF書き出し中…", "Exporting GIF…");

        // Reads the int from the selected item's Tag, falling back to 10 fps and 640 px when no
        // item is selected.
        var gifFps = (int?)((ComboBoxItem?)_gifFps.SelectedItem)?.Tag ?? 10;
        var maxW = (int?)((ComboBoxItem?)_gifWidth.SelectedItem)?.Tag ?? 640;
        var srcFps = _sourceFps;
        int inP = _inPoint, outP = _outPoint;
        var jpegs = _frames;
        var outDir = Directory.Exists(_defaultDir) ? _defaultDir : Path.GetDirectoryName(_path)!;

        Task.Run(() =>
        {
            var res = _app.Recording.CreateGifFromFrames(jpegs, inP, outP, outDir, srcFps, gifFps, maxW);
            Dispatcher.BeginInvoke(() =>
            {
                _busy = false;
                _btnExport.IsEnabled = true;
                _status.Text = res.Success ? L("GIFを保存しました: " + res.Path, "GIF saved: " + res.Path)
                                           : L("書き出し失敗: " + res.Error, "Export failed: " + res.Error);
            });
        });
    }
}
