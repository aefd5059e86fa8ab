namespace PelsaTo.App.Services;

/// <summary>
/// The OCR enhancement knobs, exposed as settings. Default is the shipped
/// configuration: scale 0, enhancement and automatic language on, thorough off.
/// </summary>
public readonly record struct OcrTuning(int Scale, bool Enhance, bool AutoLanguage, bool Thorough)
{
    /// <summary>
    /// Arguments are positional: Scale, Enhance, AutoLanguage, Thorough; reordering the record
    /// changes these.
    /// </summary>
    public static readonly OcrTuning Default = new(0, true, true, false);
}
