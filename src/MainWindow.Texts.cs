/*
 * Static lookup data for the settings window: Japanese/English text pairs for combo tokens and for
 * UI labels, the nav tab list with a default sidebar order, notification indicator colours and
 * positions, a case-insensitive set of system exe names to leave out of add-game candidates, and a
 * row type for the added-games list. Both text dictionaries use indexer initializers with the
 * default ordinal comparer. As a result, "Auto" and "auto" are separate entries, and a repeated
 * key silently replaces the earlier one instead of throwing. T forwards to Loc.T. FormatMinFont
 * returns L("固定", "fixed") when min >= size; otherwise it rounds min to whole pixels, e.g. 10.6
 * gives "11 px".
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PelsaTo.App.Helpers;

namespace PelsaTo.App;

/// <summary>
/// 設定ウィンドウ。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Localized text per backend combo token (Japanese / English).</summary>
    private static readonly Dictionary<string, (string Ja, string En)> _comboLoc = new()
    {
        ["Vertical"] = ("縦", "Vertical"),
        ["Horizontal"] = ("横", "Horizontal"),
        ["UsedTotal"] = ("使用量 / 合計", "Used / Total"),
        ["Percent"] = ("パーセント", "Percent"),
        ["C"] = ("摂氏 °C", "Celsius °C"),
        ["F"] = ("華氏 °F", "Fahrenheit °F"),
        ["Auto"] = ("自動", "Auto"),
        ["GameRunning"] = ("ゲーム起動中は表示", "While game running"),
        ["GameActive"] = ("ゲームが最前面のときだけ", "Only while game active"),
        ["Default"] = ("既定", "Default"),
        ["Dot"] = ("ドット", "Dot"),
        ["WholeWindow"] = ("ウィンドウ全体", "Whole window"),
        ["RegionsOnly"] = ("登録した範囲だけ", "Only the regions below"),
        ["0"] = ("全部表示する", "Show all of it"),
        ["1"] = ("1行で切る", "Cut after 1 line"),
        ["2"] = ("2行で切る", "Cut after 2 lines"),
        ["3"] = ("3行で切る", "Cut after 3 lines"),
        ["auto"] = ("自動（入力欄のすぐ上）", "Automatic (just above the input)"),
        ["top"] = ("画面の上・中央", "Top centre of the screen"),
        ["bottom"] = ("画面の下・中央", "Bottom centre of the screen"),
        ["cursor"] = ("マウスの近く", "Near the mouse"),
        ["Techno"] = ("テクノ", "Techno"),
        ["Mono"] = ("等幅テック", "Tech mono"),
        ["SciFi"] = ("SF", "Sci-fi"),
        ["Wide"] = ("ワイド", "Wide"),
        ["Round"] = ("まるっこい", "Rounded"),
        ["Soft"] = ("やわらかい", "Soft"),
        ["Pop"] = ("ポップ", "Pop"),
        ["Poster"] = ("ポスター", "Poster"),
        ["Name"] = ("名前順", "Name"),
        ["Added"] = ("追加日順", "Added"),
        ["edge"] = ("Microsoft（高速）", "Microsoft (fast)"),
        ["bing"] = ("Microsoft（文脈重視・低速）", "Microsoft (context-aware, slower)"),
        ["google"] = ("Google", "Google"),
        ["Foreground"] = ("前面ウィンドウ", "Foreground window"),
        ["FullScreen"] = ("全画面", "Full screen"),
        ["Regions"] = ("指定範囲のみ", "Selected regions"),
        ["ja"] = ("日本語", "Japanese"),
        ["en"] = ("英語", "English"),
        ["ko"] = ("韓国語", "Korean"),
        ["zh-CN"] = ("中国語 (簡体)", "Chinese (Simplified)"),
        ["zh-TW"] = ("中国語 (繁体)", "Chinese (Traditional)"),
        ["fr"] = ("フランス語", "French"),
        ["es"] = ("スペイン語", "Spanish"),
        ["de"] = ("ドイツ語", "German"),
        ["ru"] = ("ロシア語", "Russian"),
        ["#CFD4C8"] = ("やわらかい白", "Soft white"),
        ["#FFFFFF"] = ("白", "White"),
        ["#FFEB3B"] = ("黄", "Yellow"),
        ["#00E676"] = ("緑", "Green"),
        ["#40C4FF"] = ("水色", "Light blue"),
        ["#FFA040"] = ("橙", "Orange"),
        ["#FF5A5A"] = ("赤", "Red"),
        ["#000000"] = ("黒", "Black"),
    };

    /// <summary>Localized UI text (section headers, labels, buttons, checkboxes, link text) keyed by the exact Japanese string.</summary>
    private static readonly Dictionary<string, (string Ja, string En)> _uiLoc = new()
    {
        ["↑ 上へ (Up)"] = ("↑ 上へ", "↑ Up"),
        ["↓ 下へ (Down)"] = ("↓ 下へ", "↓ Down"),
        ["割り当て"] = ("割り当て", "Assign"),
        ["クリア"] = ("クリア", "Clear"),
        ["現在の状態 / Live Status"] = ("現在の状態", "Live Status"),
        ["ゲーマー向け軽量監視オーバーレイ。取得できない値は推測せず N/A 表示。"]
            = ("ゲーマー向け軽量監視オーバーレイ。取得できない値は推測せず N/A 表示。",
               "Lightweight gaming monitor overlay. Unavailable values show N/A (never guessed)."),
        ["自動起動はレジストリ HKCU\\...\\Run に登録します。常駐ONのときはタスクトレイのアイコンから表示・終了できます。"]
            = ("自動起動はレジストリ HKCU\\...\\Run に登録します。常駐ONのときはタスクトレイのアイコンから表示・終了できます。",
               "Run-at-startup uses the HKCU\\...\\Run registry key. With tray mode on, use the tray icon to show or exit."),
        ["通常時はクリック透過。編集モード中のみドラッグで移動できます。"]
            = ("通常時はクリック透過。編集モード中のみドラッグで移動できます。",
               "Click-through normally; draggable only in edit mode."),
        ["透明度 (Opacity)"] = ("透明度", "Opacity"),
        ["背景の透明度 (Background opacity)"] = ("背景の透明度", "Background opacity"),
        ["「背景を表示」がオンのときの背景の濃さです（0=透明 / 1=不透明）。"]
            = ("「背景を表示」がオンのときの背景の濃さです（0=透明 / 1=不透明）。",
               "Backdrop strength when \"Show background\" is on (0 = transparent, 1 = opaque)."),
        ["文字サイズ (Font size)"] = ("文字サイズ", "Font size"),
        ["レイアウト (Layout)"] = ("レイアウト", "Layout"),
        ["文字色 (Text color)"] = ("文字色", "Text color"),
        ["色を選択 (Pick color)"] = ("色を選択", "Pick color"),
        ["オーバーレイに表示する順序です（有効な項目のみ表示されます）。"]
            = ("オーバーレイに表示する順序です（有効な項目のみ表示）。",
               "Order of overlay items (only enabled items are shown)."),
        ["編集モードでドラッグした表示位置はゲームごとに記憶されます。「表示位置をリセット」は今表示中のゲームの位置を既定に戻します。"]
            = ("編集モードでドラッグした表示位置はゲームごとに記憶されます。「表示位置をリセット」は今表示中のゲームの位置を既定に戻します。",
               "The overlay position you drag in edit mode is remembered per game. \"Reset position\" reverts the currently shown game to the default."),
        ["CPU使用率 (CPU usage)"] = ("CPU使用率", "CPU usage"),
        ["CPU温度 (CPU temperature — 管理者権限が必要な場合あり)"] = ("CPU温度（管理者権限が必要な場合あり）", "CPU temperature (may require Administrator)"),
        ["GPU使用率 (GPU usage)"] = ("GPU使用率", "GPU usage"),
        ["GPU温度 (GPU temperature)"] = ("GPU温度", "GPU temperature"),
        ["VRAM使用率 (VRAM)"] = ("VRAM使用率", "VRAM usage"),
        ["RAM使用率 (RAM)"] = ("RAM使用率", "RAM usage"),
        ["回線使用率 (Network ↓↑)"] = ("回線使用率 ↓↑", "Network ↓↑"),
        ["FPSを表示 (Enable FPS — 管理者権限が必要・対象ゲームのみ)"] = ("FPSを表示（管理者権限が必要・対象ゲームのみ）", "Enable FPS (requires Administrator; target game only)"),
        ["更新間隔 ms (Update interval)"] = ("更新間隔 ms", "Update interval (ms)"),
        ["RAM表示 (RAM display)"] = ("RAM表示", "RAM display"),
        ["温度単位 (Temperature unit)"] = ("温度単位", "Temperature unit"),
        ["回線速度 単位 (Network unit)"] = ("回線速度の単位", "Network speed unit"),
        ["ネットワークアダプター (Adapter — 空=自動)"] = ("ネットワークアダプター（空=自動）", "Network adapter (empty = auto)"),
        // --- Capture tab ---
        ["スクリーンショット / Screenshot (PNG)"] = ("スクリーンショット (PNG)", "Screenshot (PNG)"),
        ["保存先 (Save directory)"] = ("保存先", "Save folder"),
        ["クリップボードにもコピー (Also copy to clipboard)"] = ("クリップボードにもコピー", "Also copy to clipboard"),
        ["撮影後にプレビューを表示 (Show preview after capture)"] = ("撮影後にプレビューを表示", "Show preview after capture"),
        ["キャプチャを保存しない (Don't save — clipboard/preview only)"] = ("キャプチャを保存しない（クリップボード/プレビューのみ）", "Don't save (clipboard/preview only)"),
        ["プレビューの重複表示を許可 (Allow duplicate previews)"] = ("プレビューの重複表示を許可", "Allow duplicate previews"),
        ["録画 / Recording"] = ("録画", "Recording"),
        ["全画面 (Full)"] = ("全画面", "Full screen"),
        ["領域 (Region)"] = ("領域指定", "Region"),
        ["停止 (Stop)"] = ("停止", "Stop"),
        ["音声を録音（既定の出力デバイス） (Record audio — default output)"] = ("音声を録音（既定の出力デバイス）", "Record audio (default output device)"),
        ["録画中インジケータを表示（録画には映りません） (Show on-screen REC indicator — excluded from capture)"] = ("録画中インジケータを表示（録画には映りません）", "Show on-screen REC indicator (excluded from capture)"),
        ["録画領域を枠で囲む（録画には映りません） (Outline the recording area — excluded from capture)"] = ("録画領域を枠で囲む（録画には映りません）", "Outline the recording area (excluded from capture)"),
        ["動画編集（切り抜き・GIF書き出し） (Edit video — trim & export GIF)"] = ("動画編集（切り抜き・GIF書き出し）", "Edit video (trim & export GIF)"),
        ["PELSATOのオーバーレイを映さない (Exclude PELSATO overlays from captures/recordings)"] = ("PELSATOのオーバーレイを映さない", "Exclude PELSATO overlays from captures/recordings"),
        // --- Clock ---
        ["時刻 (Clock)"] = ("時刻", "Clock"),
        ["時刻表記 (Clock format)"] = ("時刻表記", "Clock format"),
        ["MJPEG AVIで保存します（音声ONのときはPCM音声付き）。録画中は同じボタン/ホットキーで停止します。GIFは「動画編集」で切り抜いてから書き出します。"]
            = ("MJPEG AVIで保存します（音声ONのときはPCM音声付き）。録画中は同じボタン/ホットキーで停止します。GIFは「動画編集」で切り抜いてから書き出します。",
               "Saves a Motion-JPEG AVI (with PCM audio when audio is on). The same button/hotkey stops recording. Use 'Edit video' to trim and export a GIF."),
        ["直前のショットをクリップボードにコピー (Copy last shot)"] = ("直前のショットをクリップボードにコピー", "Copy last shot to clipboard"),
        ["フォルダを開く (Open folder)"] = ("フォルダを開く", "Open folder"),
        ["参照..."] = ("参照...", "Browse..."),
        ["変更..."] = ("変更...", "Change..."),
        ["データの保存場所（設定・ログ） / Data location (settings & logs)"] = ("データの保存場所（設定・ログ）", "Data location (settings & logs)"),
        ["設定ファイルとログの保存先フォルダです。変更すると既存ファイルを移動し、反映には再起動が必要です。"]
            = ("設定ファイルとログの保存先フォルダです。変更すると既存ファイルを移動し、反映には再起動が必要です。",
               "Folder where settings and logs are stored. Changing it migrates the existing files and takes effect after a restart."),
        ["すべて削除 (Clear all)"] = ("すべて削除", "Clear all"),
        ["検出モード / Detection mode"] = ("検出モード", "Detection mode"),
        ["対象ゲームは自動検出します（全画面/ボーダーレスのウィンドウ・『除外』は常に対象外）。GameRunning=対象ゲームが起動中はその画面上に表示（最前面でなくてもOK）。GameActive=対象ゲームが最前面のときだけ表示。"]
            = ("対象ゲームは自動検出します（全画面/ボーダーレスのウィンドウ・『除外』は常に対象外）。GameRunning=対象ゲームが起動中はその画面上に表示（最前面でなくてもOK）。GameActive=対象ゲームが最前面のときだけ表示。",
               "Target games are auto-detected (fullscreen/borderless windows; 'Excluded' ones never count). GameRunning = shown on the game window whenever it is running (even if not focused). GameActive = shown only while the game is the foreground window."),
        ["追加"] = ("追加", "Add"),
        ["削除"] = ("削除", "Remove"),
        ["更新 (Refresh)"] = ("更新", "Refresh"),
        ["入力テスト / Input Test"] = ("入力テスト", "Input test"),
        ["デバイス:"] = ("デバイス:", "Device:"),
        ["※このウィンドウが前面のときのみ入力が表示されます (Windowsの仕様)。"] = ("※このウィンドウが前面のときのみ入力が表示されます（Windowsの仕様）。", "Note: input may only appear while this window is focused (a Windows limitation)."),
        ["(デバイスを選択してください)"] = ("(デバイスを選択してください)", "(select a device)"),
        ["接続時に自動適用 (Auto-apply)"] = ("接続時に自動適用", "Auto-apply on connect"),
        ["プロファイル名:"] = ("プロファイル名:", "Profile name:"),
        ["保存 (Save)"] = ("保存", "Save"),
        ["読込 (Load)"] = ("読込", "Load"),
        ["『割り当て』を押して、対応する物理ボタン/スティック/トリガー/十字キーを操作してください。"]
            = ("『割り当て』を押して、対応する物理ボタン/スティック/トリガー/十字キーを操作してください。",
               "Click 'Assign', then press the matching physical button / stick / trigger / D-pad."),
        ["仮想XInput出力を有効化 (Enable Virtual XInput)"] = ("仮想XInput出力を有効化", "Enable virtual XInput output"),
        ["ViGEmBusドライバを導入 (Install driver)"] = ("ViGEmBusドライバを導入", "Install ViGEmBus driver"),
        ["ドライバを削除 (Uninstall)"] = ("ドライバを削除", "Uninstall driver"),
        ["⚠ 物理＋仮想の二重入力に注意：両方が同時に有効だと入力が二重になります。\n仮想XInput出力には ViGEmBus ドライバが必要です（未導入時は無効）。"]
            = ("⚠ 物理＋仮想の二重入力に注意：両方が同時に有効だと入力が二重になります。\n仮想XInput出力には ViGEmBus ドライバが必要です（未導入時は無効）。",
               "⚠ Watch for double input (physical + virtual): if both are active at once, inputs are doubled.\nVirtual XInput output requires the ViGEmBus driver (disabled if not installed)."),
        ["L反転X"] = ("L反転X", "Inv LX"),
        ["L反転Y"] = ("L反転Y", "Inv LY"),
        ["R反転X"] = ("R反転X", "Inv RX"),
        ["R反転Y"] = ("R反転Y", "Inv RY"),
        ["Lデッドゾーン"] = ("Lデッドゾーン", "L deadzone"),
        ["Rデッドゾーン"] = ("Rデッドゾーン", "R deadzone"),
        ["LTモード"] = ("LTモード", "LT mode"),
        ["RTモード"] = ("RTモード", "RT mode"),
        ["グローバルホットキー / Global Hotkeys"] = ("グローバルホットキー", "Global hotkeys"),
        ["既定キーはシステム全体で有効です。『変更』で再割り当てできます。他アプリが同じ組合せを使用中の場合、登録に失敗し『NG (使用中)』と表示されます（アプリは落ちません）。PELSATO内で重複する組合せは割り当てできません。"]
            = ("既定キーはシステム全体で有効です。『変更』で再割り当てできます。他アプリが同じ組合せを使用中の場合、登録に失敗し『NG (使用中)』と表示されます（アプリは落ちません）。PELSATO内で重複する組合せは割り当てできません。",
               "Hotkeys are system-wide. Use 'Change' to rebind. If another app already uses a combo, registration fails and shows 'NG (in use)' (the app keeps running). Duplicate combos within PELSATO are not allowed."),
        ["ゲーマー向け軽量サポート・監視オーバーレイ。ゲームへのメモリ改変・DLL注入・チート・マクロ・アンチチート回避は一切行いません。取得できない情報は推測せず N/A を表示します。"]
             = ("ゲーマー向け軽量サポート・監視オーバーレイ。ゲームへのメモリ改変・DLL注入・チート・マクロ・アンチチート回避は一切行いません。取得できない情報は推測せず N/A を表示します。",
                "A lightweight gaming support / monitoring overlay. No memory editing, DLL injection, cheats, macros, or anti-cheat evasion. Unavailable info shows N/A (never guessed)."),
    };

    /// <summary>UI text lookup.</summary>
    internal static string T(string k) => Loc.T(k);

    /// <summary>最小値の表示文字列（サイズ以上なら「固定」、それ以外は px）。</summary>
    internal static string FormatMinFont(double min, double size) => min >= size ? L("固定", "fixed") : $"{min:0} px";

    /// <summary>ナビ行: (TabItem の名前, 表示名キー)</summary>
    private static readonly (string Name, string Key)[] NavTabs =
    {
        ("TabBasic", "tab.basic"), ("TabMonitoring", "tab.monitoring"), ("TabCapture", "tab.capture"),
        ("TabController", "tab.controller"),
        ("TabHotkeys", "tab.hotkeys"), ("TabPcSpec", "tab.pcSpec"), ("TabTranslate", "tab.translate"),
        ("TabAudio", "tab.audio"), ("TabAbout", "tab.about")
    };
    /// <summary>
    /// Names the same nine TabItem names as NavTabs, in a different order. NavTabs pairs each tab
    /// with its label key, while this array holds only the default sequence. A tab added to or
    /// renamed in one array has no matching entry in the other unless both are edited.
    /// </summary>
    private static readonly string[] DefaultSidebarOrder =
        { "TabBasic", "TabHotkeys", "TabMonitoring", "TabCapture", "TabAudio", "TabTranslate", "TabController", "TabPcSpec", "TabAbout" };

    /// <summary>通知点灯の色（値, 日本語, 英語）</summary>
    private static readonly (string Value, string JA, string EN)[] IndicatorColors =
    {
        ("Red", "赤", "Red"), ("Orange", "橙", "Orange"), ("Yellow", "黄", "Yellow"), ("Green", "緑", "Green"),
        ("Cyan", "シアン", "Cyan"), ("Magenta", "マゼンタ", "Magenta"), ("White", "白", "White")
    };
    /// <summary>
    /// Uses the same (Value, JA, EN) shape as IndicatorColors: Value is the language-neutral token,
    /// and JA and EN are its labels for each language. The five entries are the four corners plus
    /// Center.
    /// </summary>
    private static readonly (string Value, string JA, string EN)[] IndicatorPositions =
    {
        ("TopLeft", "左上", "Top-left"), ("TopRight", "右上", "Top-right"),
        ("BottomLeft", "左下", "Bottom-left"), ("BottomRight", "右下", "Bottom-right"), ("Center", "中央", "Center")
    };

    /// <summary>追加ゲーム候補から除外するシステムプロセスの小文字 exe 名一覧（大小無視で照合）。</summary>
    private static readonly HashSet<string> _exeSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "dwm.exe", "applicationframehost.exe", "searchhost.exe",
        "searchapp.exe", "startmenuexperiencehost.exe", "shellexperiencehost.exe",
        "textinputhost.exe", "systemsettings.exe", "lockapp.exe", "sihost.exe",
        "taskmgr.exe", "widgets.exe", "widgetservice.exe", "gamebar.exe",
        "gamebarftserver.exe", "pelsato.exe", "ctfmon.exe"
    };

    /// <summary>追加ゲーム一覧の1行ビュー。</summary>
    public sealed class GameAppRow
    {
        /// <summary>
        /// Path has no initializer, so it stays null when a row is built without it, unlike the
        /// string properties below, which default to an empty string. Every property is init-only,
        /// so a row cannot change once its object initializer has run.
        /// </summary>
        public string Path { get; init; }
        public string Exe { get; init; } = "";
        public string PathText { get; init; } = "";
        public string FolderTip { get; init; } = "";
        /// <summary>
        /// If this is not set in the initializer, it is default(DateTimeOffset), which equals
        /// DateTimeOffset.MinValue with a zero offset.
        /// </summary>
        public DateTimeOffset AddedAt { get; init; }
        /// <summary>
        /// Defaults to false unless the object initializer sets it.
        /// </summary>
        public bool CanOpenFolder { get; init; }
    }
}
