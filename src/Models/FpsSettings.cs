/*
 * Switches for the FPS display and for showing a reason when FPS is unavailable.
 */
namespace PelsaTo.App.Models;

public sealed class FpsSettings
{
    public bool Enabled { get; set; } = true;
    public bool ShowReasonWhenUnavailable { get; set; } = true;
}
