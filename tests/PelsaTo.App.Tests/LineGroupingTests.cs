/*
 * Tests LineGrouping.Group, which merges OCR lines into blocks when both geometry and text allow
 * it. Wrapped lines join with a space, Japanese lines join with none, and a hyphenated break
 * closes up. Headings and finished sentences stay apart.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

public class LineGroupingTests
{
    private static OcrLine Line(string text, double y, double x = 100, double w = 600, double h = 20) => new(text, x, y, w, h);

    [Fact]
    public void WrappedLinesBecomeOneBlock()
    {
        var blocks = LineGrouping.Group(new[]
        {
            Line("The quick brown fox jumps over", 100),
            Line("the lazy dog", 124, w: 560),
        });
        // The block spans y 100 to 144 (the second line's top at 124 plus its height of 20),
        // giving a height of 44 and the wider first line's width.
        Assert.Equal(new LineBlock("The quick brown fox jumps over the lazy dog", 100, 100, 600, 44, 2), Assert.Single(blocks));
    }

    [Theory]
    [InlineData("SETTINGS", "Volume level", null)]
    [InlineData("inter-", "national travel", "international travel")]
    [InlineData("日本語の文章で", "続きます", "日本語の文章で続きます")]
    [InlineData("First sentence.", "second", null)]
    [InlineData("最初の文。", "次の文", null)]
    public void TextRules(string first, string second, string? joined)
    {
        var blocks = LineGrouping.Group(new[] { Line(first, 100), Line(second, 124, w: 560) });
        if (joined is null) Assert.Equal(2, blocks.Count);
        else Assert.Equal(joined, Assert.Single(blocks).Text);
    }

    /// <summary>
    /// The gap is the second line's top minus the first line's bottom: at y 138 it is 18, exactly
    /// 0.9 × 20, and the lines still join.
    /// </summary>
    [Theory]
    [InlineData(600, 20, 100, 138, 560, 1)]
    [InlineData(600, 20, 100, 139, 560, 2)] // gap 19 > 0.9 × 20
    [InlineData(600, 0, 100, 124, 560, 2)]  // no height
    [InlineData(100, 20, 100, 124, 560, 2)] // first line shorter than 6 × its height
    [InlineData(600, 20, 180, 124, 560, 2)] // left edge off the block's
    public void GeometryRules(double w1, double h, double x2, double y2, double w2, int count)
    {
        var blocks = LineGrouping.Group(new[]
        {
            Line("alpha beta gamma", 100, w: w1, h: h),
            Line("delta epsilon", y2, x: x2, w: w2, h: h),
        });
        Assert.Equal(count, blocks.Count);
    }

    [Fact]
    public void BlockLimits()
    {
        var nine = Enumerable.Range(0, 9).Select(i => Line("and so it goes on", 100 + 24 * i)).ToList();
        // Nine stacked lines split into 8 and 1, so a block holds at most eight lines.
        Assert.Equal(new[] { 8, 1 }, LineGrouping.Group(nine).Select(b => b.LineCount));

        var longLines = new[] { Line(new string('a', 250), 100), Line(new string('b', 250), 124) };
        // The geometry is the same as a pair that joins, so only their 500 characters of text keep
        // them in two blocks.
        Assert.Equal(2, LineGrouping.Group(longLines).Count);

        Assert.Empty(LineGrouping.Group(Array.Empty<OcrLine>()));
    }
}
