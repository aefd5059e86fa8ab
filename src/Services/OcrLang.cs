using System.Globalization;

namespace PelsaTo.App.Services;

/// <summary>One installed OCR language. Recognizers speak CULTURE tags; with English
/// names requested the UI shows the culture's English name, falling back to the
/// display name when the tag is not a known culture.</summary>
public readonly record struct OcrLang(string Tag, string Display)
{
    public string Name(bool en)
    {
        if (!en) return Display;
        // An unknown tag throws CultureNotFoundException, so the stored display name is returned
        // instead.
        try { return CultureInfo.GetCultureInfo(Tag).EnglishName; }
        catch (CultureNotFoundException) { return Display; }
    }
}
