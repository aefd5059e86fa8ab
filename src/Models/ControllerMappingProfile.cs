/*
 * A saved controller mapping profile: the device it belongs to, the virtual controller type it
 * emulates, a string-to-string mapping table, and per-stick and per-trigger tuning. VirtualTargets
 * lists the 21 virtual inputs: nine buttons, two stick clicks, four D-pad directions, four stick
 * axes and the two triggers.
 */
using System.Collections.Generic;

namespace PelsaTo.App.Models;

public sealed class ControllerMappingProfile
{
    public string ProfileName { get; set; } = "New Profile";
    /// <summary>
    /// Identity fields default to empty strings, except ConnectionType, which defaults to
    /// "Unknown".
    /// </summary>
    public ProfileDeviceIdentity DeviceIdentity { get; set; } = new();
    public ProfileTarget Target { get; set; } = new();
    /// <summary>
    /// Both keys and values are plain strings, and there is no validation here against
    /// VirtualTargets.
    /// </summary>
    public Dictionary<string, string> Mapping { get; set; } = new();
    public StickPairSettings StickSettings { get; set; } = new();
    public TriggerPairSettings TriggerSettings { get; set; } = new();

    /// <summary>
    /// Axis and trigger names (LeftStickX through RT) come after the digital inputs.
    /// </summary>
    public static readonly string[] VirtualTargets =
    {
        "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "Guide",
        "LeftStickClick", "RightStickClick",
        "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
        "LeftStickX", "LeftStickY", "RightStickX", "RightStickY", "LT", "RT"
    };
}

public sealed class ProfileDeviceIdentity
{
    public string VendorId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ConnectionType { get; set; } = "Unknown";
    public string DeviceInstanceId { get; set; } = "";
}

public sealed class ProfileTarget
{
    /// <summary>
    /// Defaults to "XInputXbox360".
    /// </summary>
    public string VirtualControllerType { get; set; } = "XInputXbox360";
}

public sealed class StickPairSettings
{
    public StickSettings LeftStick { get; set; } = new();
    public StickSettings RightStick { get; set; } = new();
}

public sealed class StickSettings
{
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    /// <summary>
    /// Defaults: inner deadzone 0.10, outer deadzone 0, sensitivity 1.0 and a "Linear" curve.
    /// </summary>
    public double Deadzone { get; set; } = 0.10;
    public double OuterDeadzone { get; set; }
    public double Sensitivity { get; set; } = 1.0;
    public string Curve { get; set; } = "Linear";
}

public sealed class TriggerPairSettings
{
    public TriggerSettings LT { get; set; } = new();
    public TriggerSettings RT { get; set; } = new();
}

public sealed class TriggerSettings
{
    public string Source { get; set; } = "";
    public string Mode { get; set; } = "Analog";
    /// <summary>
    /// Trigger defaults: "Analog" mode, deadzone 0.05 and threshold 0.5.
    /// </summary>
    public double Deadzone { get; set; } = 0.05;
    public double Threshold { get; set; } = 0.5;
}
