/*
 * Holds a fixed table of fourteen color themes as hex strings. Apply resolves a key to a theme,
 * parses its eight colors and derives extra shades. It then writes one color and a set of frozen
 * brushes into the running application's resources under fixed key names. Find, Name and Apply
 * fall back to the first theme when a key is unknown. The derived shades come from helpers that
 * scale or blend each RGB channel and clamp it to 0–255.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace PelsaTo.App.Services;

/// <summary>
/// テーマを 14 種類切り替える。
/// Apply でアプリ全体のリソースの色とブラシを差し替える。
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// Color fields are six-digit RGB hex strings without alpha, and Ja and En are the display
    /// names that Name chooses between.
    /// </summary>
    public sealed record Theme(
        string Key, string Ja, string En,
        string Bg, string Panel, string Raised, string RaisedHi, string Edge,
        string Text, string Muted, string Accent);

    /// <summary>
    /// Entry order matters because the first entry is the fallback for any unmatched key.
    /// </summary>
    public static readonly Theme[] All =
    {
        new("LimeNoir",       "ライムノワール",  "Lime Noir",       "0F1009", "15170E", "1D2113", "272C18", "39411F", "ECEFE6", "8C9281", "A9DE01"),
        new("CyberTeal",      "サイバーティール","Cyber Teal",      "081317", "0E1B20", "13262C", "1B3138", "245059", "E6F4F4", "7E9AA0", "2EE6D6"),
        new("RoyalAmethyst",  "ロイヤルアメジスト","Royal Amethyst","110A1C", "191027", "231635", "2E1E45", "49356B", "EFE9F7", "9A8FB0", "B98CFF"),
        new("CrimsonEmber",   "クリムゾンエンバー","Crimson Ember", "160A0A", "200F0F", "2C1616", "3A1E1E", "5A2E2E", "F6E9E9", "B08A8A", "FF5A4D"),
        new("GoldOnyx",       "ゴールドオニキス",  "Gold Onyx",     "0E0D0A", "16140F", "1F1C14", "2A261A", "47402B", "F3EEE2", "A89C82", "E8C36B"),
        new("ArcticAzure",    "アークティックブルー","Arctic Azure","0A0F1A", "101725", "172033", "1F2C45", "31476B", "E8EEF8", "8B97AE", "6FB8FF"),
        new("RoseBlush",      "ローズブラッシュ",  "Rose Blush",    "160B12", "20111B", "2C1825", "3A2031", "5A324B", "F7E9F1", "B08FA1", "FF7FB0"),
        new("EmeraldVelvet",  "エメラルドベルベット","Emerald Velvet","08140E","0E1E16","14291E","1C3829","2C5A41","E9F7EF","8FB0A1","2FD27A"),
        new("SunsetCoral",    "サンセットコーラル","Sunset Coral",  "15100C", "1F1810", "2B2116", "392C1E", "5A442B", "F7EEE6", "B0A08F", "FF8A5B"),
        new("GraphiteSilver", "グラファイトシルバー","Graphite Silver","121315","1A1C1F","24272B","30343A","474D55","ECEFF2","949BA3","C9D2DA"),
        new("NeonMagenta",    "ネオンマゼンタ",  "Neon Magenta",  "120612", "1C0A1C", "281028", "351635", "5A2E5A", "F7E9F5", "B08FB0", "FF2EC4"),
        new("AcidPunk",       "アシッドパンク",  "Acid Punk",     "0C1005", "141A09", "1D260E", "283414", "44591F", "F2F7E6", "9CA882", "E5FF00"),
        new("Vaporwave",      "ヴェイパーウェイブ","Vaporwave",   "160A22", "1F1030", "2A1642", "371E55", "2E6E8C", "EAE6F7", "9C8FB5", "FF6AD5"),
        new("SapphireDeep",   "サファイアディープ","Sapphire Deep","07101F","0C182C","12233E","1A3052","264A7D","E6EEFA","8693AE","3B82F6"),
    };

    public static IEnumerable<string> Keys => All.Select(t => t.Key);
    public static string Name(string key, bool en) => en ? Find(key).En : Find(key).Ja;
    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or null key returns LimeNoir.
    /// </summary>
    public static Theme Find(string key) => All.FirstOrDefault(t => t.Key == key) ?? All[0];

    public static void Apply(string key)
    {
        // When no application is running there is nothing to update, so Apply returns silently.
        var r = Application.Current?.Resources;
        if (r is null) return;
        var t = Find(key);

        var bg      = H(t.Bg);
        var panel   = H(t.Panel);
        var raised  = H(t.Raised);
        var raisedHi= H(t.RaisedHi);
        var edge    = H(t.Edge);
        var text    = H(t.Text);
        var muted   = H(t.Muted);
        var accent  = H(t.Accent);

        // Replacing dictionary entries lets DynamicResource references pick up the new values,
        // while StaticResource references keep the old ones.
        r["AccentColor"] = accent;
        r["Accent"]      = B(accent);
        // Keeps 72% of each channel, so accent A9DE01 (169,222,1) becomes (121,159,0) after
        // truncation.
        r["AccentDim"]   = B(Darken(accent, 0.72));
        // Alpha 0x33 is about 20% opacity over the accent's RGB.
        r["AccentSoft"]  = B(Color.FromArgb(0x33, accent.R, accent.G, accent.B));
        r["Bg"]          = B(bg);
        r["Panel"]       = B(panel);
        r["Raised"]      = B(raised);
        r["RaisedHi"]    = B(raisedHi);
        r["Edge"]        = B(edge);
        // Halfway blend between the edge and background colors.
        r["EdgeSoft"]    = B(Mix(edge, bg, 0.5));
        r["Text"]        = B(text);
        r["Muted"]       = B(muted);
        // Vertical gradient that runs from a lighter top to a darker bottom.
        r["BtnFace"]     = Grad(Lighten(panel, 0.10), Darken(panel, 0.10));
        r["WinFace"]     = Grad(Lighten(bg, 0.05), Darken(bg, 0.10));
        r["MeterFill"]   = GradH(Darken(accent, 0.55), accent);
        // Alpha 0xE6 is about 90% opaque panel color.
        r["PanelScrim"]  = B(Color.FromArgb(0xE6, panel.R, panel.G, panel.B));
    }

    // --- color utils ---

    private static Color H(string hex)
    {
        // A leading '#' is optional, and only the first six hex digits are read, so a shorter or
        // non-hex string throws.
        hex = hex.TrimStart('#');
        return Color.FromRgb(
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared across threads.
    /// </summary>
    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private static LinearGradientBrush Grad(Color top, Color bottom)
    {
        // Points are relative to the painted area, so (0,0) to (0,1) runs from top to bottom.
        var b = new LinearGradientBrush(top, bottom, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
        b.Freeze(); return b;
    }

    private static LinearGradientBrush GradH(Color left, Color right)
    {
        // (0,0) to (1,0) runs from left to right.
        var b = new LinearGradientBrush(left, right, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
        b.Freeze(); return b;
    }

    /// <summary>
    /// The cast truncates fractions, so 159.84 becomes 159.
    /// </summary>
    private static byte Clamp(double v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
    private static Color Darken(Color c, double f)  => Color.FromRgb(Clamp(c.R * f), Clamp(c.G * f), Clamp(c.B * f));
    /// <summary>
    /// Moves each channel toward 255 by fraction f, so a channel of 20 with f 0.10 becomes 43.
    /// </summary>
    private static Color Lighten(Color c, double f) => Color.FromRgb(Clamp(c.R + (255 - c.R) * f), Clamp(c.G + (255 - c.G) * f), Clamp(c.B + (255 - c.B) * f));
    /// <summary>
    /// Linear blend that returns a at t 0 and b at t 1.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(Clamp(a.R + (b.R - a.R) * t), Clamp(a.G + (b.G - a.G) * t), Clamp(a.B + (b.B - a.B) * t));
}
