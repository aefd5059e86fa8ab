using System.Windows.Controls;

namespace PelsaTo.App;

/// <summary>
/// The live level meter of a mixer row, drawn as the slider's selection range: the standard
/// slider template already paints that range along the track, so no template of our own is needed.
/// </summary>
public static class MixerSlider
{
    /// <param name="level">0..1 of the track; AudioMixerView scales it by the volume, so it stays under the thumb.</param>
    public static void SetLevel(Slider slider, double level)
    {
        slider.IsSelectionRangeEnabled = true;
        slider.SelectionStart = slider.Minimum;
        slider.SelectionEnd = slider.Minimum + Math.Clamp(level, 0, 1) * (slider.Maximum - slider.Minimum);
    }
}
