/*
 * Fills the chat-translation tab's notes, sample pill, hotkey labels, engine privacy warning and
 * engine note from the current settings, with each text given in Japanese and English through L.
 * UpdateChatUi reads the outgoing source, target and engine combos first. When SelectedTag gives
 * null it falls back to the saved Translation values, so the notes follow the combos' current
 * selection. LanguageName turns the language codes into display names through _comboLoc before
 * they are put into the sentences.
 */
using System.Windows;
using System.Windows.Controls;
using PelsaTo.App.Services;
using static PelsaTo.App.Helpers.Loc;

namespace PelsaTo.App;

/// <summary>
/// チャット翻訳の設定画面。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// A null, empty or whitespace-only binding shows the localized "Not set" text instead of a
    /// blank label, and any other string is shown unchanged.
    /// </summary>
    private static string HotkeyOrNone(string key) => string.IsNullOrWhiteSpace(key) ? PelsaTo.App.Helpers.Loc.L("未割当", "Not set") : key;

    /// <summary>チャット翻訳タブの表示を、いまの設定に合わせて更新する。</summary>
    private void UpdateChatUi()
    {
        // 選択中の値、なければ保存済みの値を見せる。
        string src = LanguageName(SelectedTag(CmbOutgoingSource) ?? Settings.Translation.OutgoingSourceLanguage);
        // The src and dst names are worked out once here because three notes below (ChatNote,
        // OutgoingLangNote, BackTranslationNote) all reuse them; an empty source tag shows as the
        // "auto" text.
        string dst = LanguageName(SelectedTag(CmbOutgoingLang) ?? Settings.Translation.OutgoingLanguage);

        ChatNote.Text = L($"自分が打った文を {src} → {dst} に訳してクリップボードに入れます。画面は読み取らないので誤認識がありません。",
                            $"Translates what you typed from {src} into {dst} and puts it on the clipboard. Nothing is read off " +
                            "the screen, so nothing is misread.");
        OutgoingSourceNote.Text = L("チャット翻訳専用の設定です。上の「読み取りと翻訳」の翻訳先とは別に持っているので、" +
                                    "画面を何語に訳すかを変えても、自分が打つ言語の扱いは変わりません。",
                                    "Chat translation's own setting. It is kept separate from the target under "
                                    + "\"Reading and translation\", so changing what the screen is translated into "
                                    + "does not change what the app thinks you are typing.");
        OutgoingLangNote.Text = L($"つまり {src} → {dst} に訳します。", $"So this translates {src} into {dst}.");

        // ポップアップの見本と注意書き。
        ChatNoticeSampleMain.Text  = "I'll be there in a minute.";
        // The sample pair is fixed display text, so the pill preview looks the same whatever
        // languages are selected.
        ChatNoticeSampleSub.Text   = "↩ " + L("すぐ行きます。", "I'm on my way.");
        ChatNoticeLookNote.Text    = L("ポップアップだけの設定です（上の「表示」はゲームに重ねる訳文用）。" +
                                       "訳し戻しは1〜2秒あとに出るので、確認するなら表示時間は長めに。" +
                                       "失敗時はどの色でも警告色で出ます。",
                                       "For the pill only — the \"Appearance\" group above is for text drawn over " +
                                       "the game. The reading-back arrives a second or two later, so allow time for " +
                                       "it. A failure always uses the warning color.");
        ChatNoticePosNote.Text     = L("「自動」は入力欄のすぐ上に出します。カーソルを取得できないゲームでは画面の上・中央になるので、邪魔なら固定位置を選んでください。",
                                       "\"Automatic\" puts it just above the line you are typing on. A game that "
                                       + "draws its own chat box has no caret to find, so it goes to the top of "
                                       + "the screen — pick a fixed position if that lands badly.");
        BackTranslationNote.Text   = L("訳をもう一度" + src + "に戻して2行目（↩）に出します。送る前に意味のずれを確認できます。" +
                                       "クリップボードに入ったあとに取得するので、貼り付けは待ちません。",
                                       "Puts the translation back into " + src + " on a second line (↩), so you can see before "
                                       + "sending whether it still says what you meant. Fetched after the clipboard is "
                                       + "set, so it never delays the paste.");

        LblChatHotkeys.Text    = L("ホットキー", "Hotkeys");
        ChatHotkeyNote.Text    = L("チャット欄に文章を打った状態で押します。", "Press with your message typed in the chat box.");
        // Unlike the language and engine notes, the hotkey labels read straight from
        // Settings.Hotkeys rather than from any combo on this tab.
        KeyChatCopy.Text  = HotkeyOrNone(Settings.Hotkeys.ChatTranslate);
        KeyChatPaste.Text = HotkeyOrNone(Settings.Hotkeys.ChatTranslateReplace);
        DescChatCopy.Text  = L("翻訳してクリップボードへ（貼り付けは自分で）", "Translate, and leave it on the clipboard for you to paste");
        DescChatPaste.Text = L("翻訳して貼り付けまで自動", "Translate and paste it in for you");
        ChatHotkeyRebind.Text  = L("割当は『ホットキー』タブで変更できます。", "Rebind them on the Hotkeys tab.");
        OutgoingAutoNote.Text  = L("⚠ どちらもチャット欄にキー操作（Ctrl+A / Ctrl+C、貼り付け版は Ctrl+V も）を送ります。" +
                                   "ゲームで使用する場合は、アンチチートが自動操作とみなす可能性があります。",
                                   "⚠ Both send keystrokes to the chat box (Ctrl+A and Ctrl+C, plus Ctrl+V for the second). "
                                   + "If you use this in a game, its anti-cheat may treat that as automation.");
        // Only the exact lowercase tag "google" shows Google; any other tag, including null when
        // neither combo nor setting has one, shows Microsoft.
        string provider = (SelectedTag(CmbOutgoingEngine) ?? Settings.Translation.OutgoingEngine) == "google" ? "Google" : "Microsoft";
        ChatPrivacy.Text = L("⚠ 打った文は翻訳のため" + provider + "の公開エンドポイントへ送信されます。" +
                             "APIキー不要・押したときだけ通信します。",
                             "⚠ What you typed is sent to " + provider + "'s public endpoint to be translated. " +
                             "No API key; it only sends when you press the hotkey.");
        OutgoingEngineNote.Text  = L("画面翻訳とは別に選べます。文脈重視は誤訳が少なく1文あたり約2秒、高速は約0.2秒。" +
                                     "他人が読む文なので既定は文脈重視です。",
                                     "Chosen separately from screen translation. The context-aware route misreads "
                                     + "less but takes about two seconds a line against a quarter of one — the "
                                     + "default, since someone else reads the result.");
    }

    /// <summary>
    /// 言語コードを人が読む名前に変える。知らないコードはそのまま返す。
    /// </summary>
    private string LanguageName(string tag)
    {
        // Null becomes empty and surrounding spaces are dropped, so " ja " is looked up as "ja",
        // and null, empty or blank all give the localized "auto" label.
        string code = (tag ?? "").Trim();
        if(code.Length == 0) return L("自動", "auto");
        // A code missing from _comboLoc comes back trimmed but otherwise as-is, so an unknown "xx"
        // is shown as "xx".
        if(!_comboLoc.TryGetValue(code, out (string ja, string en) n)) return code;
        // Only a Lang of exactly "en" picks the English name; every other value picks the Japanese
        // one.
        return PelsaTo.App.Helpers.Loc.Lang == "en" ? n.en : n.ja;
    }
}
