/*
 * Holds the application's configuration as one root object with one section per feature area, and
 * each section starts as a new default instance. TranslationSettings carries the live translation
 * setup plus a list of saved TranslateProfile sets, and each profile repeats the region, language,
 * OCR and display fields so it can be stored and restored on its own. The default translation
 * languages are worked out from the current UI culture each time a TranslationSettings is
 * constructed. AudioSettings keeps the mute flyout geometry as nullable values that stay null
 * until a position or size is recorded.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PelsaTo.App.Models;

public sealed class AppSettings
{
    public BasicSettings Basic { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public MonitoringSettings Monitoring { get; set; } = new();
    public HotkeySettings Hotkeys { get; set; } = new();
    public GameDetectionSettings GameDetection { get; set; } = new();
    public CaptureSettings Capture { get; set; } = new();
    public RecordSettings Recording { get; set; } = new();
    public ControllerSettings Controller { get; set; } = new();
    public FpsSettings Fps { get; set; } = new();
    public TranslationSettings Translation { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
}

/// <summary>
/// Sound theme, volume and remembered flyout placement for the mute feedback.
/// </summary>
public sealed class AudioSettings
{
    public string MuteSoundTheme { get; set; } = "Soft"; // Soft / Subtle / Minimal
    public int MuteSoundVolume { get; set; } = 70;       // 0-100
    public double? FlyoutX { get; set; }   // 記憶したフライアウト位置(null は任意の場所に出す)
    public double? FlyoutY { get; set; }
    public double? FlyoutW { get; set; }   // 記憶した実効サイズ(ドラッグ／リサイズ反映済み)
    public double? FlyoutH { get; set; }
}

public sealed class TranslationSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Evaluated at construction, so the default follows the UI culture of the process at the
    /// moment the settings object is created.
    /// </summary>
    public string TargetLanguage { get; set; } = DefaultTargetLanguage();

    /// <summary>翻訳先の既定(UI 言語から決定。ja/en/ko/fr/es/de/ru/zh-CN/zh-TW、それ以外は en)。</summary>
    private static string DefaultTargetLanguage()
    {
        // Any exception while reading the culture falls back to "en" instead of failing
        // construction.
        try
        {
            // UI 言語から決める(入力言語の既定としては UI 言語が最も素直)。
            var ui = CultureInfo.CurrentUICulture;
            // The full culture name is only needed to tell Traditional from Simplified Chinese,
            // and the two-letter code handles every other language.
            string cul = ui.Name;          // e.g. ko-KR, zh-TW
            string two = ui.TwoLetterISOLanguageName.ToLowerInvariant();
            // Chinese is Traditional when the name contains "Hant" or ends in -TW, -HK or -MO. For
            // example, zh-HK and zh-Hant-TW give "zh-TW", while zh-CN and zh-SG give "zh-CN".
            if (two == "zh")
                return cul.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                       cul.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                       cul.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                       cul.EndsWith("-MO", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh-CN";
            // Only ja, en, ko, fr, es, de and ru pass through unchanged. Any other code falls back
            // to "en", so pt-BR gives "en".
            return two switch { "ja" or "en" or "ko" or "fr" or "es" or "de" or "ru" => two, _ => "en" };
        }
        catch { return "en"; }
    }
    /// <summary>送信側の翻訳先(既定は英語)。</summary>
    public string OutgoingLanguage { get; set; } = "en";
    /// <summary>
    /// Uses the same UI-culture default as TargetLanguage, so both start with the same language.
    /// </summary>
    public string OutgoingSourceLanguage { get; set; } = DefaultTargetLanguage();
    /// <summary>
    /// The outgoing engine defaults to "bing", separately from the incoming Engine below, which
    /// defaults to "edge".
    /// </summary>
    public string OutgoingEngine { get; set; } = "bing";
    public bool ShowBackTranslation { get; set; } = true;
    public string Engine { get; set; } = "edge";

    // ---- チャット通知 ----
    public string ChatNoticePosition { get; set; } = "auto";
    public string ChatNoticeTextColor { get; set; } = "#CFD4C8";
    public double ChatNoticeOpacity { get; set; } = 0.7;
    public double ChatNoticeFontSize { get; set; } = 14;
    public double ChatNoticeDismissSec { get; set; } = 7;
    /// <summary>
    /// Has no initializer, so it defaults to 0.
    /// </summary>
    public int ChatNoticeMaxLines { get; set; }

    /// <summary>OCR language tag (BCP-47, e.g. "ja", "en", "zh-Hans").</summary>
    public string OcrLanguage { get; set; } = "";
    public bool OcrEnhance { get; set; } = true;

    // ---- 検出言語モード(自動／固定) ----
    public bool OcrAutoLanguage { get; set; } = true;

    /// <summary>自動モードでも、Windows 既定言語／入力言語を必ず試す(決め打ち OCR による未検出を防ぐ)。</summary>
    public bool AlwaysTryOtherOcrLanguages { get; set; } = true;

    // ---- 自動更新リズム(エリア選択で決める。目安 ms) ----
    public int IntervalMs { get; set; } = 1500;

    // ---- 対象アプリ ----
    public string TargetExe { get; set; } = "";

    // ---- 指定エリア(fullWindow 時はウィンドウ全体を使い無視される) ----
    public List<TransRegion> Regions { get; set; } = new();
    /// <summary>
    /// Defaults to false, so the Regions list is what gets read unless this is switched on.
    /// </summary>
    public bool WholeWindow { get; set; }
    /// <summary>
    /// Has no initializer, so it defaults to 0.
    /// </summary>
    public int OcrScale { get; set; }

    /// <summary>プロファイル(エリア＋言語セットの保存済み組)。固定対象フローで使う。</summary>
    public List<TranslateProfile> Profiles { get; set; } = new();

    // ---- 表示（自分側＝原文＋自分の訳文）----
    public double Opacity { get; set; } = 0.92;
    public double FontSize { get; set; } = 16;
    /// <summary>Minimum font size (points) the text is allowed to shrink to.</summary>
    public double MinFontSize { get; set; } = 14;
    public string TextColor { get; set; } = "#FFFFFF";

    public bool QuickCopyToClipboard { get; set; }
    public bool QuickRepeat { get; set; }
    /// <summary>直近表示を即時消す使い方で、使った後に原文・訳文を自動で消す(既定=オン)。</summary>
    public bool QuickAutoDismiss { get; set; } = true;
    /// <summary>直近表示を即時消す使い方の原文・訳文の自動削除時間(秒)(既定=8秒)。</summary>
    public int QuickDismissSec { get; set; } = 8;
}

/// <summary>
/// One read area. When FullWindow is set, X, Y, Width and Height carry no meaning.
/// </summary>
public sealed class TransRegion
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>true＝ウィンドウ全体を読む。座標は持たず、付いたアプリのサイズに常に追従する。</summary>
    public bool FullWindow { get; set; }
}

/// <summary>
/// Mirrors the matching TranslationSettings fields, but some defaults differ: TargetLanguage is
/// fixed to "ja" instead of being derived from the UI culture, and IntervalMs is 1000 instead of
/// 1500.
/// </summary>
public sealed class TranslateProfile
{
    public string Name { get; set; } = "";

    /// <summary>OCR / 自動更新の対象にするプロセス(空欄＝上のアプリ選択をそのまま使う)。</summary>
    public string TargetExe { get; set; } = "";

    /// <summary>
    /// Defaults to 0, like the OcrScale in TranslationSettings.
    /// </summary>
    public int OcrScale { get; set; }

    /// <summary>
    /// Each profile owns its own region list.
    /// </summary>
    public List<TransRegion> Regions { get; set; } = new();
    /// <summary>翻訳先(プロファイルごとに保存)。</summary>
    public string TargetLanguage { get; set; } = "ja";
    /// <summary>Profile-specific OCR language.</summary>
    public string OcrLanguage { get; set; } = "";
    /// <summary>Profile-specific OCR enhance toggle.</summary>
    public bool OcrEnhance { get; set; } = true;
    /// <summary>自動モード(false なら OCR 言語で固定)。プロファイルごとに保存して切り替える。</summary>
    public bool OcrAutoLanguage { get; set; } = true;
    /// <summary>自動モードでの保険(Windows 既定言語も試す)。</summary>
    public bool AlwaysTryOtherOcrLanguages { get; set; } = true;

    // ---- 自動更新リズム(エリア選択で決める) ----
    public int IntervalMs { get; set; } = 1000;
    /// <summary>true＝ウィンドウ全体を読む(エリア無視)。プロファイルごとに保存／復元する。</summary>
    public bool WholeWindow { get; set; }

    // ---- 表示(プロファイルごとに保存／復元する) ----
    public double Opacity { get; set; } = 0.92;
    public double FontSize { get; set; } = 16;
    /// <summary>Minimum font size (points) the text is allowed to shrink to.</summary>
    public double MinFontSize { get; set; } = 14;
    public string TextColor { get; set; } = "#FFFFFF";
}
