/*
 * Checks Loc's language switching: SetLang raises Changed once, T looks up keyed texts in the
 * current language, and L picks between a Japanese and an English literal. Loc is static and
 * shared within the AppState collection, so each test restores Japanese in finally.
 */
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class LocTests
{
    [Fact]
    public void SwitchLanguage()
    {
        // Read before any switch, so it holds the Japanese text that the rest of the test compares
        // against.
        var ja = Loc.T("tab.basic");
        int raised = 0;
        Action onChanged = () => raised++;
        Loc.Changed += onChanged;
        try
        {
            Loc.SetLang("en");
            Assert.Equal(1, raised);
            Assert.Equal("en", Loc.Lang);
            Assert.Equal("Settings", Loc.L("設定", "Settings"));
            Assert.NotEqual(ja, Loc.T("tab.basic"));
            Loc.SetLang("ja");
            Assert.Equal("設定", Loc.L("設定", "Settings"));
            Assert.Equal(ja, Loc.T("tab.basic"));
        }
        finally
        {
            Loc.Changed -= onChanged;
            Loc.SetLang("ja");
        }
    }

    /// <summary>
    /// Keys that must have a real text in both languages.
    /// </summary>
    public static readonly string[] Keys =
    [
        "tab.basic", "tab.monitoring", "tab.capture", "tab.controller", "tab.hotkeys", "tab.pcSpec", "tab.translate", "tab.audio", "tab.about",
        "grp.basic", "basic.language", "basic.runAtStartup", "basic.resident", "basic.notifications", "basic.elevationBtn", "basic.alwaysAdmin", "basic.navOrder",
        "mon.display", "mon.items", "mon.detect", "grp.ovDisplay", "grp.ovAppearance", "grp.ovOrder", "grp.monItems", "grp.monSettings", "grp.gameMode",
        "ov.resetPos", "ov.up", "ov.down", "ov.enabled", "ov.editMode", "ov.background",
        "cap.screenshot", "cap.area", "cap.browse", "spec.load", "spec.copy", "common.refresh", "map.xinputEnable", "map.autoApply", "hk.reset",
    ];

    [Fact]
    public void KeyTable()
    {
        try
        {
            foreach (var lang in new[] { "ja", "en" })
            {
                Loc.SetLang(lang);
                foreach (var key in Keys)
                {
                    var text = Loc.T(key);
                    Assert.False(string.IsNullOrEmpty(text), key);
                    // A lookup that returns the key itself means the entry is missing.
                    Assert.NotEqual(key, text);
                }
            }
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
            // An unsupported language code falls back to the Japanese literal in L.
            Loc.SetLang("fr");
            Assert.Equal("設定", Loc.L("設定", "Settings"));
        }
        finally { Loc.SetLang("ja"); }
    }
}
