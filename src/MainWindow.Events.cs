/*
 * Connects every control of the settings window to its handler in one method. Most handlers copy
 * the control's value into the matching section of Settings, then call Save, ApplyOverlay or both,
 * and some also call into _app to act on a running service. Selection and slider handlers mostly
 * return early while _loading is set, so filling the controls from stored settings does not write
 * back or save; a few update their labels before that check. The capture checkboxes and the data
 * folder box also get their starting values here. The method ends by setting _wiringComplete and
 * writing a log line.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelsaTo.App.Helpers;
using Controls = System.Windows.Controls;
using WinColor = System.Windows.Media.Color;

namespace PelsaTo.App;

/// <summary>
/// The settings window: Basic settings, Overlay settings, Hotkeys, Capture, game detection and translation.
/// </summary>
public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    // Event wiring
    // ---------------------------------------------------------------------

    private void WireEvents()
    {
        // Overlay
        ChkOverlayEnabled.Checked += (_, _) => ToggleOverlay(true);
        // Checked and Unchecked are separate events, so each toggle needs both subscriptions to
        // follow the box in both directions.
        ChkOverlayEnabled.Unchecked += (_, _) => ToggleOverlay(false);
        ChkEditMode.Checked += (_, _) => SetEditMode(true);
        ChkEditMode.Unchecked += (_, _) => SetEditMode(false);
        // These handlers have no _loading guard, and setting IsChecked from code raises Checked or
        // Unchecked, so loading a different value also runs ApplyOverlay.
        ChkShowBackground.Checked += (_, _) => { Settings.Overlay.ShowBackground = true; ApplyOverlay(); };
        ChkShowBackground.Unchecked += (_, _) => { Settings.Overlay.ShowBackground = false; ApplyOverlay(); };
        // Slider values are rounded to two decimals before storing, e.g. 0.8367 becomes 0.84;
        // ValueChanged also fires when the slider is set during load, hence the guard.
        SldOpacity.ValueChanged += (_, _) => { if (_loading) return; Settings.Overlay.Opacity = Math.Round(SldOpacity.Value, 2); ApplyOverlay(); };
        SldBgOpacity.ValueChanged += (_, _) => { if (_loading) return; Settings.Overlay.BackgroundOpacity = Math.Round(SldBgOpacity.Value, 2); ApplyOverlay(); };
        // Font size is stored as a whole number, e.g. 13.6 becomes 14.
        SldFontSize.ValueChanged += (_, _) => { if (_loading) return; Settings.Overlay.FontSize = Math.Round(SldFontSize.Value); ApplyOverlay(); };
        // If no item is selected or it has no tag, SelectedTag yields null and the current layout
        // is kept instead of being cleared.
        CmbLayout.SelectionChanged += (_, _) => { if (_loading) return; Settings.Overlay.Layout = SelectedTag(CmbLayout) ?? Settings.Overlay.Layout; ApplyOverlay(); };
        CmbOverlayFont.SelectionChanged += (_, _) =>
        {
            // the sample line uses the overlay font
            CmbOverlayFont.FontFamily = PelsaTo.App.Helpers.AppFonts.Overlay(SelectedTag(CmbOverlayFont));
            // The combo's own font is changed before the _loading check, so the sample follows the
            // selection even while settings are being loaded.
            if (_loading) return;
            Settings.Overlay.Font = SelectedTag(CmbOverlayFont) ?? Settings.Overlay.Font;
            ApplyOverlay();
        };
        // The UI font applies to this window rather than the overlay, so it calls ApplyUiFont and
        // saves instead of calling ApplyOverlay.
        CmbUiFont.SelectionChanged += (_, _) => { if (_loading) return; Settings.Basic.UiFont = SelectedTag(CmbUiFont) ?? Settings.Basic.UiFont; ApplyUiFont(); Save(); };
        BtnResetPos.Click += (_, _) => _app.ResetOverlayOffset();
        BtnPreviewOverlay.Click += (_, _) => _app.ShowOverlayPreview();
        BtnTextColor.Click += (_, _) => PickTextColor();

        // Monitoring (the buttons act as toggles)
        ChkCpuUsage.Click += (_, _) => { Settings.Monitoring.CpuUsage = ChkCpuUsage.IsChecked == true; Save(); };
        ChkCpuTemp.Click += (_, _) => { Settings.Monitoring.CpuTemperature = ChkCpuTemp.IsChecked == true; Save(); };
        ChkGpuUsage.Click += (_, _) => { Settings.Monitoring.GpuUsage = ChkGpuUsage.IsChecked == true; Save(); };
        ChkGpuTemp.Click += (_, _) => { Settings.Monitoring.GpuTemperature = ChkGpuTemp.IsChecked == true; Save(); };
        ChkVram.Click += (_, _) => { Settings.Monitoring.VramUsage = ChkVram.IsChecked == true; Save(); };
        ChkRam.Click += (_, _) => { Settings.Monitoring.RamUsage = ChkRam.IsChecked == true; Save(); };
        CmbInterval.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // The interval comes from the item's displayed content, parsed as milliseconds, e.g.
            // "1000" gives 1000; non-numeric content leaves the setting and the monitoring service
            // unchanged.
            if (int.TryParse(SelectedContent(CmbInterval), out var ms))
            {
                Settings.Monitoring.UpdateIntervalMs = ms;
                _app.Monitoring.UpdateInterval(ms);
                Save();
            }
        };
        CmbRamMode.SelectionChanged += (_, _) => { if (_loading) return; Settings.Monitoring.RamDisplayMode = SelectedTag(CmbRamMode) ?? Settings.Monitoring.RamDisplayMode; ApplyOverlay(); };
        CmbTempUnit.SelectionChanged += (_, _) => { if (_loading) return; Settings.Monitoring.TemperatureUnit = SelectedTag(CmbTempUnit) ?? Settings.Monitoring.TemperatureUnit; ApplyOverlay(); };
        // Network and clock toggles call ApplyOverlay rather than Save.
        ChkNet.Click += (_, _) => { Settings.Monitoring.NetworkUsage = ChkNet.IsChecked == true; ApplyOverlay(); };
        ChkClock.Click += (_, _) => { Settings.Monitoring.ShowClock = ChkClock.IsChecked == true; ApplyOverlay(); };
        CmbClockFormat.SelectionChanged += (_, _) => { if (_loading) return; Settings.Monitoring.ClockFormat = SelectedTag(CmbClockFormat) ?? Settings.Monitoring.ClockFormat; ApplyOverlay(); };
        ChkFps.Click += (_, _) =>
        {
            Settings.Fps.Enabled = ChkFps.IsChecked == true;
            // The item order list is rebuilt only when EnsureFpsInItemOrder returns true.
            if (EnsureFpsInItemOrder()) RefreshItemOrder();   // keep the Item order list in sync
            ApplyOverlay();
        };
        CmbNetUnit.SelectionChanged += (_, _) => { if (_loading) return; Settings.Monitoring.NetworkUnit = SelectedTag(CmbNetUnit) ?? Settings.Monitoring.NetworkUnit; ApplyOverlay(); };
        // The automatic adapter entry is stored as an empty string; any other entry is stored by
        // its shown name.
        CmbNetAdapter.SelectionChanged += (_, _) => { if (_loading) return; var name = SelectedContent(CmbNetAdapter); Settings.Monitoring.NetworkAdapter = name == AutoAdapterLabel ? "" : name; Save(); };

        // Shortcut (capture)
        TxtSaveDir.LostFocus += (_, _) => { Settings.Capture.SaveDirectory = TxtSaveDir.Text; Save(); };
        BtnBrowseDir.Click += BrowseDir;
        BtnOpenSaveDir.Click += (_, _) => OpenInExplorer(_app.Capture.ResolveSaveDirectory());
        // The data folder box is filled once here, when the events are wired.
        TxtDataDir.Text = PelsaTo.App.Helpers.AppPaths.DataDir;
        BtnOpenDataDir.Click += (_, _) => OpenInExplorer(PelsaTo.App.Helpers.AppPaths.DataDir);
        BtnChangeDataDir.Click += ChangeDataDir;
        BtnScreenshot.Click += TakeScreenshot;
        BtnAreaCapture.Click += (_, _) => _app.DoAreaCapture();
        // These initial values are set before the Click subscriptions below, and setting IsChecked
        // does not raise Click, so nothing is saved here.
        ChkCopyClipboard.IsChecked = Settings.Capture.CopyToClipboard;
        ChkShowPreview.IsChecked = Settings.Capture.ShowPreview;
        ChkDoNotSave.IsChecked = Settings.Capture.DoNotSave;
        ChkAllowDupPreview.IsChecked = Settings.Capture.AllowDuplicatePreview;
        ChkExcludeOverlays.IsChecked = Settings.Capture.ExcludeOverlaysFromCapture;
        // Excluding overlays from capture both saves and reapplies the overlay.
        ChkExcludeOverlays.Click += (_, _) => { Settings.Capture.ExcludeOverlaysFromCapture = ChkExcludeOverlays.IsChecked == true; Save(); ApplyOverlay(); };
        ChkCopyClipboard.Click += (_, _) => { Settings.Capture.CopyToClipboard = ChkCopyClipboard.IsChecked == true; Save(); };
        ChkShowPreview.Click += (_, _) => { Settings.Capture.ShowPreview = ChkShowPreview.IsChecked == true; Save(); };
        ChkDoNotSave.Click += (_, _) => { Settings.Capture.DoNotSave = ChkDoNotSave.IsChecked == true; Save(); };
        ChkAllowDupPreview.Click += (_, _) => { Settings.Capture.AllowDuplicatePreview = ChkAllowDupPreview.IsChecked == true; Save(); };
        BtnCopyLast.Click += (_, _) =>
        {
            // Does nothing until a capture has recorded a path.
            if (string.IsNullOrEmpty(_lastCapturePath)) return;
            // ClipboardImage.Copy reports success as a bool, and L picks the Japanese or English
            // message for the result text.
            CaptureResult.Text = PelsaTo.App.Helpers.ClipboardImage.Copy(_lastCapturePath)
                ? L("クリップボードにコピーしました。", "Copied to clipboard.")
                : L("コピーに失敗しました。", "Copy failed.");
        };

        // Spec
        BtnLoadSpec.Click += LoadSpec;
        BtnCopySpec.Click += CopySpec;

        // Hotkeys
        BtnResetHotkeys.Click += (_, _) => ResetHotkeys();
        BtnClearAllHotkeys.Click += (_, _) => ClearAllHotkeys();
        // The priority flag is passed to _app rather than written into Settings here.
        ChkHotkeyPriority.Click += (_, _) => { if (_loading) return; _app.SetHotkeyHighestPriority(ChkHotkeyPriority.IsChecked == true); };

        // Game detection
        CmbGameMode.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A missing tag falls back to "GameRunning"; the game gate is refreshed after saving
            // so it sees the new mode.
            Settings.GameDetection.Mode = SelectedTag(CmbGameMode) ?? "GameRunning";
            Save();
            _app.RefreshGameGate();
        };
        BtnExcRemove.Click += (_, _) => RemoveSelected(Settings.GameDetection.ExcludedExecutables, LstExcluded);
        // The boolean separates the two lists: true when adding to the excluded list, false for
        // the registered list.
        BtnExcAddFromOpen.Click += (_, _) => AddFromOpenApps(Settings.GameDetection.ExcludedExecutables, true);
        BtnRegAddFromOpen.Click += (_, _) => AddFromOpenApps(Settings.GameDetection.RegisteredExecutables, false);
        BtnRegRemove.Click += (_, _) => RemoveSelected(Settings.GameDetection.RegisteredExecutables, LstRegistered);
        // Search text only refilters the shown lists; nothing is saved.
        TxtRegSearch.TextChanged += (_, _) => RefreshGameLists();
        TxtExcSearch.TextChanged += (_, _) => RefreshGameLists();
        CmbRegSort.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A missing tag falls back to sorting by "Name"; the lists are refilled after saving.
            Settings.GameDetection.RegisteredSortMode = SelectedTag(CmbRegSort) ?? "Name";
            Save();
            RefreshGameLists();
        };
        CmbExcSort.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            Settings.GameDetection.ExcludedSortMode = SelectedTag(CmbExcSort) ?? "Name";
            Save();
            RefreshGameLists();
        };
        BtnRegSortDir.Click += (_, _) =>
        {
            // Each click flips the direction; the direction buttons are redrawn before saving and
            // refilling the lists.
            Settings.GameDetection.RegisteredSortAscending = !Settings.GameDetection.RegisteredSortAscending;
            UpdateSortDirButtons();
            Save();
            RefreshGameLists();
        };

        // Translation
        ChkTranslateEnabled.Click += (_, _) => { if (_loading) return; _app.SetTranslationEnabled(ChkTranslateEnabled.IsChecked == true); };
        CmbOcrLang.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A missing tag becomes an empty string, and that same value goes to both the setting
            // and the OCR service.
            var lang = SelectedTag(CmbOcrLang) ?? "";
            Settings.Translation.OcrLanguage = lang;
            _app.Ocr.SetLanguage(lang);
            Save();
            RefreshTranslationUi();
        };
        CmbOcrScale.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // The tag is parsed and clamped to 0..4, e.g. "6" gives 4 and "-1" gives 0; a missing
            // or non-numeric tag gives 0.
            Settings.Translation.OcrScale = int.TryParse(SelectedTag(CmbOcrScale), out var scale) ? Math.Clamp(scale, 0, 4) : 0;
            Save();
        };
        ChkOcrEnhance.Click += (_, _) => { if (_loading) return; Settings.Translation.OcrEnhance = ChkOcrEnhance.IsChecked == true; Save(); };
        ChkOcrAutoLang.Click += (_, _) => { if (_loading) return; Settings.Translation.OcrAutoLanguage = ChkOcrAutoLang.IsChecked == true; Save(); };
        CmbTransTarget.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.TargetLanguage = SelectedTag(CmbTransTarget) ?? "ja"; Save(); };
        // A missing tag falls back to "edge", and the engine-specific controls are updated before
        // saving.
        CmbTransEngine.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.Engine = SelectedTag(CmbTransEngine) ?? "edge"; UpdateTransEngineUi(); Save(); };
        CmbOutgoingSource.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.OutgoingSourceLanguage = SelectedTag(CmbOutgoingSource) ?? "ja"; UpdateChatUi(); Save(); };
        CmbOutgoingLang.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.OutgoingLanguage = SelectedTag(CmbOutgoingLang) ?? "en"; UpdateChatUi(); Save(); };
        CmbOutgoingEngine.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.OutgoingEngine = SelectedTag(CmbOutgoingEngine) ?? "bing"; UpdateChatUi(); Save(); };
        CmbChatNoticePos.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.ChatNoticePosition = SelectedTag(CmbChatNoticePos) ?? "auto"; UpdateChatUi(); Save(); };
        // A missing tag falls back to the default notice color, and the sample is redrawn before
        // saving.
        CmbChatNoticeColor.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.ChatNoticeTextColor = SelectedTag(CmbChatNoticeColor) ?? "#CFD4C8"; UpdateChatNoticeSample(); Save(); };
        // Labels are updated before the _loading check, so they match the slider value even while
        // settings are being loaded.
        SldChatNoticeOpacity.ValueChanged += (_, _) => { UpdateChatNoticeLabels(); if (_loading) return; Settings.Translation.ChatNoticeOpacity = SldChatNoticeOpacity.Value; Save(); };
        SldChatNoticeFont.ValueChanged += (_, _) => { UpdateChatNoticeLabels(); if (_loading) return; Settings.Translation.ChatNoticeFontSize = SldChatNoticeFont.Value; Save(); };
        CmbChatNoticeLines.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A missing or non-numeric tag stores 0 lines.
            Settings.Translation.ChatNoticeMaxLines = int.TryParse(SelectedTag(CmbChatNoticeLines), out var lines) ? lines : 0;
            Save();
        };
        SldChatNoticeDismiss.ValueChanged += (_, _) => { UpdateChatNoticeLabels(); if (_loading) return; Settings.Translation.ChatNoticeDismissSec = SldChatNoticeDismiss.Value; Save(); };
        // ScreenTranslate may be null, in which case the preview is skipped.
        BtnChatNoticePreview.Click += (_, _) => _app.ScreenTranslate?.PreviewChatNotice();
        ChkBackTranslation.Click += (_, _) =>
        {
            if (_loading) return;
            Settings.Translation.ShowBackTranslation = ChkBackTranslation.IsChecked == true;
            UpdateChatNoticeSample();
            UpdateChatUi();
            Save();
        };
        CmbTransTargetExe.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.TargetExe = SelectedTag(CmbTransTargetExe) ?? ""; Save(); };
        // Refreshing rebuilds the executable list, then reselects the stored target so the
        // selection survives the rebuild.
        BtnTargetExeRefresh.Click += (_, _) =>
        {
            PopulateTargetExes();
            SelectComboByTag(CmbTransTargetExe, Settings.Translation.TargetExe);
        };
        // The handlers are async lambdas that await OcrPackOp: true installs the pack, false
        // removes it.
        BtnOcrInstall.Click += async (_, _) => await OcrPackOp(true);
        BtnOcrRemove.Click += async (_, _) => await OcrPackOp(false);
        BtnOcrCancel.Click += (_, _) => CancelOcrPack();
        CmbTransSource.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // The source is stored as a bool: only the tag "WholeWindow" sets true, and any other
            // tag or none gives false.
            Settings.Translation.WholeWindow = SelectedTag(CmbTransSource) == "WholeWindow";
            UpdateTransSourceUi();
            Save();
        };
        BtnRegionAdd.Click += (_, _) => AddTranslateRegion();
        BtnRegionRemove.Click += (_, _) => RemoveSelectedRegion();
        // Clearing empties all regions, saves, then redraws the region list.
        BtnRegionClear.Click += (_, _) =>
        {
            Settings.Translation.Regions.Clear();
            Save();
            RefreshRegionList();
        };
        BtnProfSave.Click += (_, _) => SaveTranslateProfile();
        BtnProfDelete.Click += (_, _) => DeleteTranslateProfile();
        CmbTopProfile.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            var profile = SelectedTag(CmbTopProfile);
            // An empty or missing profile name loads nothing.
            if (!string.IsNullOrEmpty(profile)) LoadProfileByName(profile);
        };
        ChkQuickThorough.Click += (_, _) => { if (_loading) return; Settings.Translation.AlwaysTryOtherOcrLanguages = ChkQuickThorough.IsChecked == true; Save(); };
        // UpdateQuickRepeatUi runs before the guard, so dependent controls follow the box during
        // load too.
        ChkQuickRepeat.Click += (_, _) => { UpdateQuickRepeatUi(); if (_loading) return; Settings.Translation.QuickRepeat = ChkQuickRepeat.IsChecked == true; Save(); };
        TransSubTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors inside the tab pages, so only events
            // raised by the tab control itself switch the translation mode.
            if (ReferenceEquals(e.OriginalSource, TransSubTabs)) UpdateTransModeUi();
        };
        CmbTransTextColor.SelectionChanged += (_, _) => { if (_loading) return; Settings.Translation.TextColor = SelectedTag(CmbTransTextColor) ?? "#FFFFFF"; ApplyTranslateAppearance(); Save(); };
        ChkQuickCopy.Click += (_, _) => { if (_loading) return; Settings.Translation.QuickCopyToClipboard = ChkQuickCopy.IsChecked == true; Save(); };
        ChkQuickAutoDismiss.Click += (_, _) => { if (_loading) return; Settings.Translation.QuickAutoDismiss = ChkQuickAutoDismiss.IsChecked == true; UpdateQuickDismissUi(); Save(); };
        SldQuickDismiss.ValueChanged += (_, _) => { UpdateQuickDismissUi(); if (_loading) return; Settings.Translation.QuickDismissSec = (int)Math.Round(SldQuickDismiss.Value); Save(); };
        BtnQuickTranslate.Click += (_, _) => _app.DoQuickTranslate();
        SldTransInterval.ValueChanged += (_, _) =>
        {
            var seconds = SldTransInterval.Value;
            // Values strictly between 0 and 0.5 s snap to the nearer end, e.g. 0.1 goes to 0 and
            // 0.3 to 0.5, with 0.25 going to 0.5. Setting Value raises ValueChanged again with the
            // snapped value, which passes this check and is saved, so returning here keeps the
            // in-between value from being stored.
            if (seconds > 0 && seconds < 0.5)
            {
                // values between 0 and 0.5 s snap to one of the two
                SldTransInterval.Value = seconds < 0.25 ? 0 : 0.5;
                return;
            }
            UpdateIntervalLabel();
            if (_loading) return;
            // Seconds are converted to whole milliseconds, e.g. 1.5 becomes 1500.
            Settings.Translation.IntervalMs = (int)Math.Round(SldTransInterval.Value * 1000);
            Save();
        };
        SldTransOpacity.ValueChanged += (_, _) => { if (_loading) return; Settings.Translation.Opacity = Math.Round(SldTransOpacity.Value, 2); Save(); };
        // Both font labels are refreshed whichever slider moves, before the guard.
        SldTransFont.ValueChanged += (_, _) => { UpdateFontSizeLabels(); if (_loading) return; Settings.Translation.FontSize = Math.Round(SldTransFont.Value); Save(); };
        SldTransMinFont.ValueChanged += (_, _) => { UpdateFontSizeLabels(); if (_loading) return; Settings.Translation.MinFontSize = Math.Round(SldTransMinFont.Value); Save(); };
        // Works like the registered list's direction button: flip, redraw the buttons, save,
        // refill.
        BtnExcSortDir.Click += (_, _) =>
        {
            Settings.GameDetection.ExcludedSortAscending = !Settings.GameDetection.ExcludedSortAscending;
            UpdateSortDirButtons();
            Save();
            RefreshGameLists();
        };

        // Basic
        ChkRunAtStartup.Click += (_, _) =>
        {
            if (_loading) return;
            Settings.Basic.RunAtStartup = ChkRunAtStartup.IsChecked == true;
            // The startup entry is changed through AutoStart before saving, and the status display
            // is refreshed afterwards.
            _app.AutoStart.Set(Settings.Basic.RunAtStartup);
            Save();
            UpdateStartupStatus();
        };
        ChkResident.Click += (_, _) => { Settings.Basic.ResidentInTray = ChkResident.IsChecked == true; Save(); };
        ChkNotifications.Click += (_, _) => { Settings.Basic.Notifications = ChkNotifications.IsChecked == true; Save(); };
        ChkAlwaysAdmin.Click += (_, _) =>
        {
            Settings.Basic.AlwaysRunAsAdmin = ChkAlwaysAdmin.IsChecked == true;
            Save();
            // The notice is shown only when the option is on and the process is not already
            // elevated; the setting is saved either way.
            if (Settings.Basic.AlwaysRunAsAdmin && !App.IsElevated())
                NotifyInfo(L("次回起動時から管理者として起動します（今すぐは『管理者として再起動』）。", "Will run as administrator from the next launch (use 'Restart as administrator' for now)."));
        };
        BtnRunAsAdmin.Click += (_, _) => _app.RestartAsAdmin();

        // Item order
        BtnItemUp.Click += (_, _) => MoveItem(-1);
        BtnItemDown.Click += (_, _) => MoveItem(1);

        // Controllers
        BtnRefreshControllers.Click += (_, _) => RefreshControllers();

        // The flag is set only after every subscription above is in place; the log call tolerates
        // a null _app or Log.
        _wiringComplete = true;
        _app?.Log?.Info("Settings window: all event handlers wired.");
    }
}
