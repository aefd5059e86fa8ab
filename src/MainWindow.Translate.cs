/*
 * Backs the screen-translation settings tab. It builds the filtered and sorted game list rows,
 * fills the OCR language, OCR pack, target-app, region and profile lists, and runs OCR language
 * pack install and removal. Region and profile edits change Settings.Translation, call Save, then
 * rebuild the matching list, so list indexes stay in step with the settings collections. Profiles
 * copy translation fields in both directions, with fresh TransRegion objects each way so a profile
 * and the live settings never share region instances. OcrPackOp and CancelOcrPack share
 * _ocrPackCts, which is non-null only while a pack operation runs and also serves as the busy
 * flag.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PelsaTo.App.Models;
using PelsaTo.App.Services;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;
using WinRectF = System.Drawing.RectangleF;
using WinColor = System.Drawing.Color;

namespace PelsaTo.App;

public partial class MainWindow
{

    /// <summary>
    /// Each name is matched against AppMeta by case-insensitive exe name; a name without metadata
    /// gets a null path and AddedAt of MinValue, so it sorts as the oldest under "Added". The query
    /// is lazy, so the file and folder checks run only when ToList executes.
    /// </summary>
    private List<GameAppRow> BuildGameRows(List<string> names, string search, string sortMode, bool ascending)
    {
        var meta = Settings.GameDetection.AppMeta;
        IEnumerable<GameAppRow> rows = names.Select(n =>
        {
            // This is a linear scan per name, and if AppMeta holds duplicate entries for one exe,
            // the first one wins.
            var m = meta.FirstOrDefault(x => EqExe(x.Exe, n));
            var path = m?.Path;
            // フォルダを開けるのは「存在する場合」だけ。
            var exists = !string.IsNullOrWhiteSpace(path) &&
                         (File.Exists(path) ||
                          Directory.Exists(Path.GetDirectoryName(path) ?? ""));
            // CanOpenFolder is true when either the file or just its parent directory exists, so
            // an exe that was moved out of a folder that still exists can still open that folder.
            return new GameAppRow
                   {
                       Exe         = n,
                       Path        = path,
                       AddedAt     = m?.AddedAt ?? DateTimeOffset.MinValue,
                       PathText    = string.IsNullOrWhiteSpace(path) ? L("パス不明", "path unknown") : ShortenPath(path),
                       CanOpenFolder = exists,
                       FolderTip   = L("フォルダを開く", "Open folder"),
                   };
        });
        // The trimmed query matches the exe name or the full stored path (not the shortened
        // PathText) case-insensitively; a row with a null path can match only on its exe name.
        if(!string.IsNullOrWhiteSpace(search))
        {
            string q = search.Trim();
            rows = rows.Where(r => r.Exe.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                   (r.Path?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        // Any other sortMode, including null, sorts by name. Under "Added", ties on AddedAt are
        // broken by exe name ascending even when the main order is descending.
        if(string.Equals(sortMode, "Added", StringComparison.OrdinalIgnoreCase))
        {
            rows  = ascending ? rows.OrderBy(r => r.AddedAt).ThenBy(r => r.Exe, StringComparer.OrdinalIgnoreCase)
                      : rows.OrderByDescending(r => r.AddedAt).ThenBy(r => r.Exe, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            rows = ascending ? rows.OrderBy(r => r.Exe, StringComparer.OrdinalIgnoreCase)
                             : rows.OrderByDescending(r => r.Exe, StringComparer.OrdinalIgnoreCase);
        }
        return rows.ToList();
    }

    private static bool EqExe(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // パスは長くてカード幅を押し広げるため、先頭を省いて表示する。
    private static string ShortenPath(string path, int maxSegments = 3)
    {
        // For example, "C:\Games\Foo\bin\game.exe" splits into 5 parts, giving
        // "…\Foo\bin\game.exe"; a path of 3 or fewer segments is returned untouched with its
        // original separators.
        var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length <= maxSegments) return path;
        return "…\\" + string.Join("\\", parts[^maxSegments..]);
    }


    // ---------------------------------------------------------- OCR言語パック（もじよみ）

    private void PopulateOcrLanguages()
    {
        // The list is cleared first so repeated calls never duplicate entries; the entry with an
        // empty Tag is the auto choice, and pack names use the English form only when Lang is
        // "en".
        CmbOcrLang.Items.Clear();
        // 先頭は常に「自動（プロファイル）」。
        CmbOcrLang.Items.Add(new ComboBoxItem { Content = L("自動 (プロファイル)", "Auto (profile)"), Tag = "" });
        bool en = PelsaTo.App.Helpers.Loc.Lang == "en";
        foreach(OcrLang l in _app.Ocr.AvailableLanguages)
            CmbOcrLang.Items.Add(new ComboBoxItem { Content = l.Name(en), Tag = l.Tag });
    }

    /// <summary>対象アプリの候補 — いまウィンドウを持って起動しているアプリ。</summary>
    private void PopulateTargetExes()
    {
        // The saved value is read before the list is cleared. Only processes with a main window
        // and a non-blank title are listed, exe names are deduplicated case-insensitively, names
        // in _exeSkip are left out, and titles over 40 characters are cut to 40 plus an ellipsis.
        string saved = Settings.Translation.TargetExe;
        CmbTransTargetExe.Items.Clear();
        CmbTransTargetExe.Items.Add(new ComboBoxItem { Content = L("(なし)", "(none)"), Tag = "" });
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any exception while reading one process is swallowed and that process is skipped, and
        // the finally disposes every Process object, including ones passed over by continue.
        foreach(Process p in Process.GetProcesses())
            try
            {
                if(p.MainWindowHandle == IntPtr.Zero) continue;
                string title = p.MainWindowTitle;
                if(string.IsNullOrWhiteSpace(title)) continue;
                string exe = p.ProcessName + ".exe";
                if(_exeSkip.Contains(exe) || !seen.Add(exe)) continue;
                if(title.Length > 40) title = title.Substring(0, 40) + "…";
                CmbTransTargetExe.Items.Add(new ComboBoxItem { Content = exe + "  —  " + title, Tag = exe });
            }
            catch
            {
            }
            finally
            {
                p.Dispose();
            }
        // 保存済みの値は、起動していなくても残しておく。
        if(!string.IsNullOrEmpty(saved) && !seen.Contains(saved))
            CmbTransTargetExe.Items.Add(new ComboBoxItem { Content = saved + L("（未起動）", " (not running)"), Tag = saved });
    }

    /// <summary>
    /// A FullWindow region shows the whole-window label whatever its coordinates; otherwise it
    /// shows, for example, "300×120 @ (40,60)".
    /// </summary>
    private string RegionLabel(TransRegion r)
    {
        if(r.FullWindow) return L("ウィンドウ全体", "Whole window");
        return $"{r.Width}×{r.Height} @ ({r.X},{r.Y})";
    }

    /// <summary>
    /// The previous selection index is restored only if it is still in range, so removing the last
    /// region leaves nothing selected.
    /// </summary>
    private void RefreshRegionList()
    {
        int sel = LstTransRegions.SelectedIndex;
        LstTransRegions.Items.Clear();
        foreach(TransRegion r in Settings.Translation.Regions)
            LstTransRegions.Items.Add(RegionLabel(r));
        if(sel >= 0 && sel < LstTransRegions.Items.Count) LstTransRegions.SelectedIndex = sel;
    }

    private void PopulateOcrPacks()
    {
        CmbOcrPack.Items.Clear();
        // Entries keep the order of OcrPackService.Common and the first one is preselected.
        foreach((string tag, string label) in OcrPackService.Common)
            CmbOcrPack.Items.Add(new ComboBoxItem { Content = $"{label} ({tag})", Tag = tag });
        if(CmbOcrPack.Items.Count > 0) CmbOcrPack.SelectedIndex = 0;
    }

    /// <summary>言語パックの導入・削除。</summary>
    private async Task OcrPackOp(bool install)
    {
        // A non-null token source means an operation is already running, so a second click returns
        // at once; an empty pack tag also returns without touching the UI.
        if(_ocrPackCts != null) return;
        string tag = SelectedTag(CmbOcrPack);
        if(string.IsNullOrEmpty(tag)) return;

        // 再起動が保留中だと導入がほぼ必ず失敗する。
        //先に開始してから待たされるより、動かす前に確認する。
        if(install && OcrPackService.IsRebootPending() &&
           MessageBox.Show(this,
                           L("Windowsの再起動が保留中です。この状態ではOCR言語パックのインストールはほぼ失敗します。\n" +
                             "先にPC（Windows）を再起動してから、もう一度お試しください。\n\n" +
                             "このまま実行しますか？",
                             "A Windows restart is pending. The OCR language pack install will almost certainly fail in this state.\n" +
                             "Please restart your PC (Windows) first, then try again.\n\n" +
                             "Proceed anyway?"),
                           "PELSATO", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            OcrPackStatus.Text = L("インストール中止: 先にWindowsを再起動してください。", "Install cancelled: restart Windows first.");
            return;
        }

        // The token source is created only after the restart prompt passes, so declining at the
        // prompt leaves the buttons and progress bar unchanged.
        _ocrPackCts          = new CancellationTokenSource();
        BtnOcrInstall.IsEnabled  = false;
        BtnOcrRemove.IsEnabled   = false;
        BtnOcrCancel.IsEnabled   = true;
        PbOcrPack.Visibility     = Visibility.Visible;
        PbOcrPack.IsIndeterminate = true;
        OcrPackStatus.Text       = install ? L("導入中… (" + tag + ") 数分かかる場合があります", "Installing… (" + tag + ") this may take minutes")
                                               : L("削除中… (" + tag + ")", "Uninstalling… (" + tag + ")");
        // The finally restores the buttons and progress bar and disposes the token source on every
        // path out of this block: failure, success, declined or accepted restart, or an exception.
        try
        {
            (bool ok, string msg) = install
                                        ? await _app.OcrPack.InstallAsync(tag, _ocrPackCts.Token)
                                        : await _app.OcrPack.RemoveAsync(tag, _ocrPackCts.Token);

            // 一覧の再読み込み前に選択中の値を退避し、再構築後に戻す。
            _app.Ocr.RefreshAvailableLanguages();
            // The selection is read after the language list is refreshed but before the combo is
            // rebuilt; if nothing was selected, the saved OcrLanguage is used instead.
            string restore = SelectedTag(CmbOcrLang);
            PopulateOcrLanguages();
            SelectComboByTag(CmbOcrLang, restore ?? Settings.Translation.OcrLanguage);
            // On failure the combo has already been rebuilt, and only the error message is shown.
            if(!ok)
            {
                OcrPackStatus.Text = "✗ " + msg;
                return;
            }
            // The check uses LangMatches, so installing pack "ja-JP" counts as present if "ja" is
            // listed.
            bool present = _app.Ocr.AvailableLanguages.Any(l => LangMatches(l.Tag, tag));
            // If the list already reflects the change, the work is done here. Otherwise the
            // service reported success but the list is unchanged, so the code below reports that a
            // restart is needed and asks about one.
            if(install ? present : !present)
            {
                OcrPackStatus.Text = "✓ " + msg;
                if(install)
                {
                    var l = _app.Ocr.AvailableLanguages.FirstOrDefault(x => LangMatches(x.Tag, tag));
                    // The combo selects the listed tag, which may differ from the pack tag: pack
                    // "ja-JP" selects a listed "ja".
                    if(l.Tag != null) SelectComboByTag(CmbOcrLang, l.Tag);
                }
                return;
            }
            OcrPackStatus.Text = install ? L("✓ 導入完了 (" + tag + ")。OCR言語一覧に反映するには再起動が必要です。",
                                               "✓ Installed (" + tag + "). A restart is required for it to appear in the OCR language list.")
                                     : L("✓ 削除完了 (" + tag + ")。一覧から消すには再起動が必要です。",
                                         "✓ Removed (" + tag + "). A restart is required for it to disappear from the list.");
            // 一覧がまだ変わらないので、状況を伝えてから再起動するかを聞く。
            string ask = install
                             ? L("OCR言語パック『" + tag + "』を導入しました。\nOCR言語(読み取り言語)の一覧に反映するにはPELSATOの再起動が必要です。\n今すぐ再起動しますか？",
                                 "Installed the OCR language pack '" + tag + "'.\nPELSATO must restart for it to appear in the OCR (recognition) language list.\nRestart now?")
                             : L("OCR言語パック『" + tag + "』を削除しました。\n一覧から消すにはPELSATOの再起動が必要です。\n今すぐ再起動しますか？",
                                 "Removed the OCR language pack '" + tag + "'.\nPELSATO must restart for it to leave the list.\nRestart now?");
            // Only Yes restarts; on No the restart-needed status text stays.
            if(MessageBox.Show(this, ask, "PELSATO", MessageBoxButton.YesNo, MessageBoxImage.Information) ==
               MessageBoxResult.Yes)
                _app.Restart();
        }
        finally
        {
            PbOcrPack.IsIndeterminate = false;
            PbOcrPack.Visibility      = Visibility.Collapsed;
            BtnOcrInstall.IsEnabled   = true;
            BtnOcrRemove.IsEnabled    = true;
            BtnOcrCancel.IsEnabled    = false;
            _ocrPackCts.Dispose();
            _ocrPackCts = null;
        }
    }

    /// <summary>言語パックのタグ照合（例: ja-JP と ja の一致）。</summary>
    private static bool LangMatches(string a, string b)
    {
        // Null or empty tags never match. "ja-JP" against "ja" fails the exact check but both
        // prefixes are "ja", so it returns true; the prefix test likewise makes "en-US" match
        // "en-GB".
        if(string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        if(a.Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
        return a.Split('-')[0].Equals(b.Split('-')[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This does nothing when no operation is running. It disables the cancel button so it can't be
    /// pressed twice and only signals the token; resetting the UI is left to OcrPackOp's finally.
    /// </summary>
    private void CancelOcrPack()
    {
        if(_ocrPackCts == null) return;
        BtnOcrCancel.IsEnabled = false;
        OcrPackStatus.Text     = L("中止しています…", "Cancelling…");
        _ocrPackCts.Cancel();
    }

    /// <summary>読み取り範囲を追加。対象アプリが指定されている場合、対象アプリのウィンドウ上で決めた範囲を、対象アプリ基準の座標に直して保存する。</summary>
    private void AddTranslateRegion()
    {
        // 範囲は共通選択UIで決める。
        Int32Rect? picked = _app.PickRegion("recordRegion");
        // A null result or a width of zero or less aborts; the height is not checked.
        if(picked is not { Width: > 0 } r) return;
        int x = r.X, y = r.Y;
        // With a target exe, screen coordinates are made relative to that window's origin: a pick
        // at (500,300) with the window at (100,50) is stored as (400,250). Without one, screen
        // coordinates are stored unchanged.
        string exe = Settings.Translation.TargetExe;
        if(!string.IsNullOrWhiteSpace(exe))
        {
            // 画面原点での指定を、対象アプリのウィンドウ基準に直す。
            if(!ScreenTranslateService.TryGetTargetWindowOrigin(exe, out int ox, out int oy))
            {
                NotifyInfo(L("対象アプリのウィンドウが見つかりません。アプリを起動して『対象アプリ』に選んでから範囲を追加してください。",
                             "Target app window not found. Launch it and pick it as the Target app before adding a region."));
                return;
            }
            x -= ox;
            y -= oy;
        }
        Settings.Translation.Regions.Add(new TransRegion { X = x, Y = y, Width = r.Width, Height = r.Height });
        Save();
        RefreshRegionList();
    }

    private void RemoveSelectedRegion()
    {
        // The list index equals the Regions index because RefreshRegionList adds exactly one item
        // per region in the same order.
        int idx = LstTransRegions.SelectedIndex;
        if(idx < 0 || idx >= Settings.Translation.Regions.Count) return;
        Settings.Translation.Regions.RemoveAt(idx);
        Save();
        RefreshRegionList();
    }

    private void RefreshTransProfileList()
    {
        // The earlier _loading value is put back rather than forced to false, so this can run
        // inside a caller that has already raised it. The selection is restored by name, or else
        // the first profile is chosen.
        bool wasLoading = _loading;
        _loading = true;
        string? sel = SelectedTag(CmbTopProfile);
        CmbTopProfile.Items.Clear();
        foreach(TranslateProfile p in Settings.Translation.Profiles)
            CmbTopProfile.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Name });
        if(sel != null) SelectComboByTag(CmbTopProfile, sel);
        else if(CmbTopProfile.Items.Count > 0) CmbTopProfile.SelectedIndex = 0;
        _loading = wasLoading;
    }

    /// <summary>翻訳プロファイルを更新（同名なら上書き・なければ新規追加）。</summary>
    private void SaveTranslateProfile()
    {
        // Names match case-insensitively, so saving "game" over an existing "Game" overwrites it
        // and keeps the stored "Game" spelling.
        string name = TxtProfName.Text?.Trim();
        if(string.IsNullOrWhiteSpace(name)) { NotifyInfo(L("プロファイル名を入力してください。", "Enter a profile name.")); return; }
        TranslationSettings t = Settings.Translation;
        TranslateProfile? prof = t.Profiles.FirstOrDefault(p =>
                                                               string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if(prof == null)
        {
            prof = new TranslateProfile { Name = name };
            t.Profiles.Add(prof);
        }
        prof.TargetExe          = t.TargetExe;
        prof.TargetLanguage     = t.TargetLanguage;
        prof.OcrLanguage        = t.OcrLanguage;
        prof.OcrScale           = t.OcrScale;
        prof.OcrEnhance         = t.OcrEnhance;
        prof.OcrAutoLanguage    = t.OcrAutoLanguage;
        prof.IntervalMs         = t.IntervalMs;
        prof.Opacity            = t.Opacity;
        prof.FontSize           = t.FontSize;
        prof.MinFontSize        = t.MinFontSize;
        prof.TextColor          = t.TextColor;
        prof.AlwaysTryOtherOcrLanguages = t.AlwaysTryOtherOcrLanguages;
        prof.WholeWindow                = t.WholeWindow;
        // Fresh copies of X, Y, Width and Height are taken so that later edits to the live region
        // list do not change the saved profile.
        prof.Regions            = t.Regions.Select(r => new TransRegion { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height })
                                           .ToList();
        Save();
        RefreshTransProfileList();
        SelectComboByTag(CmbTopProfile, name);
        NotifyInfo(L("プロファイル『" + name + "』を保存しました。", "Saved profile '" + name + "'."));
    }

    /// <summary>翻訳プロファイルを適用（名前指定で入力欄にも読み込む）。</summary>
    private void LoadProfileByName(string name)
    {
        // An unknown name returns silently, with no settings or controls changed.
        TranslateProfile? prof = Settings.Translation.Profiles.FirstOrDefault(p =>
                                                                                   string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if(prof == null) return;
        TranslationSettings t = Settings.Translation;
        t.TargetExe     = prof.TargetExe;
        t.TargetLanguage = prof.TargetLanguage;
        t.OcrLanguage   = prof.OcrLanguage;
        t.OcrScale      = prof.OcrScale;
        t.OcrEnhance    = prof.OcrEnhance;
        t.OcrAutoLanguage = prof.OcrAutoLanguage;
        t.IntervalMs    = prof.IntervalMs;
        t.Opacity       = prof.Opacity;
        t.FontSize      = prof.FontSize;
        t.MinFontSize   = prof.MinFontSize;
        t.TextColor     = prof.TextColor;
        t.AlwaysTryOtherOcrLanguages = prof.AlwaysTryOtherOcrLanguages;
        t.WholeWindow                = prof.WholeWindow;
        // A second fresh copy is taken here so that editing live regions never changes the
        // profile's stored list.
        t.Regions       = prof.Regions.Select(r => new TransRegion { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height })
                               .ToList();
        Save();
        // _loading stays raised while every control below is set from code, and is cleared again
        // before the OCR language is applied.
        _loading = true;
        PopulateTargetExes();
        SelectComboByTag(CmbTransTargetExe, t.TargetExe);
        SelectComboByTag(CmbTransTarget, t.TargetLanguage);
        SelectComboByTag(CmbOcrLang, t.OcrLanguage);
        // The clamps affect only what the controls show, not the settings. For example, IntervalMs
        // 5000 puts the slider at 3.0 while t.IntervalMs stays 5000, and OcrScale is clamped to
        // 0–4 and turned into text to match the combo tags.
        SelectComboByTag(CmbOcrScale, Math.Clamp(t.OcrScale, 0, 4).ToString());
        ChkOcrEnhance.IsChecked                = t.OcrEnhance;
        ChkOcrAutoLang.IsChecked               = t.OcrAutoLanguage;
        SldTransInterval.Value                 = Math.Clamp(t.IntervalMs / 1000.0, 0, 3);
        UpdateIntervalLabel();
        SldTransOpacity.Value                  = t.Opacity;
        SldTransFont.Value                     = t.FontSize;
        SldTransMinFont.Value                  = Math.Clamp(t.MinFontSize, 8, 40);
        SelectComboByTag(CmbTransTextColor, t.TextColor);
        ChkQuickThorough.IsChecked             = t.AlwaysTryOtherOcrLanguages;
        UpdateFontSizeLabels();
        SelectComboByTag(CmbTransSource, t.WholeWindow ? "WholeWindow" : "RegionsOnly");
        UpdateTransSourceUi();
        SelectComboByTag(CmbTopProfile, prof.Name);
        _loading = false;
        _app.Ocr.SetLanguage(t.OcrLanguage);          // 次のOCRから新しい言語を使う
        RefreshRegionList();
        TxtProfName.Text                       = prof.Name;
        NotifyInfo(L("プロファイル『" + prof.Name + "』に切替えました。", "Switched to profile '" + prof.Name + "'."));
    }

    private void UpdateIntervalLabel()
    {
        double v = SldTransInterval.Value;
        // Values under 0.05 seconds show the "fastest" label; otherwise one decimal is shown, so 1
        // becomes "1.0 s" with the current culture's decimal separator.
        LblTransIntervalVal.Text = v < 0.05 ? L("最速", "fastest") : $"{v:0.0} s";
    }

    private void UpdateQuickRepeatUi()
    {
        // With repeat on, the auto-dismiss checkbox is disabled and its note dimmed to half
        // opacity, and then the dismiss controls are updated to match.
        bool repeat = ChkQuickRepeat.IsChecked == true;
        ChkQuickAutoDismiss.IsEnabled = !repeat;
        QuickDismissNote.Opacity      = repeat ? 0.5 : 1.0;
        UpdateQuickDismissUi();
    }

    private void ApplyTranslateAppearance()
    {
        _app.ScreenTranslate.ApplyAppearanceNow();
    }

    private void UpdateTransModeUi()
    {
        // The chat sub-tab hides both the appearance and read-and-translate groups, and the chat
        // texts are rebuilt on every call whichever sub-tab is selected.
        bool chat = TransSubTabs.SelectedItem == SecTransChat;
        GrpTransLook.Visibility     = chat ? Visibility.Collapsed : Visibility.Visible;
        GrpReadTranslate.Visibility = chat ? Visibility.Collapsed : Visibility.Visible;
        UpdateChatUi();
    }
}
