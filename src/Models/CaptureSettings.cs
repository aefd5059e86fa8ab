/*
 * Screenshot options: where files go, which format to use, and whether to preview, copy or skip
 * saving.
 */
namespace PelsaTo.App.Models;

public sealed class CaptureSettings
{
    /// <summary>
    /// The %UserProfile% token is stored as-is and is not expanded here.
    /// </summary>
    public string SaveDirectory { get; set; } = @"%UserProfile%\Pictures\PELSATO\Screenshots";
    public string Format { get; set; } = "png";
    public bool ShowPreview { get; set; } = true;
    public bool CopyToClipboard { get; set; }
    public bool DoNotSave { get; set; }
    public bool AllowDuplicatePreview { get; set; }
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool ExcludeOverlaysFromCapture { get; set; } = true;
}
