namespace PelsaTo.App.Helpers;

/// <summary>
/// The UI language and the keyed texts shared by the windows. Only "en" shows English; any other
/// language value shows Japanese.
/// </summary>
public static class Loc
{
    public static string Lang { get; private set; } = "ja";

    public static event Action? Changed;

    public static void SetLang(string lang)
    {
        Lang = lang;
        Changed?.Invoke();
    }

    public static string L(string ja, string en) => Lang == "en" ? en : ja;

    /// <summary>Text for a key; an unknown key comes back as itself.</summary>
    public static string T(string key) => Texts.TryGetValue(key, out var t) ? L(t.Ja, t.En) : key;

    private static readonly Dictionary<string, (string Ja, string En)> Texts = new()
    {
        ["tab.basic"] = ("基本設定", "Basic"),
        ["tab.monitoring"] = ("モニタリング", "Monitoring"),
        ["tab.capture"] = ("キャプチャ", "Capture"),
        ["tab.controller"] = ("コントローラー", "Controller"),
        ["tab.hotkeys"] = ("ホットキー", "Hotkeys"),
        ["tab.pcSpec"] = ("PCスペック", "PC specs"),
        ["tab.translate"] = ("翻訳", "Translate"),
        ["tab.audio"] = ("音声", "Audio"),
        ["tab.about"] = ("このアプリについて", "About"),

        ["grp.basic"] = ("基本設定", "Basic settings"),
        ["basic.language"] = ("言語", "Language"),
        ["basic.runAtStartup"] = ("Windows起動時に自動起動", "Start with Windows"),
        ["basic.resident"] = ("タスクトレイに常駐", "Stay in the tray"),
        ["basic.notifications"] = ("通知を表示", "Show notifications"),
        ["basic.elevationBtn"] = ("管理者として再起動", "Restart as administrator"),
        ["basic.alwaysAdmin"] = ("起動時に管理者として起動する", "Run as Administrator at startup"),
        ["basic.navOrder"] = ("サイドバーの並び順", "Sidebar order"),

        ["mon.display"] = ("表示", "Display"),
        ["mon.items"] = ("項目", "Items"),
        ["mon.detect"] = ("ゲーム検出", "Game detection"),
        ["grp.ovDisplay"] = ("オーバーレイ表示", "Overlay display"),
        ["grp.ovAppearance"] = ("外観", "Appearance"),
        ["grp.ovOrder"] = ("表示順", "Item order"),
        ["grp.monItems"] = ("監視項目", "Monitored items"),
        ["grp.monSettings"] = ("監視設定", "Monitoring settings"),
        ["grp.gameMode"] = ("検出モード", "Detection mode"),

        ["ov.resetPos"] = ("表示位置をリセット", "Reset position"),
        ["ov.up"] = ("↑ 上へ", "↑ Up"),
        ["ov.down"] = ("↓ 下へ", "↓ Down"),
        ["ov.enabled"] = ("オーバーレイを表示", "Show overlay"),
        ["ov.editMode"] = ("編集モード", "Edit mode"),
        ["ov.background"] = ("背景を表示", "Show background"),

        ["cap.screenshot"] = ("スクリーンショット", "Screenshot"),
        ["cap.area"] = ("領域キャプチャ", "Area capture"),
        ["cap.browse"] = ("参照...", "Browse..."),
        ["spec.load"] = ("取得", "Load"),
        ["spec.copy"] = ("コピー", "Copy"),
        ["common.refresh"] = ("更新", "Refresh"),
        ["map.xinputEnable"] = ("仮想XInput出力を有効化", "Enable virtual XInput output"),
        ["map.autoApply"] = ("接続時に自動適用", "Auto-apply on connect"),
        ["hk.reset"] = ("既定に戻す", "Reset to defaults"),
    };
}
