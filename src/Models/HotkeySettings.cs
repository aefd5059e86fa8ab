/*
 * Stores the 17 hotkey chords as plain "Ctrl+Shift+key" strings, each bound to a different key by
 * default, plus a priority flag.
 */
namespace PelsaTo.App.Models;

public sealed class HotkeySettings
{
    public string OpenSettings { get; set; } = "Ctrl+Shift+V";
    public string ToggleOverlay { get; set; } = "Ctrl+Shift+O";
    public string ToggleEditMode { get; set; } = "Ctrl+Shift+E";
    public string Screenshot { get; set; } = "Ctrl+Shift+S";
    public string AreaCapture { get; set; } = "Ctrl+Shift+A";
    public string WindowCapture { get; set; } = "Ctrl+Shift+W";
    public string ToggleTranslate { get; set; } = "Ctrl+Shift+T";
    public string QuickTranslate { get; set; } = "Ctrl+Shift+Q";
    public string ChatTranslate { get; set; } = "Ctrl+Shift+G";
    public string ChatTranslateReplace { get; set; } = "Ctrl+Shift+H";
    public string OpenAudioMixer { get; set; } = "Ctrl+Shift+M";
    public string ToggleMicMute { get; set; } = "Ctrl+Shift+F2";
    public string ToggleSpeakerMute { get; set; } = "Ctrl+Shift+F3";
    public string RecordFull { get; set; } = "Ctrl+Shift+F5";
    /// <summary>
    /// F5, F6 and F8 go to recording, while F7 sits between them for the video editor.
    /// </summary>
    public string RecordRegion { get; set; } = "Ctrl+Shift+F6";
    public string RecordWindow { get; set; } = "Ctrl+Shift+F8";
    public string OpenVideoEditor { get; set; } = "Ctrl+Shift+F7";
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool HighestPriority { get; set; } = true;
}
