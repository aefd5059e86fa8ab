/*
 * Merges OCR lines, taken in the order given, into paragraph-like blocks. Each line either
 * continues the current block or starts a new one. Each finished block gets the union of its
 * lines' boxes and their joined text, and a LineCount of 1 means the block is a single untouched
 * line.
 */
namespace PelsaTo.App.Services;

public readonly record struct LineBlock(string Text, double X, double Y, double Width, double Height, int LineCount);

public static class LineGrouping
{
    private const int MaxLinesPerBlock = 8;
    private const int MaxCharsPerBlock = 400;
    private const double GapFactor = 0.9;
    private const double FillTolerance = 0.12;
    private const double AlignTolerance = 0.12;
    private const double ContinuationAspect = 6.0;

    /// <summary>
    /// Empty input gives an empty list. Otherwise every line lands in exactly one block, and block
    /// order follows input order.
    /// </summary>
    public static List<LineBlock> Group(IReadOnlyList<OcrLine> lines)
    {
        var blocks = new List<LineBlock>();
        if (lines.Count == 0) return blocks;

        var cur = new List<OcrLine> { lines[0] };
        for (int i = 1; i < lines.Count; i++)
        {
            if (Continues(cur, lines[i]))
            {
                cur.Add(lines[i]);
            }
            else
            {
                blocks.Add(Build(cur));
                cur.Clear();
                cur.Add(lines[i]);
            }
        }
        blocks.Add(Build(cur));
        return blocks;
    }

    /// <summary>
    /// The cheaper checks run first, and any failed check starts a new block. Example: with prev 20
    /// high, prev must be at least 120 wide, and the gap to next must lie between -10 and 18.
    /// </summary>
    private static bool Continues(List<OcrLine> cur, OcrLine next)
    {
        if (cur.Count >= MaxLinesPerBlock) return false;

        var prev = cur[cur.Count - 1];

        if (prev.Height <= 0 || next.Height <= 0) return false;

        if (EndsSentence(prev.Text)) return false;

        if (prev.Width < ContinuationAspect * prev.Height) return false;

        // An all-caps line, such as a heading, isn't merged with a following line that has
        // lowercase letters.
        if (IsCapsLabel(prev.Text) && HasLower(next.Text)) return false; 

        int total = 0;
        foreach (var l in cur) total += l.Text.Length;
        if (total + next.Text.Length > MaxCharsPerBlock) return false;

        double gap = next.Y - (prev.Y + prev.Height);
        if (gap < -prev.Height * 0.5 || gap > GapFactor * prev.Height) return false;

        double overlap = Math.Min(prev.X + prev.Width, next.X + next.Width) - Math.Max(prev.X, next.X);
        if (overlap <= 0.40 * Math.Min(prev.Width, next.Width)) return false;

        // Example: if the block spans x 100 to 500, fillWidth is 400. Prev must then end at 452 or
        // beyond, which rules out a short final line, and next must start within 48 of x 100.
        double left = cur.Min(l => l.X);
        double right = Math.Max(cur.Max(l => l.X + l.Width), next.X + next.Width);
        double fillWidth = right - Math.Min(left, next.X);
        if (fillWidth <= 0) return false;

        if (prev.X + prev.Width < right - FillTolerance * fillWidth) return false;

        return Math.Abs(next.X - left) <= AlignTolerance * fillWidth;
    }

    private static LineBlock Build(List<OcrLine> block)
    {
        double left = block.Min(l => l.X);
        double top = block.Min(l => l.Y);
        double right = block.Max(l => l.X + l.Width);
        double bottom = block.Max(l => l.Y + l.Height);

        if (block.Count == 1)
            return new LineBlock(block[0].Text, left, top, right - left, bottom - top, 1);

        var text = block[0].Text;
        for (int i = 1; i < block.Count; i++)
            text = Join(text, block[i].Text);

        return new LineBlock(text, left, top, right - left, bottom - top, block.Count);
    }

    private static bool EndsSentence(string s)
    {
        string t = s.TrimEnd();
        int i = t.Length - 1;
        while (i >= 0 && "\"'’”)）]】〕}』」>»".IndexOf(t[i]) >= 0) i--;
        if (i < 0) return true; 
        return ".!?。！？．…‥".IndexOf(t[i]) >= 0;
    }

    private static bool IsCapsLabel(string s)
    {
        bool hasUpper = false;
        foreach (char c in s)
        {
            if (char.IsLower(c)) return false;    
            if (char.IsUpper(c)) hasUpper = true;
        }
        return hasUpper;  
    }

    private static bool HasLower(string s)
    {
        foreach (char c in s)
            if (char.IsLower(c)) return true;
        return false;
    }

    /// <summary>
    /// A trailing hyphen followed by a lowercase start is dropped to rejoin a split word, so
    /// "inter-" + "national" gives "international". Characters in the NoSpaceScript ranges are
    /// joined without a space, and anything else gets one space.
    /// </summary>
    private static string Join(string a, string b)
    {
        a = a.TrimEnd();
        b = b.TrimStart();
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;

        if (a[a.Length - 1] == '-' && char.IsLower(b[0]))
            return a[..^1] + b;          

        if (NoSpaceScript(a[a.Length - 1]) || NoSpaceScript(b[0]))
            return a + b;                

        return a + " " + b;              
    }

    private static bool NoSpaceScript(char c)
        => (c >= 0x3000 && c <= 0x30FF)   
        || (c >= 0x3400 && c <= 0x4DBF)   
        || (c >= 0x4E00 && c <= 0x9FFF)   
        || (c >= 0xF900 && c <= 0xFAFF)   
        || (c >= 0xFF00 && c <= 0xFF60)   
        || (c >= 0xFFE0 && c <= 0xFFE6);  
}
