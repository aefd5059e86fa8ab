/*
 * Reads MainWindow.xaml, App.xaml and the MainWindow.Texts.cs source from the src folder as plain
 * files and checks them against what the code behind relies on. That covers combo items and their
 * tags or contents, lists that stay empty for code to fill, tab structure and names, the sizing of
 * the zoomed root, and that every static text is a _uiLoc key. Texts.cs is not compiled here: its
 * dictionaries are scraped with regular expressions. The checks therefore depend on its layout: a
 * field written as "name = new()", entry lines that start with ["key"], and a closing "};".
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelsaTo.App.Tests;

/// <summary>
/// MainWindow can't be loaded on Linux, so its XAML is checked as a file against what the code
/// behind it assumes.
/// </summary>
public class MainWindowXamlContractTests
{
    /// <summary>
    /// Element names live in the presentation namespace, while x:Name lives in the xaml namespace,
    /// which is why lookups use X + "Name".
    /// </summary>
    static readonly XNamespace P = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    /// <summary>
    /// Static fields initialize in textual order, so Src is found before Xaml and Texts use it.
    /// </summary>
    static readonly string Src = FindSrc();
    static readonly XDocument Xaml = XDocument.Load(Path.Combine(Src, "MainWindow.xaml"));
    static readonly string Texts = File.ReadAllText(Path.Combine(Src, "MainWindow.Texts.cs"));

    static string FindSrc()
    {
        // Walks up from the test binary's folder until one holds src/MainWindow.xaml, so it works
        // at any output depth.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "src", "MainWindow.xaml"))) return Path.Combine(d.FullName, "src");
        throw new DirectoryNotFoundException("src/");
    }

    /// <summary>
    /// Turns C# escapes in a scraped literal back into text: \n becomes a newline and any other
    /// escaped character stands for itself, so a\"b gives a"b.
    /// </summary>
    static string Unescape(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

    /// <summary>The keys of one of MainWindow.Texts' dictionaries.</summary>
    static HashSet<string> Keys(string field)
    {
        // Takes the text from the field's initializer up to the first "};" after it; if the field
        // isn't found, IndexOf gives -1 and the lookup throws rather than returning an empty set.
        var start = Texts.IndexOf(field + " = new()", StringComparison.Ordinal);
        var body = Texts[start..Texts.IndexOf("};", start, StringComparison.Ordinal)];
        // Keys are quoted strings in square brackets at the start of a line, and the pattern
        // allows escaped quotes inside them.
        return Regex.Matches(body, @"^\s*\[""((?:[^""\\]|\\.)*)""\]", RegexOptions.Multiline).Select(m => Unescape(m.Groups[1].Value)).ToHashSet();
    }

    static string[] Names(string field)
    {
        // Unlike Keys, this matches the given text anywhere, so callers pass "NavTabs =" to avoid
        // hitting another mention of the name.
        var start = Texts.IndexOf(field, StringComparison.Ordinal);
        var body = Texts[start..Texts.IndexOf("};", start, StringComparison.Ordinal)];
        // Collects every quoted Tab-prefixed identifier in the body, in source order.
        return Regex.Matches(body, @"""(Tab\w+)""").Select(m => m.Groups[1].Value).ToArray();
    }

    /// <summary>
    /// Single throws if the name is absent or repeated, so every lookup also asserts that the name
    /// is unique.
    /// </summary>
    static XElement Named(string name) => Xaml.Descendants().Single(e => (string?)e.Attribute(X + "Name") == name);

    static IEnumerable<XElement> Items(XElement combo) => combo.Elements(P + "ComboBoxItem");

    /// <summary>
    /// IsLc is false only for these eight combos, which skips the _comboLoc check in
    /// TaggedCombosHoldTheirValues.
    /// </summary>
    static bool IsLc(string combo) => combo is not ("CmbLanguage" or "CmbInterval" or "CmbClockFormat" or "CmbNetUnit" or "CmbRecFps" or "CmbOcrScale" or "CmbLtMode" or "CmbRtMode");

    [Theory]
    [InlineData("CmbUiFont", "Default", "Default,Dot")]
    [InlineData("CmbLayout", "Vertical", "Vertical,Horizontal")]
    [InlineData("CmbOverlayFont", "Default", "Default,Dot,Techno,Mono,SciFi,Wide,Round,Soft,Pop,Poster")]
    [InlineData("CmbRamMode", "UsedTotal", "UsedTotal,Percent")]
    [InlineData("CmbClockFormat", "HH:mm:ss", "")]
    [InlineData("CmbTempUnit", "C", "C,F")]
    [InlineData("CmbNetUnit", "Mbps", "Mbps,MB/s")]
    [InlineData("CmbGameMode", "GameRunning", "GameRunning,GameActive")]
    [InlineData("CmbRegSort", "Name", "Name,Added")]
    [InlineData("CmbExcSort", "Name", "Name,Added")]
    [InlineData("CmbTransSource", "RegionsOnly", "WholeWindow,RegionsOnly")]
    [InlineData("CmbTransTarget", "", "ja,en,ko,zh-CN,zh-TW,fr,es,de,ru")]
    [InlineData("CmbOutgoingSource", "", "ja,en,ko,zh-CN,zh-TW,fr,es,de,ru")]
    [InlineData("CmbOutgoingLang", "en", "ja,en,ko,zh-CN,zh-TW,fr,es,de,ru")]
    [InlineData("CmbTransEngine", "edge", "edge,bing,google")]
    [InlineData("CmbOutgoingEngine", "bing", "edge,bing,google")]
    [InlineData("CmbChatNoticePos", "auto", "auto,top,bottom,cursor")]
    [InlineData("CmbChatNoticeColor", "#CFD4C8", "#CFD4C8,#FFFFFF,#FFEB3B,#00E676,#40C4FF,#FFA040,#FF5A5A")]
    [InlineData("CmbTransTextColor", "#FFFFFF", "#CFD4C8,#FFFFFF,#FFEB3B,#00E676,#40C4FF,#FFA040,#FF5A5A,#000000")]
    [InlineData("CmbChatNoticeLines", "0", "0,1,2,3")]
    [InlineData("CmbOcrScale", "0", "0,1,2,3,4")]
    public void TaggedCombosHoldTheirValues(string combo, string @default, string tags)
    {
        // An empty tags value skips the exact-order check, and an empty default skips the
        // membership check; CmbClockFormat uses the first, while CmbTransTarget and
        // CmbOutgoingSource use the second.
        var items = Items(Named(combo)).ToList();
        var itemTags = items.Select(i => (string?)i.Attribute("Tag")).ToList();
        if (tags != "") Assert.Equal(tags.Split(','), itemTags);
        if (@default != "") Assert.Contains(@default, itemTags);
        if (IsLc(combo))
        {
            var comboLoc = Keys("_comboLoc");
            Assert.All(itemTags, t => Assert.Contains(t!, comboLoc));
        }
    }

    [Theory]
    [InlineData("CmbLanguage", "日本語,English", "日本語")]
    [InlineData("CmbInterval", "", "1000")]
    [InlineData("CmbRecFps", "", "12")]
    [InlineData("CmbLtMode", "Analog,Digital", "Analog")]
    [InlineData("CmbRtMode", "Analog,Digital", "Analog")]
    public void TextCombosHoldTheirValues(string combo, string texts, string @default)
    {
        // These combos are checked by Content rather than Tag; an empty texts value checks only
        // that the default is present.
        var itemTexts = Items(Named(combo)).Select(i => (string?)i.Attribute("Content")).ToList();
        if (texts != "") Assert.Equal(texts.Split(','), itemTexts);
        Assert.Contains(@default, itemTexts);
        if (combo is "CmbLtMode" or "CmbRtMode") Assert.Equal("Analog", itemTexts[0]);
    }

    [Fact]
    public void CodeFilledListsAndStatesAndTemplates()
    {
        // These controls must have no children and no ItemsSource in the XAML.
        foreach (var name in new[] { "CmbTheme", "CmbNetAdapter", "CmbRecSound", "CmbRecIndColor", "CmbRecIndPos", "CmbTopProfile", "CmbTransTargetExe",
                     "CmbOcrLang", "CmbOcrPack", "CmbMuteSoundTheme", "CmbMapDevice", "CmbLoadProfile", "CmbInputDevice", "LstNavOrder", "LstTransRegions" })
        {
            var e = Named(name);
            Assert.Empty(e.Elements());
            Assert.Null(e.Attribute("ItemsSource"));
        }
        foreach (var list in new[] { "LstRegistered", "LstExcluded" })
        {
            var template = Named(list).ToString();
            foreach (var bound in new[] { "Exe", "PathText", "CanOpenFolder", "FolderTip" })
                Assert.Contains("{Binding " + bound + "}", template);
            Assert.Contains("Click=\"OpenAppFolder_Click\"", template);
        }
        // Gathers every handler name wired in XAML for these events; only OpenAppFolder_Click may
        // appear, so any other handler has to be attached from code.
        var events = Xaml.Descendants().SelectMany(e => e.Attributes())
            .Where(a => a.Name.LocalName is "Click" or "Checked" or "Unchecked" or "SelectionChanged" or "ValueChanged" or "TextChanged" or "Loaded" or "Closing" or "SizeChanged")
            .Select(a => a.Value).Distinct();
        Assert.Equal(["OpenAppFolder_Click"], events);
        Assert.Equal("Display", (string?)Named("LstControllers").Attribute("DisplayMemberPath"));
        // These buttons must start disabled.
        foreach (var name in new[] { "BtnCopyLast", "BtnOcrCancel", "BtnRecStop" })
            Assert.Equal("False", (string?)Named(name).Attribute("IsEnabled"));
        Assert.Equal("Collapsed", (string?)Named("PbOcrPack").Attribute("Visibility"));
    }

    [Fact]
    public void SidebarTabs()
    {
        // The tabs must equal the NavTabs names plus TabDashboard, which is the only collapsed
        // tab; NavTabs and DefaultSidebarOrder must hold the same names in any order.
        var tabs = Named("MainTabs");
        Assert.Equal("Left", (string?)tabs.Attribute("TabStripPlacement"));
        var items = tabs.Elements().ToList();
        Assert.All(items, i => Assert.Equal(P + "TabItem", i.Name));
        var nav = Names("NavTabs =");
        Assert.Equal(nav.Order(), Names("DefaultSidebarOrder").Order());
        Assert.Equal(nav.Append("TabDashboard").Order(), items.Select(i => (string)i.Attribute(X + "Name")!).Order());
        Assert.Equal(["TabDashboard"], items.Where(i => (string?)i.Attribute("Visibility") == "Collapsed").Select(i => (string)i.Attribute(X + "Name")!));
        foreach (var tab in items)
        {
            // Each tab's header is a single element whose x:Name starts with NavTxt.
            var header = tab.Element(P + "TabItem.Header")!.Elements().Single();
            Assert.StartsWith("NavTxt", (string?)header.Attribute(X + "Name"));
        }

        void SubTabs(string control, params string[] names) =>
            Assert.Equal(names, Named(control).Elements(P + "TabItem").Select(t => (string)t.Attribute(X + "Name")!));
        SubTabs("MonSubTabs", "SecDisplay", "SecItems", "SecDetect");
        SubTabs("TransSubTabs", "SecTransQuick", "SecTransScreen", "SecTransChat");
        SubTabs("CtlSubTabs", "SecCtlMap", "SecCtlTest");
        // These two groups sit inside TabTranslate but outside its sub-tab control.
        foreach (var group in new[] { "GrpTransLook", "GrpReadTranslate" })
        {
            Assert.Contains(Named("TabTranslate"), Named(group).Ancestors());
            Assert.DoesNotContain(Named("TransSubTabs"), Named(group).Ancestors());
        }
    }

    [Fact]
    public void ZoomAndSize()
    {
        // The chain is UiHost, then a Viewbox, then the UiRoot grid; the grid is fixed at 744 wide
        // with a positive height, and the window sets width, height and their minimums.
        var root = Named("UiRoot");
        Assert.Equal(P + "Grid", root.Name);
        Assert.Equal(P + "Viewbox", root.Parent!.Name);
        Assert.Equal("UiHost", (string?)root.Parent!.Parent!.Attribute(X + "Name"));
        Assert.Equal("744", (string?)root.Attribute("Width"));
        // Parsed with the invariant culture, so a decimal point reads the same under any machine
        // locale.
        Assert.True(double.Parse((string)root.Attribute("Height")!, System.Globalization.CultureInfo.InvariantCulture) > 0);
        foreach (var a in new[] { "Width", "Height", "MinWidth", "MinHeight" })
            Assert.NotNull(Xaml.Root!.Attribute(a));
    }

    [Fact]
    public void StaticTextsAreUiLocKeys()
    {
        var uiLoc = Keys("_uiLoc");
        var texts = new List<string>();
        // Takes literal Text, Content and Header values, skipping markup extensions that start
        // with '{' and every ComboBoxItem, since the combo tests cover those.
        foreach (var e in Xaml.Descendants().Where(e => e.Name != P + "ComboBoxItem"))
            foreach (var a in e.Attributes().Where(a => a.Name.LocalName is "Text" or "Content" or "Header" && !a.Value.StartsWith('{')))
                texts.Add(a.Value);
        var neutral = new HashSet<string> { "📁" };
        Assert.All(texts, t => Assert.True(uiLoc.Contains(t) || neutral.Contains(t), t));
        // Every key but the three the map rows use or nothing uses appears.
        var unused = new HashSet<string> { "割り当て", "クリア", "追加" };
        // The check runs both ways: every literal is a key, and every key except the three in
        // unused appears in the XAML at least once.
        Assert.Equal(uiLoc.Except(unused).Order(), texts.Where(uiLoc.Contains).Distinct().Order());
    }

    [Fact]
    public void ClosingTheWizardDoesNotEndTheProgram()
    {
        var app = XDocument.Load(Path.Combine(Src, "App.xaml"));
        // OnExplicitShutdown keeps the application running when its last window closes.
        Assert.Equal("OnExplicitShutdown", (string?)app.Root!.Attribute("ShutdownMode"));
    }
}
