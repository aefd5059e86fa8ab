/*
 * Pushes the current UI language into every label, header, note, button and combo item of the main
 * window. ApplyLanguage takes each string either from T with a key or from L with a Japanese and
 * an English pair. It then calls helpers that rebuild text built at run time. It rebuilds the
 * OCR-language and target-app lists, keeping the current selections, while _loading is raised.
 * Last, it tears down the audio mixer view so UpdateAudioMixerPolling can build it again. It reads
 * _ocrPackCts, _loading, _audioView and Settings.Translation, and changes only _loading (which it
 * restores) and _audioView.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Win32;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBox = System.Windows.MessageBox;
using SystemColors = System.Windows.SystemColors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelsaTo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Safe to call again whenever the language changes. Every statement either overwrites a
        /// value or rebuilds a list, so a second call replaces the text from the first and does not
        /// add to it.
        /// </summary>
        private void ApplyLanguage()
        {
            // Runs before the explicit assignments below, so where LocalizeStatics and a later
            // line set the same control, the later line's text is the one that stays.
            LocalizeStatics(this);

            // Sidebar categories
            NavTxtBasic.Text = T("tab.basic");
            // The sidebar labels all use T keys under the "tab." prefix, so their text comes from
            // the keyed table rather than from inline pairs.
            NavTxtMonitoring.Text = T("tab.monitoring");
            NavTxtCapture.Text = T("tab.capture");
            NavTxtController.Text = T("tab.controller");
            NavTxtHotkeys.Text = T("tab.hotkeys");
            NavTxtPcSpec.Text = T("tab.pcSpec");
            NavTxtTranslate.Text = T("tab.translate");
            NavTxtAudio.Text = T("tab.audio");
            NavTxtAbout.Text = T("tab.about");

            // The update-check button, checkbox and note use inline L pairs, so changing their
            // wording means editing both strings here.
            BtnCheckUpdate.Content = L("更新を確認", "Check for updates");
            ChkCheckUpdates.Content = L("起動時に新しいバージョンを確認する", "Check for a new version at startup");
            UpdateNote.Text = L("公開されている最新バージョンの番号だけを読み取り、新しいものがあるときにお知らせします。この確認では、お使いのPCや利用者を特定する情報は一切送信しません。オフラインのときは何もしません。",
                "Reads only the version number published on the download site and tells you when a newer one exists. The check sends nothing that identifies your PC or you, and does nothing at all when you are offline.");

            // ===== タブ内のラベル（読み取りと翻訳 / 外観 / OCR …） =====
            GrpReadTranslate.Header = L("読み取りと翻訳", "Reading and translation");
            SecTransScreen.Header = L("画面翻訳", "Screen translation");
            ScreenNote.Text = L("ウィンドウ全体、または登録した範囲を、常時翻訳し続けます。",
                "Keeps translating the whole window, or the regions you register.");
            GrpTransLook.Header = L("外観", "Appearance");
            TransLookNote.Text = L("上の「画面翻訳」と「クイック翻訳」の両方に適用されます。",
                "Applies to both Screen translation and Quick translate above.");
            LblTransTextColor.Text = L("文字カラー:", "Text color:");
            TransIntervalNote.Text = L("画面を読み直す間隔です。「範囲を選んで翻訳」では、繰り返し翻訳をONにしたときだけ使われます。",
                "How often the screen is read again. Select-a-region only uses it when repeat translation is on.");
            ChkTranslateEnabled.Content = L("画面翻訳を有効化", "Enable screen translation");
            TransNote.Text = L("画面のテキストをWindows標準OCRで読み取り、翻訳して表示します。ここの設定は上の「画面翻訳」と「クイック翻訳」の両方で使われます。",
                "Reads on-screen text with the built-in Windows OCR and translates it. These settings are used by both Screen translation and Quick translate above.");
            LblOcrLang.Text = L("OCR言語 (読み取り言語):", "OCR language:");
            OcrLangNote.Text = L("画面に表示されている言語を選びます（翻訳先とは別）。翻訳時の原文言語にもこの設定を使うため、正しく選ぶほど訳の精度が上がります。一覧はインストール済みOCR言語パックのみ。",
                "Pick the language shown on screen (independent of the translation target). It is also used as the source language when translating, so choosing it correctly improves accuracy. Only installed OCR packs are listed.");
            ExpOcrPack.Header = L("OCR言語パックの管理", "Manage OCR language packs");

            // OCR言語プルダウンの先頭項目「自動 (プロファイル)」を現在言語に（切替追従）
            foreach (object? o in CmbOcrLang.Items)
            {
                // Finds the automatic entry by its Tag being exactly an empty string. An item
                // whose Tag is not a string gives null from the "as" cast, fails the comparison
                // and keeps its content. Only the Auto entry is relabelled; the entries for
                // installed languages are left as they are.
                if (o is ComboBoxItem ci && ci.Tag as string == "")
                    ci.Content = L("自動 (プロファイル)", "Auto (profile)");
            }

            LblOcrScale.Text = L("読み取り拡大率:", "OCR upscale:");
            // 表示はその場の言語で作る（XAML固定＋ApplyLanguageで上書きが漏れる項目を一掃）。
            foreach (object? o in CmbOcrScale.Items)
            {
                // Builds each scale item's text from its Tag. "0" becomes the Auto label, "1" the
                // no-upscale label, and any other string tag has "x" appended, so a tag "2" shows
                // as "2x". Items with no string Tag are skipped and keep their current content.
                if (o is ComboBoxItem ci && ci.Tag is string tag)
                    ci.Content = tag switch
                    {
                        "0" => L("自動 (推奨)", "Auto (recommended)"),
                        "1" => L("1x (拡大しない)", "1x (no upscale)"),
                        _ => tag + "x",
                    };
            }
            OcrScaleNote.Text = L("小さい文字が読み取れないときの対策です。画面の文字はOCRエンジンには小さすぎることが多いため、読み取り前に拡大します。『自動』は読み取れた文字の高さを測って倍率を決め直します。",
                "For text the engine won't read. On-screen text is usually too small for the OCR engine, so the capture is upscaled first. 'Auto' measures the recognized text height and re-picks the factor.");
            ChkOcrEnhance.Content = L("コントラストを自動補正して読み取る", "Auto contrast before recognition");
            ChkOcrAutoLang.Content = L("読み取れないとき他のOCR言語も試す", "Try the other OCR languages when nothing is read");
            OcrAutoLangNote.Text = L("OCRエンジンは一度に1言語しか読めません。上のOCR言語が画面の文字と合っていないと、文字サイズに関係なく0行になります。",
                "The OCR engine reads one language at a time: if the OCR language above doesn't match the on-screen script, it returns zero lines whatever the text size.");
            LblOcrPack.Text = L("OCR言語パック:", "OCR pack:");
            BtnOcrInstall.Content = L("導入", "Install");
            BtnOcrRemove.Content = L("アンインストール", "Uninstall");
            BtnOcrCancel.Content = L("中止", "Cancel");
            // The status line is reset to the hint only while _ocrPackCts is null. While it holds
            // a value, this call leaves whatever text OcrPackStatus currently shows.
            if (_ocrPackCts == null)
                OcrPackStatus.Text = L("導入/削除には管理者権限(UAC)とインターネットが必要・時間がかかります。",
                    "Install/uninstall needs admin (UAC) + internet and can take a while.");
            LblTransTarget.Text = L("翻訳先:",  "Target:");
            LblTransEngine.Text = L("翻訳エンジン:", "Engine:");
            // LocalizeCombo is called separately for each combo box that has language-dependent
            // items. Any new combo of that kind must be added to these calls, or its items keep
            // the text of the previous language.
            LocalizeCombo(CmbTransEngine);
            SecTransChat.Header = L("チャット翻訳", "Chat translation");
            LblOutgoingSource.Text = L("自分が書く言語:", "You write in:");
            LocalizeCombo(CmbOutgoingSource);
            LblOutgoingLang.Text = L("送信先の言語:", "Send in:");
            LocalizeCombo(CmbOutgoingLang);
            LblChatNoticePos.Text = L("表示位置:", "Show it:");
            LblChatNoticeColor.Text = L("文字カラー:", "Text color:");
            LocalizeCombo(CmbChatNoticeColor);
            LblChatNoticeOpacity.Text = L("背景の濃さ:", "Background:");
            LblChatNoticeFont.Text = L("文字サイズ:", "Font size:");
            LblChatNoticeDismiss.Text = L("表示時間:", "Duration:");
            LblChatNoticeLines.Text = L("長い文の表示:", "Long messages:");
            LocalizeCombo(CmbChatNoticeLines);
            BtnChatNoticePreview.Content = L("ゲーム画面に出して試す", "Show it over the game");
            LocalizeCombo(CmbChatNoticePos);
            ChkBackTranslation.Content = L("訳し戻した文も表示して確認できるようにする", "Show it read back, so I can check it");
            LblOutgoingEngine.Text = L("翻訳エンジン:", "Engine:");
            LocalizeCombo(CmbOutgoingEngine);
            LblTargetExe.Text = L("対象アプリ:", "Target app:");
            BtnTargetExeRefresh.Content = L("更新", "Refresh");
            TargetExeNote.Text = L("登録アプリが起動中のときだけ、そのウィンドウ基準で範囲を翻訳表示します（背景でも可・別ウィンドウに被られた範囲は非表示）。",
                "Only while the chosen app is running: regions are placed relative to its window (works in background; if another window covers any region, the whole overlay hides).");
            LblTransSource.Text = L("翻訳する範囲:", "Translate:");
            LocalizeCombo(CmbTransSource);
            // Called after CmbTransSource has been localized, so any text UpdateTransSourceUi
            // derives from the source setting uses the new language.
            UpdateTransSourceUi();
            GrpTransRegions.Header = L("翻訳範囲", "Regions");
            RegionsNote.Text = L("翻訳する範囲を登録します（複数可・同時表示）。",
                "Add the rectangles to translate (multiple, shown together).");
            BtnRegionAdd.Content = L("範囲を追加...", "Add region...");
            BtnRegionRemove.Content = L("削除", "Remove");
            BtnRegionClear.Content = L("すべて削除", "Clear all");
            BtnProfDelete.Content = L("削除", "Remove");
            BtnProfSave.Content = L("保存 / 上書き", "Save / Update");
            LblProfName.Text = L("保存名:", "Save as:");
            LblTransInterval.Text = L("更新間隔:", "Interval:");
            LblTransOpacity.Text = L("背景の濃さ:", "Background:");
            LblTransFont.Text = L("文字サイズ:", "Font size:");
            LblTransMinFont.Text = L("最小文字サイズ:", "Minimum font size:");
            TransMinFontNote.Text = L("訳文は元の文字の大きさに合わせるので、元が小さいと訳も小さくなります。ここを上げると読める大きさを保てます（そのぶん隣の行に重なることがあります）。",
                "Each line is sized to the text it covers, so small source text gives a small translation. Raise this to keep it legible — it may then overlap the next line.");
            LblTopProfile.Text = L("プロファイル:", "Profile:");
            LocalizeCombo(CmbTransTarget);
            // The interval label is built at run time rather than set here, so it is refreshed by
            // calling its helper instead of a direct assignment.
            UpdateIntervalLabel();
            // ---- クイック翻訳 ----
            SecTransQuick.Header = L("クイック翻訳", "Quick translate");
            QuickNote.Text = L("ホットキーを押して画面をドラッグで囲むと、その範囲だけを翻訳して表示します。読み取り・翻訳先・見た目は下の設定を使うので、ここは「その場かぎり」の項目だけです。",
                "Press the hotkey and drag a box to translate just that region. Reading, target language and appearance come from the settings below; only the one-off options are here.");
            ChkQuickThorough.Content = L("他のOCR言語を毎回試す", "Always retry with the other OCR languages");
            QuickThoroughNote.Text = L("上の再試行を毎回行います。OFFにすると、続けて読み取っている間は1.5秒に1回までに抑えます（文字のない画面で毎回試すと無駄が大きいため）。",
                "Performs the retry above every time. With it off it is limited to once every 1.5 s while reading continuously, because a screen with no text on it would otherwise pay for a sweep on every pass.");
            ChkQuickRepeat.Content = L("選んだ範囲を繰り返し翻訳し続ける", "Keep re-translating the selected region");
            QuickRepeatNote.Text = L("ONにすると、選んだ範囲をその場に固定して「更新間隔」ごとに翻訳し直します（中身が変わる会話ウィンドウなどに）。もう一度ホットキーを押すまで消えません。",
                "Pins the region you drag and re-translates it at the shared interval (for dialogue boxes and anything whose text changes). It stays until you press the hotkey again.");
            // Refreshes the font-size labels in the same pass, because they are built by a helper
            // rather than set as fixed strings here.
            UpdateFontSizeLabels();
            ChkQuickCopy.Content = L("翻訳結果をクリップボードにもコピーする", "Also copy the result to the clipboard");
            QuickCopyNote.Text = L("訳をそのまま貼り付けられます。⚠ チャット翻訳と同じクリップボードを上書きするので、訳を貼る前にこれを押すと置き換わります。",
                "So the translation can be pasted rather than retyped. ⚠ It overwrites the same clipboard chat translation uses, so pressing it before you paste replaces that translation.");
            ChkQuickAutoDismiss.Content = L("一定時間で自動的に消す", "Auto-hide after a delay");
            LblQuickDismiss.Text = L("表示時間:", "Duration:");
            QuickDismissNote.Text = L("OFFにすると、もう一度ホットキーを押す（または再度『範囲を選んで翻訳』）まで消えません。",
                "When off, it stays until you press the hotkey again (or click 'Select & translate' again).");
            BtnQuickTranslate.Content = L("範囲を選んで翻訳", "Select & translate");
            QuickHotkeyNote.Text = L("ホットキー（既定 Ctrl+Shift+Q）でも実行できます。割当は『ホットキー』タブで変更できます。",
                "Also runs via the hotkey (default Ctrl+Shift+Q); change the binding in the Hotkeys tab.");

            // Localizes the text-colour combo before the refresh calls that follow, so those
            // helpers read already-translated items.
            LocalizeCombo(CmbTransTextColor);
            // These four helpers rebuild translation-tab text that depends on state (quick-repeat
            // options, the region list, the chosen engine, the overall translation panel). They
            // run after the static labels above, so their output is not overwritten by this
            // method.
            UpdateQuickRepeatUi();
            RefreshRegionList();
            UpdateTransEngineUi();
            RefreshTranslationUi();

            GrpBasic.Header = T("grp.basic");
            LblLanguage.Text = T("basic.language");
            LblUiFont.Text = L("UIフォント", "UI font");
            LblTheme.Text = L("カラーテーマ", "Color theme");
            // Rebuilds the theme list rather than relabelling it, so theme names follow the new
            // language.
            PopulateThemes();
            LblOverlayFont.Text = L("フォント", "Font");
            ChkRunAtStartup.Content = T("basic.runAtStartup");
            ChkResident.Content = T("basic.resident");
            ChkNotifications.Content = T("basic.notifications");
            // The elevation button gets its label only while the process is not elevated. When
            // App.IsElevated() is true, its content is left as it is.
            if (!App.IsElevated()) BtnRunAsAdmin.Content = T("basic.elevationBtn");
            ChkAlwaysAdmin.Content = T("basic.alwaysAdmin");
            LblNavOrder.Text = T("basic.navOrder");
            // The note names the setting "Run as Administrator at startup", which ChkAlwaysAdmin
            // shows through the T key on the line above, so both texts should change together.
            AdminNote.Text = L("ゲーム中のオーバーレイ表示・ホットキー、FPS計測・CPU温度には管理者権限が必要です（多くのゲームは管理者で動作するため）。本アプリは既定で管理者として起動します。「起動時に管理者として起動する」をOFFにすると通常権限で起動します。",
                "Drawing over a game, the global hotkeys, FPS and CPU temperature all need Administrator, because most games run elevated themselves. PELSATO starts elevated by default; turn off \"Run as Administrator at startup\" to start it normally.");
            StartupNote.Text = L("自動起動はレジストリ HKCU\\...\\Run に登録します。常駐ONのときはタスクトレイのアイコンから表示・終了できます。",
                "Starting with Windows is registered under HKCU\\...\\Run. While it stays in the tray, its icon shows or exits it.");
            LblDataDir.Text = L("データの保存場所（設定・ログ）", "Data location (settings & logs)");

            SecDisplay.Header = T("mon.display");
            SecItems.Header = T("mon.items");
            SecDetect.Header = T("mon.detect");
            // ゲーム表示
            GrpOvDisplay.Header = T("grp.ovDisplay");
            GrpOvAppearance.Header = T("grp.ovAppearance");
            GrpOvOrder.Header = T("grp.ovOrder");
            // モニタリング
            GrpMonItems.Header = T("grp.monItems");
            GrpMonSettings.Header = T("grp.monSettings");
            GrpGameMode.Header = T("grp.gameMode");
            OverlayFontNote.Text = L("一覧はそれぞれの書体で表示されます。既定と「等幅テック」は数字の幅が揃うので、値が変わっても表示位置がずれません。",
                "Each entry is drawn in its own typeface. The default and \"Tech mono\" keep every digit the same width, so the overlay does not shift as the numbers change.");
            BtnResetPos.Content = T("ov.resetPos");
            BtnPreviewOverlay.Content = L("プレビュー表示", "Preview");
            BtnItemUp.Content = T("ov.up");
            BtnItemDown.Content = T("ov.down");
            ChkOverlayEnabled.Content = T("ov.enabled");
            ChkEditMode.Content = T("ov.editMode");
            ChkShowBackground.Content = T("ov.background");

            // キャプチャ
            BtnScreenshot.Content = T("cap.screenshot");
            BtnAreaCapture.Content = T("cap.area");
            BtnBrowseDir.Content = T("cap.browse");
            WindowCaptureNote.Text = L("アクティブなウィンドウ全体をキャプチャするには、ホットキー（ホットキー設定の「ウィンドウキャプチャ」）を使用してください。",
                "To capture the entire active window, use the hotkey (Hotkeys tab → Window capture).");

            // PCスペック
            BtnLoadSpec.Content = T("spec.load");
            BtnCopySpec.Content = T("spec.copy");

            // コントローラー ／ ホットキー
            BtnRefreshControllers.Content = T("common.refresh");
            ChkXInputEnable.Content = T("map.xinputEnable");
            ChkAutoApply.Content = T("map.autoApply");
            GrpXInput.Header = L("XInput出力 / スティック・トリガー", "Virtual XInput output");
            XInputWarn.Text = L(
                "⚠ 物理＋仮想の二重入力に注意：両方が同時に有効だと入力が二重になります。\n" +
                "仮想XInput出力には ViGEmBus ドライバが必要です（未導入時は無効）。",
                "⚠ Watch for doubled input: with the physical pad and the virtual one both live, every press counts twice.\n" +
                "Virtual XInput output needs the ViGEmBus driver (it stays off until that is installed).");
            BtnEditVideo.Content = L("動画編集（切り抜き・GIF書き出し）", "Edit video (trim & export GIF)");
            CmbTopProfile.ToolTip = L("切り替えると、そのプロファイルの範囲・言語・設定で翻訳します",
                "Switching profile also switches the regions, languages and settings it was saved with");
            SecCtlMap.Header = L("割り当て", "Mapping");
            SecCtlTest.Header = L("接続と入力テスト", "Connection and input test");

            LblConnected.Text = L("接続中のコントローラー", "Connected controllers");
            LblInputTest.Text = L("デバイス:", "Device:");
            GrpInputTest.Header = L("入力テスト", "Input test");
            InputTestHint.Text = L("※このウィンドウが前面のときのみ入力が表示されます (Windowsの仕様)。",
                "Input is only shown while this window is in front (a Windows rule).");

            // 登録・除外アプリ（行ヘッダから選んで追加／削除）
            GrpRegistered.Header = L("登録アプリ", "Included apps");
            RegisteredNote.Text = L("登録したアプリが起動している間は、自動でオーバーレイを表示します（自動検出に加えて常に対象）。",
                "While a registered app is running, its overlay is shown automatically (always targeted, in addition to auto-detection).");
            BtnRegAddFromOpen.Content = L("開いているアプリから追加...", "Add from open apps...");
            BtnRegRemove.Content = L("削除", "Remove");
            BtnExcAddFromOpen.Content = L("開いているアプリから追加...", "Add from open apps...");
            BtnExcRemove.Content = L("削除", "Remove");
            GrpExcluded.Header = L("除外アプリ", "Excluded apps");

            // 登録/除外アプリの並び替えUI（ラベル・ツールチップ・方向ボタンを現言語に）
            LblRegSort.Text = L("並び替え:", "Sort:");
            LblExcSort.Text = L("並び替え:", "Sort:");
            TxtRegSearch.ToolTip = L("名前で検索", "Search by name");
            TxtExcSearch.ToolTip = L("名前で検索", "Search by name");
            BtnRegSortDir.ToolTip = L("昇順/降順を切り替え", "Toggle ascending/descending");
            BtnExcSortDir.ToolTip = L("昇順/降順を切り替え", "Toggle ascending/descending");
            // The sort-direction buttons get their text from UpdateSortDirButtons rather than a
            // fixed string, so it is called after the tooltips are set to put them in the new
            // language.
            UpdateSortDirButtons();

            // オーディオミキサー
            GrpAudioMixer.Header = L("音声ミキサー", "Audio mixer");
            AudioMixerNote.Text = L(
                "既定の出力/入力デバイスをプルダウンで切り替えられます。デバイスと、音を出しているアプリの音量も個別に調整できます。対応マイクではハードウェアブースト（追加ゲイン）も。",
                "Switch the default output/input device from the pulldowns. Volumes for each device and for every app playing audio are adjustable too, plus hardware boost (extra gain) on microphones that have it.");

            // ミュート通知音
            GrpMuteSound.Header = L("ミュート通知音", "Mute sound");
            LblMuteSoundTheme.Text = L("通知音:", "Sound:");
            LblMuteSoundVolume.Text = L("通知音 音量:", "Sound volume:");
            BtnMuteSoundPreview.Content = L("試聴", "Play sample");
            // The mute-sound theme list is rebuilt here, after its labels, so the theme names also
            // switch language.
            PopulateMuteSoundThemes();

            // 録画：開始/終了音（コンボの表示名を現言語に）
            LblRecSound.Text = L("開始/終了音:", "Start/stop sound:");
            LblRecSoundVol.Text = L("音量:", "Volume:");
            BtnRecSoundPreview.Content = L("試聴", "Play sample");
            LblRecIndColor.Text = L("色:", "Color:");
            LblRecIndOpacity.Text = L("透明度:", "Opacity:");
            LblRecIndSize.Text = L("サイズ:", "Size:");
            LblRecIndPos.Text = L("位置:", "Position:");
            // The recording sound, indicator colour and indicator position lists are rebuilt after
            // their labels, so their display names switch language with everything else.
            PopulateRecSounds();
            PopulateRecIndColors();
            PopulateRecIndPos();

            // ホットキー
            BtnResetHotkeys.Content = T("hk.reset");

            ChkHotkeyPriority.Content = L("ホットキーを最優先にする（他アプリより優先・最前面のゲーム中でも有効）",
                "Give PELSATO hotkeys top priority (override other apps, work over fullscreen games)");
            HotkeyPriorityNote.Text = L("ONのとき、他アプリが同じキーを使っていてもPELSATOが先に反応し、そのキーは他アプリに渡しません。設定した組合せ以外は一切記録しません。ゲームの操作と重なるときはOFFに。",
                "When on, PELSATO's hotkeys fire first and the key is not passed to other apps. Nothing other than your configured combos is ever recorded. Turn it off if it clashes with a game.");

            // コンボボックス項目
            LocalizeCombo(CmbLayout);
            LocalizeCombo(CmbRamMode);
            LocalizeCombo(CmbTempUnit);
            LocalizeCombo(CmbGameMode);
            LocalizeCombo(CmbUiFont);
            LocalizeCombo(CmbOverlayFont);
            // Called right after CmbOverlayFont is localized, so the per-entry typefaces are
            // applied to the items that already carry the new text.
            ApplyOverlayFontPreviews();
            LocalizeCombo(CmbRegSort);
            LocalizeCombo(CmbExcSort);

            // An exception from any of these refresh calls ends the rest of this block: for
            // example, if RefreshDriverStatus throws, the info texts, hotkey labels, controller
            // list and XInput status are not refreshed on this pass. The catch discards the
            // exception, so the code after the block still runs.
            try
            {
                UpdateElevationStatus();
                UpdateStartupStatus();
                RefreshDriverStatus();
                RefreshInfoTexts();
                RefreshHotkeyLabels();
                RefreshControllers();
                // Copies the virtual XInput status text as it is; this line runs only when every
                // call above it in the block completed.
                XInputStatus.Text = _app.VirtualXInput.Status;
            }
            catch { }

            // サイドバー項目順を現言語に（言語切替で項目名と説明文が更新されるように）。
            PopulateNavOrder();
            // The chat-notice labels and chat UI are rebuilt after the nav order, outside the try
            // block, so an exception from them is not caught here.
            UpdateChatNoticeLabels();
            UpdateChatUi();

            // OCR言語プルダウンを現言語に再構築（選択中の項目は保つ）
            bool wasLoadingL = _loading; _loading = true;
            // _loading was saved and set to true just above, so the selection changes caused by
            // repopulating the two lists happen while the flag is raised. The finally block
            // restores the saved value rather than false, so a caller that had already raised
            // _loading still sees it raised.
            try
            {
                // Reads the selected tag before PopulateOcrLanguages replaces the items, because
                // the old selection is gone once the list is rebuilt.
                string? keepL = SelectedTag(CmbOcrLang);
                PopulateOcrLanguages();
                // When nothing was selected (keepL is null), the selection falls back to the
                // language stored in Settings.Translation.OcrLanguage.
                SelectComboByTag(CmbOcrLang, keepL ?? Settings.Translation.OcrLanguage);

                // 対象アプリの「開いている先頭枠」も現言語に再構築
                string? keepExe = SelectedTag(CmbTransTargetExe);
                // Same keep-and-restore pattern as the OCR list: the selected executable is read
                // first, the list is rebuilt, and Settings.Translation.TargetExe is the fallback
                // when nothing was selected.
                PopulateTargetExes();
                SelectComboByTag(CmbTransTargetExe, keepExe ?? Settings.Translation.TargetExe);
            }
            finally { _loading = wasLoadingL; }

            // 音声ミキサーの行（見出し・通知音・行内ラベル）を現言語に再構築
            RebuildAudioMixer();
        }

        /// <summary>
        /// Discards the current mixer view so its rows are built again in the current language. The
        /// rebuild itself is left to UpdateAudioMixerPolling.
        /// </summary>
        private void RebuildAudioMixer()
        {
            // With no view there is nothing to discard. The method then returns without calling
            // UpdateAudioMixerPolling, so a view that does not yet exist is not created by a
            // language change.
            if (_audioView == null) return;
            // Stop runs before Dispose, and the field is cleared afterwards.
            // UpdateAudioMixerPolling therefore finds no view and creates a fresh one instead of
            // reusing the disposed one.
            _audioView.Stop(); _audioView.Dispose(); _audioView = null;
            // Removes the old rows from the host panel so the rebuilt view does not sit next to
            // them; the null-conditional skips this when AudioMixerHost is null.
            AudioMixerHost?.Children.Clear();
            UpdateAudioMixerPolling(); // 表示中ならここで作り直す／非表示ならそのまま
        }
    }
}
