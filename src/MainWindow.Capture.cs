/*
 * The main window's partial code that turns UI events into app settings and actions, and marshals
 * background results back onto the UI thread with Dispatcher.BeginInvoke. Capture results update
 * the status text, tray notice, clipboard and an optional preview window, and the last capture
 * path and open preview are remembered in fields. Settings changes go through a debounced Save, so
 * a burst of edits writes the settings once. Other handlers browse and open folders, move the data
 * directory with an optional restart, collect and copy system specs, and turn a window close into
 * a hide to the tray unless the app is exiting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps an action key to its Settings.Hotkeys property. The Chat UI refresh is queued on the
    /// dispatcher, so when this runs on the UI thread it executes after the assignment below.
    /// </summary>
    private void SetHotkey(string action, string value)
    {
        // "チャット翻訳" and "チャット翻訳して入力" share one code path (the only difference
        // is whether the result is written back), so refresh the Chat UI for either of them.
        if (action is "chatTranslate" or "chatTranslateReplace")
            Dispatcher.BeginInvoke(UpdateChatUi);

        // An action key that matches no case leaves the settings unchanged, and nothing here calls
        // Save.
        switch (action)
        {
            case "openSettings": Settings.Hotkeys.OpenSettings = value; break;
            case "toggleOverlay": Settings.Hotkeys.ToggleOverlay = value; break;
            case "toggleEditMode": Settings.Hotkeys.ToggleEditMode = value; break;
            case "screenshot": Settings.Hotkeys.Screenshot = value; break;
            case "areaCapture": Settings.Hotkeys.AreaCapture = value; break;
            case "windowCapture": Settings.Hotkeys.WindowCapture = value; break;
            case "toggleTranslate": Settings.Hotkeys.ToggleTranslate = value; break;
            case "quickTranslate": Settings.Hotkeys.QuickTranslate = value; break;
            case "chatTranslate": Settings.Hotkeys.ChatTranslate = value; break;
            case "chatTranslateReplace": Settings.Hotkeys.ChatTranslateReplace = value; break;
            case "audioMixer": Settings.Hotkeys.OpenAudioMixer = value; break;
            case "toggleMicMute": Settings.Hotkeys.ToggleMicMute = value; break;
            case "toggleSpeakerMute": Settings.Hotkeys.ToggleSpeakerMute = value; break;
            case "recordFull": Settings.Hotkeys.RecordFull = value; break;
            case "recordRegion": Settings.Hotkeys.RecordRegion = value; break;
            case "recordWindow": Settings.Hotkeys.RecordWindow = value; break;
            case "videoEditor": Settings.Hotkeys.OpenVideoEditor = value; break;
        }
    }

    /// <summary>Result of a front-gate capture.</summary>
    public void NotifyCaptureResult(CaptureResult result)
    {
        // All work is queued to the UI thread, so callers may report results from any thread.
        Dispatcher.BeginInvoke(() =>
        {
            // Picks one of three texts: a saved success shows the full path, an unsaved success
            // says so, and a failure shows the error.
            CaptureResult.Text = result.Success
                ? (result.Saved
                    ? L("保存しました: " + result.Path, "Saved: " + result.Path)
                    : L("キャプチャしました（保存しない設定）。", "Captured (not saved)."))
                : L("失敗: " + result.Error, "Failed: " + result.Error);
            CaptureResult.Foreground = result.Success ? Brushes.LightGreen : Brushes.IndianRed;

            // The tray balloon shows only the file name, not the full path; when Tray is null,
            // nothing is shown.
            if (Settings.Basic.Notifications)
                _app.Tray?.Notify("PELSATO", result.Success
                    ? (result.Saved ? L("保存しました: " + System.IO.Path.GetFileName(result.Path), "Saved: " + System.IO.Path.GetFileName(result.Path))
                                    : L("キャプチャしました（保存しない設定）。", "Captured (not saved)."))
                    : L("キャプチャ失敗: " + result.Error, "Capture failed: " + result.Error));

            // A failure or an empty path leaves the earlier _lastCapturePath and the Copy button
            // as they were.
            if (result.Success && !string.IsNullOrEmpty(result.Path))
            {
                _lastCapturePath = result.Path;          // for Copy
                BtnCopyLast.IsEnabled = true;

                // The clipboard note is appended only when the copy call reports success.
                if (Settings.Capture.CopyToClipboard
                    && Helpers.ClipboardImage.Copy(result.Path))
                    CaptureResult.Text += L("（クリップボードにもコピー）", " (also copied to clipboard)");

                if (Settings.Capture.ShowPreview)
                    ShowCapturePreview(result.Path, result.Saved);
            }
        });
    }

    private void ShowCapturePreview(string path, bool saved)
    {
        // Any failure while building or showing the preview is only logged, so a bad image never
        // breaks the capture flow.
        try
        {
            // "Allow duplicate previews" off → close the previous preview first.
            if (!Settings.Capture.AllowDuplicatePreview && _openPreview != null)
            {
                // Closing a preview that is already gone may throw, and that is ignored.
                try { _openPreview.Close(); } catch { /* already closed */ }
                _openPreview = null;
            }

            // "Save" button only appears when the capture wasn't already auto-saved.
            Func<string>? saveAction = saved ? null : () => _app.Capture.SaveExisting(path).Path;

            // The preview gets English text only when the language is exactly "en".
            var pv = new CapturePreviewWindow(path, Helpers.Loc.Lang == "en", saveAction);
            // The preview is owned by the main window only while it is visible, so previews opened
            // while hidden in the tray stand alone.
            if (IsVisible) pv.Owner = this;
            // The field is cleared only if it still points at this preview. When duplicates are
            // allowed, a newer preview may have replaced it, and closing the older one must not
            // forget the newer.
            pv.Closed += (_, _) => { if (ReferenceEquals(_openPreview, pv)) _openPreview = null; };
            _openPreview = pv;
            pv.Show();
        }
        catch (Exception ex)
        {
            _app.Log.Warn("Capture preview failed: " + ex.Message);
        }
    }

    /// <summary>Notice about hotkey changes and the like (shown in the Hotkeys tab).</summary>
    public void NotifyInfo(string message) =>
        Dispatcher.BeginInvoke(() => HotkeyInfo.Text = message);

    /// <summary>
    /// Rebuilds the adapter list with the auto entry first. A blank setting selects auto, and an
    /// adapter name no longer present falls back to the first item, which is also auto.
    /// </summary>
    private void PopulateNetworkAdapters()
    {
        CmbNetAdapter.Items.Clear();
        CmbNetAdapter.Items.Add(new ComboBoxItem { Content = AutoAdapterLabel });
        foreach (var name in _app.NetworkMonitor.AvailableAdapters())
            CmbNetAdapter.Items.Add(new ComboBoxItem { Content = name });

        var selected = Settings.Monitoring.NetworkAdapter;
        SelectComboByContent(CmbNetAdapter, string.IsNullOrWhiteSpace(selected) ? AutoAdapterLabel : selected);
    }

    private void ApplyOverlay()
    {
        // While _loading is set, returns without applying the overlay appearance or saving.
        if (_loading) return;
        _app.OverlayManager.ApplyAppearanceAll();
        Save();
    }

    /// <summary>
    /// Schedules a settings save instead of writing immediately - mashing a slider rewrites
    /// the settings file many times per second otherwise.
    /// </summary>
    private void Save()
    {
        // The timer is created once, and its Tick stops it, so each burst produces exactly one
        // save.
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _app.SaveSettings(); };
        }
        // Stopping and restarting resets the 500 ms wait. For example, calls at 0, 200 and 400 ms
        // cause a single save at about 900 ms.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void OnSnapshot(MonitoringSnapshot s)
    {
        // The temperature unit is read on the calling thread, while the network unit is read later
        // on the UI thread.
        var unit = Settings.Monitoring.TemperatureUnit;
        Dispatcher.BeginInvoke(() =>
        {
            // FPS row: state only. Actual values are drawn on the game overlay.
            var fpsState = Settings.Fps.Enabled
                ? L($"FPS : ゲームのオーバーレイに表示 ({_app.FpsTarget.CurrentAll.Count} 件)", $"FPS : shown on the game overlay ({_app.FpsTarget.CurrentAll.Count} game(s))")
                : "FPS : OFF";
            // The ",-6" left-aligns each percent in six characters so the temperature column lines
            // up between the CPU and GPU rows.
            var lines = new[]
            {
                $"CPU : {UnitFormatter.Percent(s.CpuUsagePercent),-6} {UnitFormatter.Temp(s.CpuTemperatureC, unit)}",
                $"GPU : {UnitFormatter.Percent(s.GpuUsagePercent),-6} {UnitFormatter.Temp(s.GpuTemperatureC, unit)}",
                $"VRAM: {UnitFormatter.UsedTotalGb(s.VramUsedGb, s.VramTotalGb)}",
                $"RAM : {UnitFormatter.UsedTotalGb(s.RamUsedGb, s.RamTotalGb)}  ({UnitFormatter.Percent(s.RamUsagePercent)})",
                "NET : ↓ " + UnitFormatter.NetSpeed(s.NetDownBytesPerSec, Settings.Monitoring.NetworkUnit) + "  ↑ " + UnitFormatter.NetSpeed(s.NetUpBytesPerSec, Settings.Monitoring.NetworkUnit),
                fpsState,
            };
            DashMetrics.Text = string.Join(Environment.NewLine, lines);
        });
    }

    private void UpdateDashboardStatic()
    {
        DashOverlayState.Text = "Overlay: " + (Settings.Overlay.Enabled ? "ON" : "OFF");
        // The game line is always set to "none" here.
        DashGameState.Text = L("検出ゲーム: なし", "Detected game: none");
    }

    private void BrowseDir(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog();
        // If resolving the current save directory throws, the dialog simply opens at its own
        // default.
        try { dlg.SelectedPath = _app.Capture.ResolveSaveDirectory(); } catch { /* ignore */ }
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtSaveDir.Text = dlg.SelectedPath;
            Settings.Capture.SaveDirectory = dlg.SelectedPath;
            Save();
        }
    }

    private void TakeScreenshot(object sender, RoutedEventArgs e)
    {
        // Route through App's front-gate path.
        _app.DoFullScreenCapture();
    }

    private void OpenInExplorer(string path)
    {
        try
        {
            // Blank paths return before any directory is created or process started.
            if (string.IsNullOrWhiteSpace(path)) return;
            // Environment variables such as %USERPROFILE% are expanded, and the folder is created
            // if missing so that Explorer opens it instead of failing.
            var resolved = Environment.ExpandEnvironmentVariables(path);
            System.IO.Directory.CreateDirectory(resolved);
            // The path is quoted so that folders with spaces reach Explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + resolved + "\"")
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _app.Log.Warn("Open folder failed: " + ex.Message);
        }
    }

    private void ChangeDataDir(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog();
        try { dlg.SelectedPath = Helpers.AppPaths.DataDir; } catch { /* ignore */ }
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        var chosen = dlg.SelectedPath;
        // On failure, the message goes to the Hotkeys tab info text and the displayed path is left
        // unchanged.
        if (!_app.ChangeDataDirectory(chosen))
        {
            NotifyInfo(L("保存場所の変更に失敗しました。", "Failed to change data location."));
            return;
        }

        TxtDataDir.Text = chosen;

        // Logs/settings are read from DataDir at startup, so the change needs a restart.
        var en = Loc.Lang == "en";
        // If the user answers No, the new location only takes effect at the next start.
        if (System.Windows.MessageBox.Show(this, en
                ? "Data location changed. Restart now to apply?"
                : "保存場所を変更しました。今すぐ再起動して反映しますか？",
            "PELSATO", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information)
            == System.Windows.MessageBoxResult.Yes)
            _app.Restart();
    }

    private void LoadSpec(object sender, RoutedEventArgs e)
    {
        SpecStatus.Text = L("取得中...", "Loading...");
        BtnLoadSpec.IsEnabled = false;
        // Collect runs on the thread pool, and the continuation is scheduled on the UI
        // synchronization context so it can update the controls directly.
        System.Threading.Tasks.Task.Run(() => _app.SystemInfoService.Collect())
            .ContinueWith(t =>
            {
                var info = t.Result;
                TxtSpec.Text = info.ToClipboardText();
                SpecStatus.Text = L("完了", "Done");
                BtnLoadSpec.IsEnabled = true;
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void CopySpec(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtSpec.Text))
        {
            SpecStatus.Text = L("先に「取得」を押してください。", "Load the spec first.");
            return;
        }
        try
        {
            // A failed write is turned into an exception so that the same catch reports it,
            // including the Win32 error code.
            if (!ClipboardText.TryWriteWithRetry(TxtSpec.Text, 40, 25))
                throw new InvalidOperationException($"clipboard busy (Win32 {ClipboardText.LastError})");
            SpecStatus.Text = L("クリップボードにコピーしました。", "Copied to clipboard.");
        }
        catch (Exception ex)
        {
            SpecStatus.Text = L("コピー失敗: ", "Copy failed: ") + ex.Message;
        }
    }

    private static void SelectComboByContent(ComboBox combo, string? content)
    {
        // Matching ignores case, and the first match wins.
        foreach (ComboBoxItem item in combo.Items)
            if (string.Equals(item.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        // With no match, the first item is selected; an empty combo keeps its selection unchanged.
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns an empty string, never null, when nothing is selected or the item has no content.
    /// </summary>
    private static string SelectedContent(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless the app is exiting, the close is cancelled and the window either hides to the
        // tray or asks the app to exit.
        if (!_app.IsExiting)
        {
            e.Cancel = true;
            if (_app.Settings.Basic.ResidentInTray)
            {
                Hide();
                if (_app.Settings.Basic.Notifications)
                    _app.Tray?.Notify("PELSATO", L("トレイで動作中です。アイコンから表示・終了できます。", "Running in the tray. Use the tray icon to show or exit."));
            }
            else
            {
                _app.ExitApp();
            }
            return;
        }
        // The base close runs only on a real exit.
        base.OnClosing(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        // Overlays are closed first, and a failure there is ignored, so ExitApp still runs.
        try { _app.OverlayManager.CloseAll(); } catch { /* ignore */ }
        _app.ExitApp();
    }
}
