/*
 * Binds the settings window to the app's saved settings and keeps the two in sync. Initialize
 * copies every setting into its control and migrates old data, then attaches live handlers. The
 * _loading flag is raised while this runs so handlers can tell setup apart from user edits. The
 * remaining methods handle the update check, translating on-screen text between Japanese and
 * English, tab order in the sidebar, and fitting and saving the window size, all writing back
 * through Settings and Save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using PelsaTo.App.Helpers;
using PelsaTo.App.Services;

namespace PelsaTo.App;

public partial class MainWindow : Window
{
    // ---- Initialize / 初期化 ----
    public void Initialize(PelsaTo.App.App app)
    {
        _app = app;
        // Kept true until the end of Initialize so that handlers fired while controls are being
        // filled in, such as the language handler below, return early instead of saving
        // half-loaded values.
        _loading = true;
        // 画面・ゲーム
        ChkOverlayEnabled.IsChecked = Settings.Overlay.Enabled;
        ChkEditMode.IsChecked = Settings.Overlay.EditMode;
        ChkShowBackground.IsChecked = Settings.Overlay.ShowBackground;
        SldOpacity.Value = Settings.Overlay.Opacity;
        SldBgOpacity.Value = Settings.Overlay.BackgroundOpacity;
        SldFontSize.Value = Settings.Overlay.FontSize;
        SelectComboByTag(CmbLayout, Settings.Overlay.Layout);
        SelectComboByTag(CmbOverlayFont, Settings.Overlay.Font);
        SelectComboByTag(CmbUiFont, Settings.Basic.UiFont);
        ApplyUiFont();
        UpdateTextColorSwatch();
        // 監視項目
        ChkCpuUsage.IsChecked = Settings.Monitoring.CpuUsage;
        ChkCpuTemp.IsChecked = Settings.Monitoring.CpuTemperature;
        ChkGpuUsage.IsChecked = Settings.Monitoring.GpuUsage;
        ChkGpuTemp.IsChecked = Settings.Monitoring.GpuTemperature;
        ChkVram.IsChecked = Settings.Monitoring.VramUsage;
        ChkRam.IsChecked = Settings.Monitoring.RamUsage;
        ChkNet.IsChecked = Settings.Monitoring.NetworkUsage;
        ChkClock.IsChecked = Settings.Monitoring.ShowClock;
        SelectComboByTag(CmbClockFormat, Settings.Monitoring.ClockFormat);
        ChkFps.IsChecked = Settings.Fps.Enabled;
        // The interval combo is matched on its displayed text rather than a tag, so the number
        // must be written exactly as an item shows it, e.g. 1000 becomes "1000".
        SelectComboByContent(CmbInterval, Settings.Monitoring.UpdateIntervalMs.ToString());
        SelectComboByTag(CmbRamMode, Settings.Monitoring.RamDisplayMode);
        SelectComboByTag(CmbNetUnit, Settings.Monitoring.NetworkUnit);
        PopulateNetworkAdapters();
        // 画像キャプチャ
        TxtSaveDir.Text = _app.Capture.ResolveSaveDirectory();
        // アプリ
        RefreshInfoTexts();
        ChkRunAtStartup.IsChecked = Settings.Basic.RunAtStartup;
        ChkResident.IsChecked = Settings.Basic.ResidentInTray;
        ChkNotifications.IsChecked = Settings.Basic.Notifications;
        ChkCheckUpdates.IsChecked = Settings.Basic.CheckForUpdates;
        ChkAlwaysAdmin.IsChecked = Settings.Basic.AlwaysRunAsAdmin;
        UpdateStartupStatus();
        UpdateElevationStatus();
        ChkHotkeyPriority.IsChecked = Settings.Hotkeys.HighestPriority;
        // 温度単位
        SelectComboByTag(CmbTempUnit, Settings.Monitoring.TemperatureUnit);
        // 項目表示順（保存済み順を反映した一覧）
        Settings.Overlay.ItemOrder ??= new List<string>();
        Settings.Overlay.ItemOrder.RemoveAll(x => string.Equals(x, "MB", StringComparison.OrdinalIgnoreCase));
        for (var i = 0; i < Settings.Overlay.ItemOrder.Count; i++)
            if (string.Equals(Settings.Overlay.ItemOrder[i], "TIME", StringComparison.OrdinalIgnoreCase))
                Settings.Overlay.ItemOrder[i] = "Clock";
        if (!Settings.Overlay.ItemOrder.Any(x => string.Equals(x, "Clock", StringComparison.OrdinalIgnoreCase)))
            Settings.Overlay.ItemOrder.Add("Clock");
        EnsureFpsInItemOrder();
        RefreshItemOrder();
        // ゲーム検知
        SelectComboByTag(CmbGameMode, Settings.GameDetection.Mode);
        SelectComboByTag(CmbRegSort, Settings.GameDetection.RegisteredSortMode);
        SelectComboByTag(CmbExcSort, Settings.GameDetection.ExcludedSortMode);
        UpdateSortDirButtons();
        BackfillAppPaths();
        RefreshGameLists();
        // 日本語翻訳（画像翻訳）
        var t = Settings.Translation;
        ChkTranslateEnabled.IsChecked = t.Enabled;
        PopulateOcrLanguages();
        PopulateOcrPacks();
        SelectComboByTag(CmbOcrLang, t.OcrLanguage);
        // The scale is clamped to 0..4 before becoming a tag, so a saved 7 selects the "4" item.
        SelectComboByTag(CmbOcrScale, Math.Clamp(t.OcrScale, 0, 4).ToString());
        ChkOcrEnhance.IsChecked = t.OcrEnhance;
        ChkOcrAutoLang.IsChecked = t.OcrAutoLanguage;
        SelectComboByTag(CmbTransTarget, t.TargetLanguage);
        SelectComboByTag(CmbTransEngine, t.Engine);
        // 自分の発言の翻訳
        SelectComboByTag(CmbOutgoingSource, t.OutgoingSourceLanguage);
        SelectComboByTag(CmbOutgoingLang, t.OutgoingLanguage);
        SelectComboByTag(CmbOutgoingEngine, t.OutgoingEngine);
        // 発言通知
        SelectComboByTag(CmbChatNoticePos, t.ChatNoticePosition);
        SelectComboByTag(CmbChatNoticeColor, t.ChatNoticeTextColor);
        SldChatNoticeOpacity.Value = Math.Clamp(t.ChatNoticeOpacity, 0.1, 1.0);
        SldChatNoticeFont.Value = Math.Clamp(t.ChatNoticeFontSize, 9, 40);
        SldChatNoticeDismiss.Value = Math.Clamp(t.ChatNoticeDismissSec, 2, 30);
        SelectComboByTag(CmbChatNoticeLines, Math.Clamp(t.ChatNoticeMaxLines, 0, 3).ToString());
        UpdateChatNoticeLabels();
        ChkBackTranslation.IsChecked = t.ShowBackTranslation;
        PopulateTargetExes();
        SelectComboByTag(CmbTransTargetExe, t.TargetExe);
        // Milliseconds become slider seconds: 1500 shows as 1.5, and anything above 3000 is pinned
        // at 3.
        SldTransInterval.Value = Math.Clamp(t.IntervalMs / 1000.0, 0, 3);
        UpdateIntervalLabel();
        // ゲーム表示の文字色/狙いプロセス/不透明度/文字サイズ
        SelectComboByTag(CmbTransTextColor, t.TextColor);
        SldTransOpacity.Value = t.Opacity;
        SldTransFont.Value = t.FontSize;
        SldTransMinFont.Value = Math.Clamp(t.MinFontSize, 8, 40);
        // The WholeWindow flag maps onto one of two combo tags.
        SelectComboByTag(CmbTransSource, t.WholeWindow ? "WholeWindow" : "RegionsOnly");
        UpdateTransSourceUi();
        ChkQuickThorough.IsChecked = t.AlwaysTryOtherOcrLanguages;
        ChkQuickRepeat.IsChecked = t.QuickRepeat;
        TransSubTabs.SelectedItem = SecTransQuick; // サブタブは既定「素早く使う」から
        UpdateTransModeUi();   // 現在の運用モードに合わせて画面の表示を切り替え
        UpdateQuickRepeatUi(); // 毎回の翻訳の間隔も連動
        UpdateFontSizeLabels();
        ChkQuickCopy.IsChecked = t.QuickCopyToClipboard;
        ChkQuickAutoDismiss.IsChecked = t.QuickAutoDismiss;
        SldQuickDismiss.Value = Math.Clamp(t.QuickDismissSec, 1, 60);
        UpdateQuickDismissUi();
        // 翻訳する範囲（画面の区画分け）
        RefreshRegionList();
        RefreshTransProfileList();
        // ミュート／テーマ／録画
        SetupMuteSoundUi();
        SetupThemeUi();
        SetupRecordingUi();
        // コントローラー
        _app.Sdl.DevicesChanged += OnControllersChanged;
        RefreshControllers();
        SetupInputTimer();
        InitMappingTab();
        _app.OverlayManager.SetEditMode(Settings.Overlay.EditMode);
        _app.Monitoring.SnapshotUpdated += OnSnapshot;
        UpdateDashboardStatic();
        WireEvents();
        // Raised again so that setting the language combo below doesn't count as a user change;
        // the handler is attached only after that.
        _loading = true;
        Loc.SetLang(Settings.Basic.Language);
        // Only the exact value "en" selects the second item; any other stored value shows the
        // first.
        CmbLanguage.SelectedIndex = Settings.Basic.Language == "en" ? 1 : 0;
        _loading = false;
        CmbLanguage.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Index 1 is saved as "en" and every other index as "ja", so the choice always turns
            // into one of those two codes.
            var v = CmbLanguage.SelectedIndex == 1 ? "en" : "ja";
            Settings.Basic.Language = v;
            Save();
            Loc.SetLang(v);
        };
        Loc.Changed += ApplyLanguage;
        // タブの順序を反映（保存済みがあればそれ、無ければ標準順）
        ApplyLanguage();
        ApplySidebarOrder();
        MainTabs.SelectedItem = TabBasic;

        // 前回のウィンドウサイズを復元し、リサイズに追従させる
        RestoreWindowSize();
        // Each host resize refits the zoomed root and records the new window size.
        UiHost.SizeChanged += (_, _) => { FitUiRootHeight(); RememberWindowSize(); };
        FitUiRootHeight();
        PopulateNavOrder();
        BtnNavUp.Click += (_, _) => MoveNav(-1);
        BtnNavDown.Click += (_, _) => MoveNav(1);
        // Cleared last so that edits made after loading are treated as real user changes.
        _loading = false;
    }

    /// <summary>
    /// Picks the English text only when the current language is exactly "en"; otherwise it falls
    /// back to Japanese.
    /// </summary>
    private static string L(string ja, string en) => Loc.Lang == "en" ? en : ja;

    // ---- 更新チェック（新しいバージョンがあれば案内） ----
    private bool _updateCheckBusy;

    /// <summary>
    /// 最新版を確認し、新しければお知らせする。
    /// manual=true は手動での確認（お知らせ済みのバージョンでも表示し、結果を画面に出す）、
    /// false は起動時の自動確認（既にお知らせ済みのバージョンはスキップ）。
    /// </summary>
    public async Task CheckForUpdateAsync(bool manual)
    {
        // A call that arrives while another check is running returns at once and is not queued.
        // The flag is cleared in finally, including when the early return below exits.
        if (_updateCheckBusy) return;
        _updateCheckBusy = true;
        try
        {
            if (manual)
            {
                BtnCheckUpdate.IsEnabled = false;
                UpdateStatus.Text = L("確認中…", "Checking…");
            }
            var svc = new UpdateCheckService(_app.Log);
            var result = await svc.CheckAsync(CurrentVersion);
            // An Available result with no Latest info falls through to the manual branch and is
            // shown there as "could not check".
            if (result == UpdateResult.Available && svc.Latest is { } info)
            {
                if (manual)
                    UpdateStatus.Text = L($"バージョン {info.Version} が公開されています", $"Version {info.Version} is available");
                else if (string.Equals(Settings.Basic.NotifiedUpdateVersion, info.Version, StringComparison.Ordinal))
                    return; // 自動確認ではお知らせ済み
                var win = new UpdateNoticeWindow(info, CurrentVersion, Loc.Lang == "en")
                {
                    Owner = IsVisible ? this : null
                };
                win.ShowDialog();
                // Skipping records the version, so later automatic checks pass over it until a
                // different version is published.
                if (win.Skip)
                {
                    Settings.Basic.NotifiedUpdateVersion = info.Version;
                    Save();
                }
            }
            else if (manual)
            {
                UpdateStatus.Text = result == UpdateResult.UpToDate
                    ? L("最新版を使用しています", "You are on the latest version")
                    : L("確認できませんでした（接続を確認してください）", "Could not check (check your connection)");
            }
        }
        finally
        {
            _updateCheckBusy = false;
            if (manual) BtnCheckUpdate.IsEnabled = true;
        }
    }

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // バージョン／パス／著作権の表記（言語切替時にも再適用）
    private void RefreshInfoTexts()
    {
        var version = CurrentVersion;
        AboutVersion.Text = "Version " + version;
        AboutPaths.Text = $"{L("設定", "Settings")}: {_app.SettingsService.SettingsPath}\n{L("ログ", "Log")}: {_app.Log.LogDirectory}";
        AboutRights.Text = L(
            "Copyright © cylato. All rights reserved.\n本ソフトウェアの著作権は cylato に帰属します。改変および再配布は許可されていません。詳細は同梱の docs/LICENSE.md および docs/EULA.md をご確認ください。",
            "Copyright © cylato. All rights reserved.\nThis software is the property of cylato. Modification and redistribution are not permitted. See docs/LICENSE.md and docs/EULA.md in the package for the full terms.");
        SensorWarn.Text = _app.HardwareMonitor.SensorsAvailable
            ? L("温度・GPU値は環境/権限により取得できない場合があります（その場合N/A）。", "Some temperature/GPU values may be unavailable depending on hardware/privileges (shown as N/A).")
            : L("センサーライブラリを開けませんでした。一部の値はN/Aになります。", "Could not open the sensor library; some values will be N/A.");
        // Adds the FPS status as a second line under the sensor message set just above. Both parts
        // are rebuilt on each call, so calling again after a language switch does not stack text.
        SensorWarn.Text += _app.FpsMonitor.Available
            ? L("\nFPS: ETW計測 有効（best-effort）。", "\nFPS: ETW measurement enabled (best-effort).")
            : L("\nFPS: 無効（" + _app.FpsMonitor.UnavailableReason + "）→ N/A。管理者として実行すると有効化されます。", "\nFPS: disabled (" + _app.FpsMonitor.UnavailableReason + ") → N/A. Run as Administrator to enable.");
    }

    // ---- UIフォント ----
    public void ApplyUiFont() => FontFamily = AppFonts.Ui(Settings.Basic.UiFont);

    /// <summary>
    /// Returns null when nothing is selected or the selected item's tag isn't a string.
    /// </summary>
    private static string? SelectedTag(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag as string;
    private static void SelectComboByTag(ComboBox c, string value)
    {
        // Selects the first item whose tag equals value using an ordinal string comparison. If no
        // item matches, the current selection is left unchanged.
        foreach (var item in c.Items)
            if (item is ComboBoxItem cbi && (string?)cbi.Tag == value) { c.SelectedItem = cbi; return; }
    }

    /// <summary>
    /// 表示フォントの候補のプルダウンを、各フォントそのもので表示する。
    /// </summary>
    private void ApplyOverlayFontPreviews()
    {
        foreach (var item in CmbOverlayFont.Items)
        {
            if (item is not ComboBoxItem cbi) continue;
            if (cbi.Tag is not string key) continue;
            var family = AppFonts.Overlay(key);
            cbi.FontFamily = family;
            cbi.FontSize = 14;
            // The sample text is appended only when the label doesn't already contain "FPS", so
            // running this again doesn't add it twice.
            if (cbi.Content is string content && !content.Contains("FPS"))
                cbi.Content = content + "   " + "FPS: 144  61°C";
        }
        // The closed combo also shows the font of the selected entry.
        CmbOverlayFont.FontFamily = AppFonts.Overlay(SelectedTag(CmbOverlayFont));
    }

    // コンボボックスの項目の表示文字列を、Tag をキーに辞書を引いて言語に合わせて差し替える。
    private void LocalizeCombo(ComboBox c)
    {
        var en = Loc.Lang == "en";
        foreach (var item in c.Items)
        {
            if (item is not ComboBoxItem cbi) continue;
            // Items with no string tag, or a tag missing from the dictionary, keep their current
            // text.
            if (cbi.Tag is not string tag || !_comboLoc.TryGetValue(tag, out var pair)) continue;
            cbi.Content = en ? pair.En : pair.Ja;
        }
    }

    // 直接書いた文字列（ラベル・見出し・案内文）を言語に合わせて書き換える。
    // コンボボックスの項目は LocalizeCombo が扱うので触れない。
    private void LocalizeStatics(System.Windows.DependencyObject root)
    {
        foreach (var childObj in LogicalTreeHelper.GetChildren(root))
        {
            if (childObj is not System.Windows.DependencyObject child) continue;

            // Case order matters: HeaderedContentControl derives from ContentControl, so it has to
            // be checked first, or its header would never be translated. A headered control whose
            // header isn't a string still reaches the content case.
            switch (child)
            {
                case ComboBoxItem:
                    break;
                case HintButton hb:
                    ApplyUi(hb, hb.Text, v => hb.Text = v);
                    break;
                case TextBlock t:
                    ApplyUi(t, t.Text, v => t.Text = v);
                    break;
                case HeaderedContentControl hc when hc.Header is string hs:
                    ApplyUi(hc, hs, v => hc.Header = v);
                    break;
                case ContentControl cc when cc.Content is string cs:
                    ApplyUi(cc, cs, v => cc.Content = v);
                    break;
            }
            // The recursion runs for every child, including combo items, so their own text is left
            // alone but anything nested inside them is still visited.
            LocalizeStatics(child);
        }
    }

    private void ApplyUi(FrameworkElement fe, string? current, Action<string> set)
    {
        // The first text seen for each element is kept as its lookup key. After switching to
        // English the element shows English text, but lookups still use the original Japanese, so
        // switching back keeps working.
        if (!_uiOrig.TryGetValue(fe, out var ja))
        {
            ja = current ?? "";
            _uiOrig[fe] = ja;
        }
        // Text with no dictionary entry is left as it is.
        if (_uiLoc.TryGetValue(ja, out var pair))
            set(Loc.Lang == "en" ? pair.En : pair.Ja);
    }

    // ---------------- サイドバー順 ----------------
    private void ApplySidebarOrder()
    {
        // Uses the saved order when it has any entries; otherwise it uses the default order.
        var order = Settings.Basic.SidebarOrder is { Count: > 0 } o ? o : DefaultSidebarOrder.ToList();
        var materialized = MainTabs.Items.Cast<TabItem>().ToDictionary(t => t.Name);
        var targetOrder = new List<TabItem>();
        foreach (var name in order)
            if (materialized.TryGetValue(name, out var t) && !targetOrder.Contains(t)) targetOrder.Add(t);
        foreach (var t in materialized.Values)
            if (!targetOrder.Contains(t)) targetOrder.Add(t); // 保存順に無い項目は末尾へ

        // The selection is saved before Clear so the same tab stays selected after the rebuild.
        // Only when nothing was selected does the first tab get selected.
        var sel = MainTabs.SelectedItem;
        MainTabs.Items.Clear();
        foreach (var t in targetOrder) MainTabs.Items.Add(t);
        MainTabs.SelectedItem = sel ?? (targetOrder.Count > 0 ? targetOrder[0] : null);
    }

    // ---------------- 表示倍率 ----------------

    /// <summary>表示領域の大きさから倍率を求め、その倍率で収まる高さを UiRoot に与える。</summary>
    private void FitUiRootHeight()
    {
        var w = UiHost.ActualWidth;
        var h = UiHost.ActualHeight;
        // Returns before the first layout pass, while the host still reports zero size.
        if (w <= 0 || h <= 0) return;
        // The zoom is the smallest of three values: the width ratio, MaxZoom, and the height
        // ratio, with a floor of 0.1. For example, if the width ratio is 1.0, the height ratio is
        // 1.5 and MaxZoom is at least 1, the zoom is 1.0 and the root gets the full height h,
        // which is 1.5 × MinDesignHeight.
        var zoom = Math.Max(0.1, Math.Min(Math.Min(w / DesignWidth, MaxZoom), h / MinDesignHeight));
        var height = h / zoom;
        // Changes of half a pixel or less are ignored, so layout isn't churned by rounding.
        if (Math.Abs(UiRoot.Height - height) > 0.5) UiRoot.Height = height;
    }

    // ---------------- ウィンドウサイズ ----------------

    /// <summary>保存済みのウィンドウサイズを復元する。</summary>
    private void RestoreWindowSize()
    {
        var w = Settings.Basic.WindowW;
        var h = Settings.Basic.WindowH;
        if (w <= 0 || h <= 0) return; // 一度も変えていない場合は xaml の既定サイズ
        var work = SystemParameters.WorkArea;
        // The upper bound is raised to at least the minimum because Math.Clamp throws when min
        // exceeds max, which can happen on a work area smaller than the window's minimum.
        Width = Math.Clamp(w, MinWidth, Math.Max(MinWidth, work.Width));
        Height = Math.Clamp(h, MinHeight, Math.Max(MinHeight, work.Height));
    }

    /// <summary>現在の大きさを設定に残す。大きさが変わっていなければ書き込まない。</summary>
    private void RememberWindowSize()
    {
        // Only the normal window state is recorded, so maximized or minimized sizes never
        // overwrite the saved size.
        if (WindowState != WindowState.Normal || ActualWidth <= 0 || ActualHeight <= 0) return;
        // SizeChanged fires often; a half-pixel tolerance avoids rewriting the settings file for
        // no real change.
        if (Math.Abs(Settings.Basic.WindowW - Width) < 0.5 && Math.Abs(Settings.Basic.WindowH - Height) < 0.5) return;
        Settings.Basic.WindowW = Width;
        Settings.Basic.WindowH = Height;
        Save();
    }

    // ---------------- サイドバー順の編集 ----------------
    private void PopulateNavOrder()
    {
        if (LstNavOrder is null) return;
        var titles = NavTabs.ToDictionary(x => x.Name, x => x.Key);

        LstNavOrder.Items.Clear();
        // 現在並んでいるタブ順 = 並べ替え後の順番
        foreach (var t in MainTabs.Items.Cast<TabItem>())
        {
            // Hidden tabs are left out of the list, so the saved order omits them and
            // ApplySidebarOrder appends them at the end.
            if (t.Visibility != Visibility.Visible) continue;
            var title = titles.TryGetValue(t.Name, out var key) ? Loc.T(key) : t.Name;
            // The tab's Name is kept in Tag; MoveNav reads it back to build the saved order.
            LstNavOrder.Items.Add(new ListBoxItem { Content = title, Tag = t.Name });
        }
    }

    private void MoveNav(int dir)
    {
        var i = LstNavOrder.SelectedIndex;
        if (i < 0) return;
        // dir is -1 for up and +1 for down. Moving the top item up (i=0 → j=-1) or the bottom item
        // down is a no-op.
        var j = i + dir;
        if (j < 0 || j >= LstNavOrder.Items.Count) return;
        var item = LstNavOrder.Items[i];
        LstNavOrder.Items.RemoveAt(i);
        LstNavOrder.Items.Insert(j, item);
        LstNavOrder.SelectedIndex = j;
        // 保存してすぐサイドバーへ反映
        Settings.Basic.SidebarOrder = LstNavOrder.Items.Cast<ListBoxItem>().Select(x => (string)x.Tag).ToList();
        Save();
        ApplySidebarOrder();
    }
}
