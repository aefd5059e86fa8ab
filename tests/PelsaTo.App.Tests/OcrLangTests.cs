/*
 * Checks OcrLang.Name: English mode gives the culture's English name for a valid tag, and
 * otherwise the display text is returned.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

public class OcrLangTests
{
    [Theory]
    [InlineData("ja-JP", "日本語", true, "Japanese (Japan)")]
    [InlineData("ja-JP", "日本語", false, "日本語")]
    [InlineData("!!bad", "X", true, "X")]
    public void Name(string tag, string display, bool en, string expected)
        => Assert.Equal(expected, new OcrLang(tag, display).Name(en));
}
