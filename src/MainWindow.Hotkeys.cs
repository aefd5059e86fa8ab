/*
 * Keeps the settings window's translation, chat-notice, overlay, game-detection and hotkey panels
 * in step with the settings: it refreshes labels and previews from sliders and combos, maintains
 * the registered and excluded app lists with their display metadata, and rebuilds the hotkey table
 * from the hotkey service's bindings. Edits follow one order: change Settings, call Save(), then
 * have _app re-apply the change (Rebind, RefreshGameGate, SetOverlayEnabled) and redraw. The
 * _loading flag is shared with the toggle handlers: code that writes checkboxes from settings sets
 * it so ToggleOverlay and SetEditMode return without acting. Hotkey actions are fixed string keys
 * that must match across HotkeyLabel, GetHotkey, ResetHotkeys and ClearAllHotkeys.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App;

public partial class MainWindow : Window
{
    // ── 画面翻訳タブ ────

    /// <summary>選んだエンジンに合わせて説明文を切り替える。</summary>
    private void UpdateTransEngineUi()
    {
        // With no selection the tag becomes "edge", which, like any other unknown tag, takes the
        // default branch of the switch below.
        var tag = SelectedTag(CmbTransEngine) ?? "edge";
        TransEngineNote.Text = tag switch
        {
            "bing" => L(
                "画面の行をまとめて訳すため、単語だけのメニューやボタンが自然になります。そのぶん遅く、36行で約3.8秒（他の2つは約1秒）。",
                "Translates the lines of a screen together, so single-word menus and buttons read more naturally. In exchange it is slow: about 3.8 s for 36 lines, against about 1 s for the other two."),
            "google" => L(
                "速さはMicrosoft（高速）とほぼ同じで、訳文の自然さはMicrosoft（文脈重視）に近い設定です。送信先はGoogleになります。",
                "About as fast as Microsoft (fast), and close to Microsoft (context-aware) in how naturally it reads. Note that the text goes to Google instead."),
            _ => L(
                "最も速く、行の対応が崩れません。ただし1行ずつ独立に訳すため、単語だけのメニューやボタンは不自然になることがあります（Load→「負荷」など）。",
                "The fastest, and it can never mis-align a line. It does translate each line in isolation, though, so single-word menus and buttons can come out oddly (\"Load\" as \"weight\", say)."),
        };

        // Only "google" names the other service here; "edge", "bing" and any unknown tag show
        // Microsoft in the privacy notice.
        var sharer = tag == "google" ? "Google" : "Microsoft";
        TransPrivacy.Text = L(
            $"⚠ OCRはオフラインですが、読み取った文字は翻訳のため{sharer}の公開エンドポイントへ送信されます（応答しないときは他方へ自動で切り替わります）。APIキー不要・既定OFF・翻訳するときだけ通信します。",
            $"⚠ OCR is offline, but the text it reads is sent to {sharer}'s public endpoint to be translated (falling back to the other service if that one stops answering). No API key; off by default; it only sends while translating.");
    }

    /// <summary>文字サイズを下限・上限のラベルに反映する。</summary>
    private void UpdateFontSizeLabels()
    {
        // The "0" format rounds the slider value to a whole number, so 17.6 shows as "18 px".
        LblTransFontVal.Text = $"{SldTransFont.Value:0} px";
        // FormatMinFont is given the main size as well as the minimum, so the minimum label is
        // rebuilt together with the main one here.
        LblTransMinFontVal.Text = FormatMinFont(
            SldTransMinFont.Value, SldTransFont.Value);
    }

    private void UpdateTransSourceUi()
    {
        // Only the tag "WholeWindow" counts as whole-window mode; any other tag, or no selection,
        // shows the region list.
        var whole = SelectedTag(CmbTransSource) == "WholeWindow";
        GrpTransRegions.Visibility = whole ? Visibility.Collapsed : Visibility.Visible;
        TransSourceNote.Text = whole
            ? L("対象アプリのウィンドウ全体を翻訳します（対象アプリ未設定ならメイン画面全体）。",
                "Translates the whole target window — the whole primary screen if no target app is set.")
            : L("下に登録した範囲だけを翻訳します。",
                "Translates only the regions registered below.");
    }

    private void UpdateChatNoticeLabels()
    {
        // The opacity slider holds a fraction, so ×100 gives the percent: 0.85 shows as "85%".
        LblChatNoticeOpacityVal.Text = $"{SldChatNoticeOpacity.Value * 100:0}%";
        LblChatNoticeFontVal.Text = $"{SldChatNoticeFont.Value:0} px";
        LblChatNoticeDismissVal.Text = L(
            $"{SldChatNoticeDismiss.Value:0} 秒", $"{SldChatNoticeDismiss.Value:0} s");
        // The preview is repainted whenever these labels are refreshed, so one call covers both.
        UpdateChatNoticeSample();
    }

    /// <summary>チャット通知の外観プレビュー。</summary>
    private void UpdateChatNoticeSample()
    {
        // With no swatch selected, the preview uses the color saved in the settings.
        var hex = SelectedTag(CmbChatNoticeColor) ?? Settings.Translation.ChatNoticeTextColor;
        var color = Colors.White;
        try
        {
            // A string that fails to parse throws and is swallowed here, and a non-Color result is
            // ignored; in both cases the preview stays white.
            if (ColorConverter.ConvertFromString(hex) is Color c) color = c;
        }
        catch { /* 念のため */ }

        // The clamp keeps the preview font between 9 and 40 px whatever range the slider has.
        var fontPx = Math.Clamp(SldChatNoticeFont.Value, 9, 40);
        // Opacity is held to at least 0.10, so the background never goes fully transparent; 0.5 ×
        // 255 = 127.5, and the byte cast truncates it to 127.
        var opacity = (byte)(Math.Clamp(SldChatNoticeOpacity.Value, 0.10, 1.0) * 255);

        // The background color is a fixed near-black; only its alpha comes from the slider.
        ChatNoticeSample.Background = new SolidColorBrush(
            Color.FromArgb(opacity, 0x0E, 0x10, 0x14));
        // The border reuses the text color at alpha 0x66, about 40 %.
        ChatNoticeSample.BorderBrush = new SolidColorBrush(
            Color.FromArgb(0x66, color.R, color.G, color.B));

        ChatNoticeSampleMain.Foreground = new SolidColorBrush(color);
        ChatNoticeSampleMain.FontSize = fontPx;

        // The secondary line uses the text color at alpha 0xB0, so it reads as dimmer than the
        // main line.
        ChatNoticeSampleSub.Foreground = new SolidColorBrush(
            Color.FromArgb(0xB0, color.R, color.G, color.B));
        // One and a half pixels smaller than the main line, but never under 10.5: 20 gives 18.5,
        // and 11 gives 10.5.
        ChatNoticeSampleSub.FontSize = Math.Max(10.5, fontPx - 1.5);
        // Shown only when the checkbox is definitely checked; unchecked or indeterminate hides it.
        ChatNoticeSampleSub.Visibility = ChkBackTranslation.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateQuickDismissUi()
    {
        var repeating = ChkQuickRepeat.IsChecked == true;
        // Repeat mode overrides auto-dismiss: while repeating, the slider stays disabled whatever
        // the auto-dismiss box says.
        var autoDismiss = !repeating && ChkQuickAutoDismiss.IsChecked == true;

        SldQuickDismiss.IsEnabled = autoDismiss;
        LblQuickDismiss.Opacity = autoDismiss ? 1.0 : 0.5;
        // Math.Round rounds halves to even, so 4.5 shows "4 s" and 5.5 shows "6 s".
        LblQuickDismissVal.Text = repeating
            ? L("繰り返し中は無効", "n/a while repeating")
            : autoDismiss
                ? $"{(int)Math.Round(SldQuickDismiss.Value)} s"
                : L("自動で消さない", "stays open");
    }
    private void DeleteTranslateProfile()
    {
        // With no profile selected, nothing is deleted or saved.
        var name = SelectedTag(CmbTopProfile);
        if (name == null) return;
        // Deletes every profile whose name matches while ignoring case, so names differing only in
        // case go together.
        Settings.Translation.Profiles.RemoveAll(
            p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        Save();
        RefreshTransProfileList();
    }

    public void RefreshTranslationUi()
    {
        // The previous _loading value is restored rather than set to false, so a call made during
        // a larger load leaves the guard up.
        var was = _loading;
        _loading = true;
        ChkTranslateEnabled.IsChecked = Settings.Translation.Enabled;
        _loading = was;
        // Shows an empty status when the screen-translate service is absent.
        TransStatus.Text = _app.ScreenTranslate?.Status ?? "";
    }

    private void UpdateSortDirButtons()
    {
        // Each button shows the sort direction now stored for its list.
        BtnRegSortDir.Content = Settings.GameDetection.RegisteredSortAscending ? L("昇順 ↑", "Asc ↑") : L("降順 ↓", "Desc ↓");
        BtnExcSortDir.Content = Settings.GameDetection.ExcludedSortAscending ? L("昇順 ↑", "Asc ↑") : L("降順 ↓", "Desc ↓");
    }

    private void BackfillAppPaths()
    {
        var gd = Settings.GameDetection;
        // Collects names from both lists that lack a metadata entry with a non-blank path; the
        // case-insensitive set folds "Game.exe" and "game.exe" into one.
        var missing = gd.RegisteredExecutables.Concat(gd.ExcludedExecutables)
            .Where(n => !gd.AppMeta.Any(m => EqExe(m.Exe, n) && !string.IsNullOrWhiteSpace(m.Path)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // All paths already known: skip the process scan.
        if (missing.Count == 0) return;

        var changed = false;
        // Only apps running right now can have their path filled in; the rest stay missing until a
        // later call.
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // ProcessName has no extension, so ".exe" is appended to match the stored names:
                // process "game" becomes "game.exe".
                var exe = p.ProcessName + ".exe";
                if (!missing.Contains(exe)) continue;
                // The native lookup is tried first; MainModule is only the fallback, and its
                // exception for a process without access is swallowed.
                var path = NativeMethods.ProcessExePath(p.Id);
                if (string.IsNullOrWhiteSpace(path))
                {
                    try { path = p.MainModule?.FileName; } catch { /* 権限なし */ }
                }
                // UpsertAppMeta returns true when it added an entry or changed a path, which is
                // what marks the settings for saving.
                if (!string.IsNullOrWhiteSpace(path) && UpsertAppMeta(exe, path))
                {
                    changed = true;
                    // Removing the name makes later processes with the same name skip, and lets
                    // the loop end early once the set is empty.
                    missing.Remove(exe);
                }
            }
            catch { /* 情報が取れないプロセス */ }
            finally { p.Dispose(); }
            if (missing.Count == 0) break;
        }
        // Saves only when some path was actually recorded.
        if (changed) Save();
    }

    /// <summary>現在起動中のアプリから追加する。</summary>
    private void AddFromOpenApps(List<string> list, bool forExclude)
    {
        var dlg = new ProcessPickerWindow(forExclude) { Owner = this };
        // Cancelling the picker changes nothing.
        if (dlg.ShowDialog() != true) return;

        var changed = false;
        foreach (var (exe, path) in dlg.SelectedApps)
        {
            // The EqExe check stops duplicates in the list, but the metadata below is still
            // updated for an exe that was already listed.
            if (!list.Any(x => EqExe(x, exe)))
            {
                list.Add(exe);
                changed = true;
            }
            if (UpsertAppMeta(exe, path)) changed = true;
        }
        // Nothing is saved or refreshed when every picked app was already listed with the same
        // path.
        if (!changed) return;

        Save();
        RefreshGameLists();
        // The game gate is refreshed because the registered or excluded list has changed.
        _app.RefreshGameGate();
    }

    /// <summary>表示情報を新規作成・パス補完する。呼び出し側で Save() する。</summary>
    private bool UpsertAppMeta(string exe, string path)
    {
        var meta = Settings.GameDetection.AppMeta;
        var cur = meta.FirstOrDefault(x => EqExe(x.Exe, exe));
        // A new entry takes the path as given, even a blank one, and gets the current time as its
        // added time.
        if (cur == null)
        {
            meta.Add(new GameAppMeta { Exe = exe, Path = path, AddedAt = DateTimeOffset.Now });
            return true;
        }
        // An existing entry only takes a non-blank path that differs ignoring case, so a blank
        // path never erases a stored one.
        if (!string.IsNullOrWhiteSpace(path)
            && !string.Equals(cur.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            cur.Path = path;
            return true;
        }
        return false;
    }

    private void RemoveSelected(List<string> list, ListBox box)
    {
        // Does nothing unless the selection is a GameAppRow.
        if (box.SelectedItem is not GameAppRow row) return;
        // Every entry matching EqExe goes, so duplicates are removed together.
        list.RemoveAll(x => EqExe(x, row.Exe));
        var gd = Settings.GameDetection;
        // Metadata is kept while the exe is still in the other list, and dropped only once it is
        // in neither.
        if (!gd.RegisteredExecutables.Any(x => EqExe(x, row.Exe))
            && !gd.ExcludedExecutables.Any(x => EqExe(x, row.Exe)))
        {
            gd.AppMeta.RemoveAll(m => EqExe(m.Exe, row.Exe));
        }

        Save();
        RefreshGameLists();
        _app.RefreshGameGate();
    }

    private void OpenAppFolder_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the sender's DataContext, so one handler serves each row's button.
        if ((sender as FrameworkElement)?.DataContext is not GameAppRow row
            || string.IsNullOrWhiteSpace(row.Path)) return;
        try
        {
            // For an existing file, explorer's /select opens its folder with the file highlighted;
            // otherwise the folder is opened if it exists, and if neither exists nothing happens.
            // Quoting keeps paths with spaces intact.
            if (System.IO.File.Exists(row.Path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{row.Path}\"") { UseShellExecute = true });
            else
            {
                var dir = System.IO.Path.GetDirectoryName(row.Path);
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            }
        }
        catch (Exception ex) { _app.Log.Warn($"Open app folder failed: {ex.Message}"); }
    }

    public void UpdateGameDetection(GameDetectionState state)
    {
        // A null foreground exe shows as "(unknown)".
        var fg = state.ForegroundExe ?? "(unknown)";
        // " [GAME]" is appended only when a game is detected.
        GameCurrent.Text = L($"現在のアクティブ: {fg}", $"Foreground: {fg}")
            + (state.GameDetected ? "  [GAME]" : "");
        DashGameState.Text = state.GameDetected
            ? L($"検出ゲーム: {fg}", $"Detected game: {fg}")
            : L($"検出ゲーム: なし (前面: {fg})", $"Detected game: none (foreground: {fg})");
    }

    // ── 文字の色スウォッチ（選択中の色を表示）───────────────────────────
    private void UpdateTextColorSwatch()
    {
        // A null or unparsable color throws, and the swatch falls back to white.
        try
        {
            TextColorSwatch.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(Settings.Overlay.TextColor));
        }
        catch
        {
            TextColorSwatch.Background = Brushes.White;
        }
    }

    // ── WinForms の色ダイアログで任意の RGB を指定 ──

    private void PickTextColor()
    {
        // FullOpen opens the custom-color part of the dialog straight away; the using disposes it
        // when the method returns.
        using var dlg = new Forms.ColorDialog { FullOpen = true, AnyColor = true };
        // 既定 色を現在のプレビュー色に合わせる
        try
        {
            // Seeds the dialog with the current color; alpha is dropped because only R, G and B
            // are passed.
            var c = (Color)ColorConverter.ConvertFromString(Settings.Overlay.TextColor);
            dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }
        catch { /* 不正な色なら既定のまま */ }

        // Cancelling leaves the stored color untouched.
        if (dlg.ShowDialog() != Forms.DialogResult.OK) return;

        // Stored as uppercase "#RRGGBB": R=255, G=128, B=0 becomes "#FF8000".
        Settings.Overlay.TextColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        UpdateTextColorSwatch();
        ApplyOverlay();
    }

    // ── ゲーム中オーバーレイ ──

    private void ToggleOverlay(bool enabled)
    {
        // While SyncFromSettings writes the checkboxes, the handlers end up here and return, so
        // the values just read are not sent back to the app.
        if (_loading) return;
        _app.SetOverlayEnabled(enabled);
        UpdateDashboardStatic();
    }

    private void SetEditMode(bool enabled)
    {
        if (_loading) return;
        _app.SetOverlayEditMode(enabled);
    }

    public void SyncFromSettings()
    {
        var was = _loading;
        _loading = true;
        ChkOverlayEnabled.IsChecked = Settings.Overlay.Enabled;
        ChkEditMode.IsChecked = Settings.Overlay.EditMode;
        _loading = was;
        // The dashboard is refreshed after the guard is lowered, whatever the checkbox values
        // were.
        UpdateDashboardStatic();
    }

    // ── ホットキー UI（GUI から変更可能）──

    private static string HotkeyLabel(string action) => action switch
    {
        "openSettings" => L("設定画面を開く", "Open settings"),
        "toggleOverlay" => L("オーバーレイ ON/OFF", "Toggle overlay"),
        "toggleEditMode" => L("編集モード", "Edit mode"),
        "screenshot" => L("スクリーンショット", "Screenshot"),
        "areaCapture" => L("領域キャプチャ", "Area capture"),
        "windowCapture" => L("ウィンドウキャプチャ", "Window capture"),
        "toggleTranslate" => L("画面翻訳 ON/OFF", "Toggle screen translation"),
        "quickTranslate" => L("クイック翻訳（範囲選択）", "Quick translate (select region)"),
        "chatTranslate" => L("チャット翻訳（翻訳してクリップボード）", "Chat translation (translate to clipboard)"),
        "chatTranslateReplace" => L("チャット翻訳（翻訳して置き換え）", "Chat translation (translate and replace)"),
        "audioMixer" => L("音声ミキサーを開く", "Open audio mixer"),
        "toggleMicMute" => L("マイクのミュート", "Toggle mic mute"),
        "toggleSpeakerMute" => L("スピーカーのミュート", "Toggle speaker mute"),
        "recordFull" => L("録画: 全画面", "Record: full screen"),
        "recordRegion" => L("録画: 領域指定", "Record: region"),
        "recordWindow" => L("録画: アクティブウィンドウ", "Record: active window"),
        "videoEditor" => L("動画編集を開く", "Open video editor"),
        _ => action,
    };

    /// <summary>ホットキー欄を再描画する。</summary>
    private void RefreshHotkeyLabels()
    {
        // Redrawing the whole table also redraws the labels.
        RefreshHotkeyStatus();
    }

    public void RefreshHotkeyStatus()
    {
        // Without a hotkey service, the existing rows are left as they are.
        if (_app.Hotkeys == null) return;

        // Rows are rebuilt from scratch on each call, which drops the old buttons along with their
        // handlers.
        HotkeyRows.Children.Clear();

        foreach (var b in _app.Hotkeys.Bindings)
        {
            // A blank key counts as unassigned: gray "(unassigned)", a dash for status, and a
            // disabled Clear button.
            var isUnassigned = string.IsNullOrWhiteSpace(b.KeyText);

            // 1行: Action | Key | Status | Change | Clear
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // Name, key and the two buttons have fixed widths; the status column takes the
            // remaining space and trims long reasons with an ellipsis.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

            var nameTb = new TextBlock
            {
                Text = HotkeyLabel(b.Action),
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameTb, 0);

            var keyTb = new TextBlock
            {
                Text = isUnassigned ? L("(未割当)", "(unassigned)") : b.KeyText,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
                Foreground = isUnassigned ? Brushes.Gray : Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(keyTb, 1);

            // Status is a dash when unassigned, "OK" when registered, and otherwise "NG" with the
            // reason from HotkeyFailureText.
            var statusTb = new TextBlock
            {
                Text = isUnassigned ? "—" : b.Registered ? "OK" : "NG (" + HotkeyFailureText(b.Error) + ")",
                Foreground = isUnassigned ? Brushes.Gray
                    : b.Registered ? Brushes.LightGreen : Brushes.IndianRed,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(statusTb, 2);

            // Each button's handler captures this row's action string, so Change and Clear act on
            // the row they sit in.
            var captureAction = b.Action;
            var changeBtn = new Button
            {
                Content = L("変更", "Change"),
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            changeBtn.Click += (_, _) => RebindHotkey(captureAction);
            Grid.SetColumn(changeBtn, 3);

            var clearBtn = new Button
            {
                Content = L("クリア", "Clear"),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = !isUnassigned,
            };
            clearBtn.Click += (_, _) => ClearHotkey(captureAction);
            Grid.SetColumn(clearBtn, 4);

            row.Children.Add(nameTb);
            row.Children.Add(keyTb);
            row.Children.Add(statusTb);
            row.Children.Add(changeBtn);
            row.Children.Add(clearBtn);
            HotkeyRows.Children.Add(row);
        }
    }

    /// <summary>専用の入力画面でキーを押して割り当てる。</summary>
    private void RebindHotkey(string action)
    {
        var current = GetHotkey(action);
        var dlg = new HotkeyCaptureDialog(action, current) { Owner = this };
        // A cancelled dialog or a blank result changes nothing; clearing is done through
        // ClearHotkey instead.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result)) return;

        var newDef = dlg.Result;

        // action 重複割り当てを防ぐ
        var conflict = _app.Hotkeys.FindConflict(action, newDef);
        // If another action already uses the key, only the message is shown; the old setting stays
        // and nothing is saved.
        if (conflict != null)
        {
            HotkeyInfo.Text = L(
                $"『{newDef}』は別のアクション（{conflict}）が使用中です。",
                $"'{newDef}' is already used by another action ({conflict}).");
            return;
        }

        // The new key is stored and saved before registering, so it is kept even when registration
        // fails and the row then shows NG.
        SetHotkey(action, newDef);
        Save();
        var res = _app.Hotkeys.Rebind(action, newDef);

        RefreshHotkeyStatus();
        // The message names the raw action key, not its display label.
        HotkeyInfo.Text = res.Registered
            ? L($"{action} を {newDef} に変更しました。", $"Changed {action} to {newDef}.")
            : L($"{action} を {newDef} に設定しましたが、登録できませんでした（{HotkeyFailureText(res.Error)}）。別のキーをお試しください。",
                $"Set {action} to {newDef}, but it couldn't be registered ({HotkeyFailureText(res.Error)}). Try a different key.");
        HotkeyInfo.Foreground = res.Registered ? Brushes.LightGreen : Brushes.IndianRed;
    }

    /// <summary>
    /// Known error codes get their own text; any other value, null included, gets the generic
    /// "can't register".
    /// </summary>
    private string HotkeyFailureText(string error)
        => error switch
        {
            "in-use" => L("使用中", "in use"),
            "invalid" => L("キーの指定が不正", "invalid key"),
            _ => L("登録できません", "can't register"),
        };

    private void ResetHotkeys()
    {
        // Defaults are read from a new HotkeySettings instance, so they are whatever its initial
        // values are.
        var d = new HotkeySettings();
        foreach (var a in new[] { "openSettings", "toggleOverlay", "toggleEditMode",
            "screenshot", "areaCapture", "windowCapture", "toggleTranslate", "quickTranslate",
            "chatTranslate", "chatTranslateReplace", "audioMixer", "toggleMicMute", "toggleSpeakerMute",
            "recordFull", "recordRegion", "recordWindow", "videoEditor", })
        {
            // This switch must use the same action names as GetHotkey; an unknown name maps to "",
            // which leaves that action unassigned.
            var k = a switch
            {
                "openSettings" => d.OpenSettings,
                "toggleOverlay" => d.ToggleOverlay,
                "toggleEditMode" => d.ToggleEditMode,
                "screenshot" => d.Screenshot,
                "areaCapture" => d.AreaCapture,
                "windowCapture" => d.WindowCapture,
                "toggleTranslate" => d.ToggleTranslate,
                "quickTranslate" => d.QuickTranslate,
                "chatTranslate" => d.ChatTranslate,
                "chatTranslateReplace" => d.ChatTranslateReplace,
                "audioMixer" => d.OpenAudioMixer,
                "toggleMicMute" => d.ToggleMicMute,
                "toggleSpeakerMute" => d.ToggleSpeakerMute,
                "recordFull" => d.RecordFull,
                "recordRegion" => d.RecordRegion,
                "recordWindow" => d.RecordWindow,
                "videoEditor" => d.OpenVideoEditor,
                _ => "",
            };
            // Each action is stored and rebound in turn, with one Save after the loop.
            SetHotkey(a, k);
            _app.Hotkeys.Rebind(a, k);
        }
        Save();
        RefreshHotkeyStatus();
        HotkeyInfo.Text = L("既定のホットキーに戻しました。", "Reset to default hotkeys.");
        HotkeyInfo.Foreground = Brushes.LightGreen;
    }

    private void ClearHotkey(string action)
    {
        // The empty string is what the table treats as unassigned, and rebinding with it applies
        // the change to the hotkey service.
        SetHotkey(action, "");
        _app.Hotkeys.Rebind(action, "");
        Save();
        RefreshHotkeyStatus();
        HotkeyInfo.Text = L($"{HotkeyLabel(action)} を未割当にしました。",
            $"Cleared {HotkeyLabel(action)}.");
        HotkeyInfo.Foreground = Brushes.Gray;
    }

    private void ClearAllHotkeys()
    {
        // Uses the same action list as ResetHotkeys and clears each entry the same way ClearHotkey
        // does, with one Save at the end.
        foreach (var a in new[] { "openSettings", "toggleOverlay", "toggleEditMode",
            "screenshot", "areaCapture", "windowCapture", "toggleTranslate", "quickTranslate",
            "chatTranslate", "chatTranslateReplace", "audioMixer", "toggleMicMute", "toggleSpeakerMute",
            "recordFull", "recordRegion", "recordWindow", "videoEditor", })
        {
            SetHotkey(a, "");
            _app.Hotkeys.Rebind(a, "");
        }
        Save();
        RefreshHotkeyStatus();
        HotkeyInfo.Text = L("すべてのホットキーを未割当にしました。", "Cleared all hotkeys.");
        HotkeyInfo.Foreground = Brushes.Gray;
    }

    /// <summary>
    /// "audioMixer" and "videoEditor" map to OpenAudioMixer and OpenVideoEditor; any unknown action
    /// returns "", which the capture dialog receives as the current key.
    /// </summary>
    private string GetHotkey(string action) => action switch
    {
        "openSettings" => Settings.Hotkeys.OpenSettings,
        "toggleOverlay" => Settings.Hotkeys.ToggleOverlay,
        "toggleEditMode" => Settings.Hotkeys.ToggleEditMode,
        "screenshot" => Settings.Hotkeys.Screenshot,
        "areaCapture" => Settings.Hotkeys.AreaCapture,
        "windowCapture" => Settings.Hotkeys.WindowCapture,
        "toggleTranslate" => Settings.Hotkeys.ToggleTranslate,
        "quickTranslate" => Settings.Hotkeys.QuickTranslate,
        "chatTranslate" => Settings.Hotkeys.ChatTranslate,
        "chatTranslateReplace" => Settings.Hotkeys.ChatTranslateReplace,
        "audioMixer" => Settings.Hotkeys.OpenAudioMixer,
        "toggleMicMute" => Settings.Hotkeys.ToggleMicMute,
        "toggleSpeakerMute" => Settings.Hotkeys.ToggleSpeakerMute,
        "recordFull" => Settings.Hotkeys.RecordFull,
        "recordRegion" => Settings.Hotkeys.RecordRegion,
        "recordWindow" => Settings.Hotkeys.RecordWindow,
        "videoEditor" => Settings.Hotkeys.OpenVideoEditor,
        _ => "",
    };
}
