/*
 * Recording options: output folder, JPEG frame rate and quality, audio capture, start/stop sound,
 * and the indicator's look and position.
 */
namespace PelsaTo.App.Models;

public sealed class RecordSettings
{
    /// <summary>
    /// The %UserProfile% token is stored unexpanded.
    /// </summary>
    public string SaveDirectory { get; set; } = @"%UserProfile%\Videos\PELSATO";
    public int Fps { get; set; } = 12;              // JPEG フレームごと取得レート
    /// <summary>
    /// Defaults to 80.
    /// </summary>
    public int JpegQuality { get; set; } = 80;
    public bool CaptureAudio { get; set; } = true;
    public string SoundTheme { get; set; } = "Pop"; // Pop / Digital / Soft
    public int SoundVolume { get; set; } = 70;      // 0-100
    public bool ShowIndicator { get; set; } = true;
    public string IndicatorColor { get; set; } = "Red"; // Red / Orange / Green / White
    /// <summary>
    /// Defaults to 0.85.
    /// </summary>
    public double IndicatorOpacity { get; set; } = 0.85;
    public double IndicatorScale { get; set; } = 1.0;   // インジケーターの大きさ
    public string IndicatorPosition { get; set; } = "TopRight"; // TopLeft/TopRight/CenterTop/BottomLeft/BottomRight
    public bool ShowRegionFrame { get; set; } = true;   // エリア録画中の範囲枠・項目名
}
