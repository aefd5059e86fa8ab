/*
 * Switches for the controller feature, automatic device detection and automatic profile
 * application.
 */
namespace PelsaTo.App.Models;

public sealed class ControllerSettings
{
    public bool Enabled { get; set; } = true;
    public bool AutoDetect { get; set; } = true;
    public bool AutoApplyProfile { get; set; }
}
