/*
 * Wires the main window's controller list, input test, audio-mixer polling, screen-recording
 * settings, video editor, theme and mute-sound controls to the app's services and to Settings,
 * saving after each user change. Setup methods fill controls from Settings and then attach
 * handlers, and the Populate helpers raise _loading while they rebuild combo boxes so those
 * handlers skip the writes the rebuild itself triggers. One 50 ms dispatcher timer drives SDL
 * pumping and the input test while the controller tab is shown. A 300 ms timer refreshes the
 * recording status only while a recording runs.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;
namespace PelsaTo.App;
/// <summary>MainWindow partial class — controller status, recording, theme and mute sound wiring.</summary>
public partial class MainWindow
{
    public bool WiringComplete => _wiringComplete;

    // ================================================================
    // Controller Status
    // ================================================================

    private void OnControllersChanged()
    {
        // Hop to the UI thread.
        Dispatcher.BeginInvoke(() => { RefreshControllers(); RefreshMapDevices(); });
    }

    /// <summary>
    /// Asks SDL to rescan before reading the list, so the ListBox, the count text and the device
    /// selector all reflect the same snapshot.
    /// </summary>
    private void RefreshControllers()
    {
        _app.Sdl.RefreshDevices();
        var list = _app.Sdl.GetDevices();

        LstControllers.ItemsSource = list;
        ControllerStatus.Text = list.Count == 0
            ? L("接続中のコントローラーはありません。", "No controllers detected.")
            : L($"{list.Count} 台検出", $"{list.Count} controller(s) detected.");

        // Repopulate the input-test device selector, preserving the prior choice.
        var keep = CmbInputDevice.SelectedIndex;
        // Clearing the items drops the selection, so the earlier index is captured first. For
        // example, if index 2 was chosen and only two devices remain, the selection falls back to
        // 0. With no devices nothing is selected and the input test asks for a device.
        CmbInputDevice.Items.Clear();
        for (int i = 0; i < list.Count; i++)
            CmbInputDevice.Items.Add(new ComboBoxItem { Content = $"[{i}] {list[i].Name}" });
        if (list.Count > 0)
        {
            CmbInputDevice.SelectedIndex = (keep >= 0 && keep < list.Count) ? keep : 0;
        }
    }

    /// <summary>
    /// The timer only runs while the controller tab is selected. Tab changes also re-evaluate
    /// audio-mixer polling, and visibility or minimize changes update both mixer polling and the
    /// app's background activity.
    /// </summary>
    private void SetupInputTimer()
    {
        _inputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _inputTimer.Tick += (_, _) => OnInputTick();

        // Window-level SelectionChanged bubbles up; only react to the tab control itself.
        MainTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged from inner selectors such as combo boxes bubbles up to MainTabs, so
            // without this check choosing a combo item would stop or restart the timer.
            if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
            if (ReferenceEquals(MainTabs.SelectedItem, TabController)) _inputTimer.Start();
            else _inputTimer.Stop();
            UpdateAudioMixerPolling();
        };

        // Don't poll while hidden or minimized.
        IsVisibleChanged += (_, _) => { UpdateAudioMixerPolling(); _app.UpdateBackgroundActivity(); };
        StateChanged += (_, _) => { UpdateAudioMixerPolling(); _app.UpdateBackgroundActivity(); };
    }

    /// <summary>
    /// Polls the mixer only when the window is visible, not minimized, and the audio tab is
    /// selected. In every other case the view, if one exists, is stopped.
    /// </summary>
    private void UpdateAudioMixerPolling()
    {
        if (IsVisible && WindowState != WindowState.Minimized && ReferenceEquals(MainTabs.SelectedItem, TabAudio))
            StartAudioMixer();
        else
            _audioView?.Stop();
    }

    /// <summary>
    /// The view is created lazily on first start and then reused. Its language flag is read only at
    /// creation, and nothing happens when the app has no mixer.
    /// </summary>
    private void StartAudioMixer()
    {
        if (_app.AudioMixer == null) return;
        _audioView ??= new AudioMixerView(_app.AudioMixer, AudioMixerHost, Loc.Lang == "en", true);
        _audioView.Start();
    }

    // ================================================================
    // Screen capture (記録)
    // ================================================================

    private void SetupRecordingUi()
    {
        // The box shows the expanded path, so the LostFocus handler below stores that expanded
        // text back into Settings.
        TxtRecDir.Text = Environment.ExpandEnvironmentVariables(Settings.Recording.SaveDirectory);
        SelectComboByContent(CmbRecFps, Settings.Recording.Fps.ToString());
        ChkRecAudio.IsChecked = Settings.Recording.CaptureAudio;
        ChkRecIndicator.IsChecked = Settings.Recording.ShowIndicator;
        ChkRecRegionFrame.IsChecked = Settings.Recording.ShowRegionFrame;
        SldRecSoundVol.Value = Settings.Recording.SoundVolume;
        RecSoundVolPct.Text = $"{Settings.Recording.SoundVolume}%";
        SldRecIndOpacity.Value = Settings.Recording.IndicatorOpacity;
        SldRecIndScale.Value = Settings.Recording.IndicatorScale;

        PopulateRecSounds();
        PopulateRecIndColors();
        PopulateRecIndPos();

        TxtRecDir.LostFocus += (_, _) => { Settings.Recording.SaveDirectory = TxtRecDir.Text; Save(); };
        BtnRecBrowse.Click += (_, _) =>
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog();
            // Expanding or assigning the saved path may fail. The error is swallowed so the dialog
            // still opens with its default folder.
            try { dlg.SelectedPath = Environment.ExpandEnvironmentVariables(Settings.Recording.SaveDirectory); } catch { }
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtRecDir.Text = dlg.SelectedPath;
                Settings.Recording.SaveDirectory = dlg.SelectedPath;
                Save();
            }
        };
        BtnRecOpenDir.Click += (_, _) => OpenInExplorer(Environment.ExpandEnvironmentVariables(Settings.Recording.SaveDirectory));

        // Handlers that read controls return early while _loading is set, so repopulating a combo
        // box does not overwrite the setting it is restoring.
        CmbRecFps.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Only numeric item content is stored. Anything that fails to parse leaves the saved
            // rate unchanged.
            if (int.TryParse(SelectedContent(CmbRecFps), out var f)) { Settings.Recording.Fps = f; Save(); }
        };
        ChkRecAudio.Click += (_, _) => { Settings.Recording.CaptureAudio = ChkRecAudio.IsChecked == true; Save(); };
        ChkRecIndicator.Click += (_, _) => { Settings.Recording.ShowIndicator = ChkRecIndicator.IsChecked == true; Save(); };
        ChkRecRegionFrame.Click += (_, _) => { Settings.Recording.ShowRegionFrame = ChkRecRegionFrame.IsChecked == true; Save(); };
        CmbRecSound.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.Recording.SoundTheme = SelectedTag(CmbRecSound) ?? "None";
            Save();
        };
        SldRecSoundVol.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            // The slider value is rounded to a whole percent, for example 62.6 becomes 63, and the
            // label shows the same stored number.
            var pct = (int)Math.Round(SldRecSoundVol.Value);
            Settings.Recording.SoundVolume = pct;
            RecSoundVolPct.Text = $"{pct}%";
            Save();
        };
        // Previews the saved theme, not the combo's pending selection. It plays the key with true,
        // waits 700 ms without blocking the UI, then plays it with false. "None" or an empty key
        // plays nothing.
        BtnRecSoundPreview.Click += async (_, _) =>
        {
            var key = Settings.Recording.SoundTheme;
            if (string.IsNullOrEmpty(key) || key == "None") return;
            var vol = Settings.Recording.SoundVolume;
            _app.RecSound.Play(key, true, vol);
            await System.Threading.Tasks.Task.Delay(700);
            _app.RecSound.Play(key, false, vol);
        };
        CmbRecIndColor.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.Recording.IndicatorColor = SelectedTag(CmbRecIndColor) ?? "Red";
            Save();
        };
        SldRecIndOpacity.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            // Stored to two decimals, so a slider value of 0.456 is saved as 0.46.
            Settings.Recording.IndicatorOpacity = Math.Round(SldRecIndOpacity.Value, 2);
            Save();
        };
        SldRecIndScale.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.Recording.IndicatorScale = Math.Round(SldRecIndScale.Value, 2);
            Save();
        };
        CmbRecIndPos.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.Recording.IndicatorPosition = SelectedTag(CmbRecIndPos) ?? "TopRight";
            Save();
        };
        BtnRecFull.Click += (_, _) => _app.ToggleRecord("full");
        BtnRecRegion.Click += (_, _) => _app.ToggleRecord("region");
        BtnRecStop.Click += (_, _) => _app.StopRecording();
        BtnEditVideo.Click += (_, _) => OpenVideoEditor();

        // Created here but started only by RefreshRecordingUi once a recording is seen. The
        // initial call sets the buttons and status from the current state.
        _recTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _recTimer.Tick += (_, _) => RefreshRecordingUi();
        RefreshRecordingUi();
    }

    private void PopulateRecSounds()
    {
        if (CmbRecSound == null) return;
        // The previous flag is saved and restored rather than cleared, so calling this while an
        // outer caller is already loading keeps that caller's guard in place.
        bool prev = _loading; _loading = true;
        var current = Settings.Recording.SoundTheme;
        bool en = Loc.Lang == "en";

        CmbRecSound.Items.Clear();
        CmbRecSound.Items.Add(new ComboBoxItem { Content = L("なし", "None"), Tag = "None" });
        foreach (var key in RecSoundService.ThemeKeys)
            CmbRecSound.Items.Add(new ComboBoxItem { Content = RecSoundService.DisplayName(key, en), Tag = key });

        SelectComboByTag(CmbRecSound, current);
        // A saved key that matches no item leaves nothing selected, so the first entry, "None", is
        // chosen instead.
        if (CmbRecSound.SelectedIndex < 0) CmbRecSound.SelectedIndex = 0;
        _loading = prev;
    }

    private void PopulateRecIndColors()
    {
        if (CmbRecIndColor == null) return;
        bool prev = _loading; _loading = true;
        var current = Settings.Recording.IndicatorColor;
        bool en = Loc.Lang == "en";

        CmbRecIndColor.Items.Clear();
        foreach (var (value, ja, enText) in IndicatorColors)
            CmbRecIndColor.Items.Add(new ComboBoxItem { Content = en ? enText : ja, Tag = value });

        SelectComboByTag(CmbRecIndColor, current);
        if (CmbRecIndColor.SelectedIndex < 0) CmbRecIndColor.SelectedIndex = 0;
        _loading = prev;
    }

    private void PopulateRecIndPos()
    {
        if (CmbRecIndPos == null) return;
        bool prev = _loading; _loading = true;
        var current = Settings.Recording.IndicatorPosition;
        bool en = Loc.Lang == "en";

        CmbRecIndPos.Items.Clear();
        foreach (var (value, ja, enText) in IndicatorPositions)
            CmbRecIndPos.Items.Add(new ComboBoxItem { Content = en ? enText : ja, Tag = value });

        SelectComboByTag(CmbRecIndPos, current);
        // Unlike the other lists, an unmatched position falls back to the second entry.
        if (CmbRecIndPos.SelectedIndex < 0) CmbRecIndPos.SelectedIndex = 1;   // default: top-right
        _loading = prev;
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread it re-queues itself on the dispatcher and
    /// returns.
    /// </summary>
    public void RefreshRecordingUi()
    {
        if (!CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RefreshRecordingUi));
            return;
        }

        // Returns quietly when the recorder or the status text block is not yet available.
        var rec = _app?.Recording;
        if (rec == null || RecStatus == null) return;
        bool on = rec.IsRecording;
        BtnRecStop.IsEnabled = on;
        BtnRecFull.IsEnabled = BtnRecRegion.IsEnabled = !on;
        if (on)
        {
            // Recording keeps this method running through the timer. Each tick rebuilds the text,
            // and the idle branch stops the timer again.
            if (_recTimer is { IsEnabled: false }) _recTimer.Start();
            // The colon in the format is escaped for the TimeSpan custom format, so 75 seconds of
            // elapsed time shows as 01:15.
            RecStatus.Text = L(
                $"● 録画中 {rec.Elapsed:mm\\:ss}（{rec.FrameCount} フレーム / {rec.Mode}{(rec.HasAudio ? " / 音声あり" : "")}）",
                $"● Recording {rec.Elapsed:mm\\:ss} ({rec.FrameCount} frames / {rec.Mode}{(rec.HasAudio ? " / audio" : "")})");
            RecStatus.Foreground = System.Windows.Media.Brushes.IndianRed;
        }
        else
        {
            _recTimer?.Stop();
            // The last file name is shown only if the file still exists on disk.
            var hasLast = !string.IsNullOrEmpty(rec.LastOutputPath) && System.IO.File.Exists(rec.LastOutputPath);
            RecStatus.Text = hasLast
                ? L("待機中 — 直前: " + System.IO.Path.GetFileName(rec.LastOutputPath),
                    "Idle — last: " + System.IO.Path.GetFileName(rec.LastOutputPath))
                : L("待機中", "Idle");
            // A resource reference is used instead of a fixed brush so the idle colour follows
            // theme changes.
            RecStatus.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
    }

    /// <summary>
    /// Closes the editor only when it is loaded and currently active. Otherwise it opens the
    /// editor, or brings the existing one to the front.
    /// </summary>
    public void ToggleVideoEditor()
    {
        if (_videoEditor is { IsLoaded: true, IsActive: true })
        {
            try { _videoEditor.Close(); } catch { }
            return;
        }
        OpenVideoEditor();
    }

    public void OpenVideoEditor()
    {
        try
        {
            if (_videoEditor is { IsLoaded: true })
            {
                if (_videoEditor.WindowState == WindowState.Minimized)
                    _videoEditor.WindowState = WindowState.Normal;
                // Setting Topmost on and then off raises the window above others without leaving
                // it pinned on top.
                _videoEditor.Activate();
                _videoEditor.Topmost = true;
                _videoEditor.Topmost = false;
                return;
            }

            var dir = Environment.ExpandEnvironmentVariables(Settings.Recording.SaveDirectory);
            var w = new VideoEditorWindow(_app, dir)
            {
                Owner = IsVisible ? this : null,
            };
            _videoEditor = w;
            // Clears the field only if it still points at this window, so closing an older editor
            // cannot forget a newer one.
            w.Closed += (_, _) => { if (ReferenceEquals(_videoEditor, w)) _videoEditor = null; };
            w.Show();
        }
        catch (Exception ex)
        {
            // Any failure while opening or focusing the editor is logged as a warning instead of
            // propagating to the click handler.
            _app.Log.Warn("Video editor failed: " + ex.Message);
        }
    }

    // ================================================================
    // Theme (カラーセット)
    // ================================================================

    private void SetupThemeUi()
    {
        PopulateThemes();
        ChkCheckUpdates.Click += (_, _) =>
        {
            if (_loading) return;
            Settings.Basic.CheckForUpdates = ChkCheckUpdates.IsChecked == true;
            Save();
        };
        BtnCheckUpdate.Click += async (_, _) => await CheckForUpdateAsync(true);
        CmbTheme.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // An empty or missing tag is ignored. The theme is applied immediately, before the
            // setting is saved.
            var key = SelectedTag(CmbTheme);
            if (string.IsNullOrEmpty(key)) return;
            Settings.Basic.Theme = key;
            ThemeService.Apply(key);
            // Applying the theme first lets the rebuilt mixer pick up the new resources.
            RebuildAudioMixer();   // the mixer list is built in code-behind, not XAML bindings
            Save();
        };
    }

    private void PopulateThemes()
    {
        if (CmbTheme == null) return;
        bool prev = _loading; _loading = true;
        var current = Settings.Basic.Theme;
        bool en = Loc.Lang == "en";

        CmbTheme.Items.Clear();
        foreach (var key in ThemeService.Keys)
            CmbTheme.Items.Add(new ComboBoxItem { Content = ThemeService.Name(key, en), Tag = key });

        SelectComboByTag(CmbTheme, current);
        if (CmbTheme.SelectedIndex < 0) CmbTheme.SelectedIndex = 0;
        _loading = prev;
    }

    // ================================================================
    // Mute sound (intermittent warning while muted)
    // ================================================================

    private void SetupMuteSoundUi()
    {
        PopulateMuteSoundThemes();
        // The slider is set before any handler is attached, so this initial value is not saved
        // back.
        SldMuteSoundVolume.Value = Settings.Audio.MuteSoundVolume;
        MuteSoundVolumePct.Text = $"{Settings.Audio.MuteSoundVolume}%";

        CmbMuteSoundTheme.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.Audio.MuteSoundTheme = SelectedTag(CmbMuteSoundTheme) ?? "None";
            Save();
        };
        SldMuteSoundVolume.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            var pct = (int)Math.Round(SldMuteSoundVolume.Value);
            Settings.Audio.MuteSoundVolume = pct;
            MuteSoundVolumePct.Text = $"{pct}%";
            Save();
        };
        // Same preview sequence as the recording sound, using the saved mute-sound theme and
        // volume.
        BtnMuteSoundPreview.Click += async (_, _) =>
        {
            var key = Settings.Audio.MuteSoundTheme;
            if (string.IsNullOrEmpty(key) || key == "None") return;
            var vol = Settings.Audio.MuteSoundVolume;
            _app.MuteSound.Play(key, true, vol);
            await System.Threading.Tasks.Task.Delay(700);
            _app.MuteSound.Play(key, false, vol);
        };
    }

    private void PopulateMuteSoundThemes()
    {
        if (CmbMuteSoundTheme == null) return;
        bool prev = _loading; _loading = true;
        var current = Settings.Audio.MuteSoundTheme;
        bool en = Loc.Lang == "en";

        CmbMuteSoundTheme.Items.Clear();
        CmbMuteSoundTheme.Items.Add(new ComboBoxItem { Content = L("なし", "None"), Tag = "None" });
        foreach (var key in MuteSoundService.ThemeKeys)
            CmbMuteSoundTheme.Items.Add(new ComboBoxItem { Content = MuteSoundService.DisplayName(key, en), Tag = key });

        SelectComboByTag(CmbMuteSoundTheme, current);
        if (CmbMuteSoundTheme.SelectedIndex < 0) CmbMuteSoundTheme.SelectedIndex = 0;
        _loading = prev;
    }

    /// <summary>
    /// SDL is pumped on every tick. The render steps run only while the controller tab is selected,
    /// because the tab can change between ticks.
    /// </summary>
    private void OnInputTick()
    {
        _app.Sdl.Pump();
        if (!ReferenceEquals(MainTabs.SelectedItem, TabController)) return;
        RenderInputTest();
        CaptureTick();
    }

    /// <summary>
    /// Shows the selected device's current state as text: one marker per button, filled when
    /// pressed, then each axis to two decimals and each D-pad switch value. The button row is
    /// omitted when the device has no buttons.
    /// </summary>
    private void RenderInputTest()
    {
        int index = CmbInputDevice.SelectedIndex;
        if (index < 0)
        {
            InputTestDisplay.Text = L("(デバイスを選択してください)", "(select a device)");
            return;
        }
        // The combo index is passed straight to SDL. It matches the list from the last refresh, in
        // which item i was labelled [i].
        var input = _app.Sdl.ReadByIndex(index);
        if (!input.Connected)
        {
            InputTestDisplay.Text = "Disconnected";
            return;
        }

        var sb = new System.Text.StringBuilder();
        if (input.Buttons.Length > 0)
        {
            sb.Append("Buttons: ");
            for (int i = 0; i < input.Buttons.Length; i++)
                sb.Append($"B{i}:{(input.Buttons[i] ? "●" : "·")} ");
            sb.AppendLine();
        }
        // The ,6 width right-aligns axis values so lines stay column-aligned, for example -0.50
        // and 0.25 take the same width.
        for (int i = 0; i < input.Axes.Length; i++)
            sb.AppendLine($"Axis {i}: {input.Axes[i],6:0.00}");
        for (int i = 0; i < input.Switches.Length; i++)
            sb.AppendLine($"D-Pad {i}: {input.Switches[i]}");
        InputTestDisplay.Text = sb.ToString();
    }
}
