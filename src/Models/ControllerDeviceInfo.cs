/*
 * Describes one detected controller, using placeholder strings for values that are unknown, and
 * renders it as a readable multi-line summary. ControllerInputState carries one snapshot of
 * buttons, axes and switches as arrays that start out empty rather than null.
 */
using System;

namespace PelsaTo.App.Models;

public sealed class ControllerDeviceInfo
{
    public string Name { get; set; } = "Unknown";
    public string Connection { get; set; } = "Unknown";
    public string VendorId { get; set; } = "N/A";
    public string ProductId { get; set; } = "N/A";
    public string DeviceInstanceId { get; set; } = "N/A";
    public string InputType { get; set; } = "HID";
    public int ButtonCount { get; set; }
    public int AxisCount { get; set; }
    public int SwitchCount { get; set; }
    /// <summary>
    /// Derived from SwitchCount: 0 gives "No", and 1 or more gives "Yes".
    /// </summary>
    public string DPad => SwitchCount > 0 ? "Yes" : "No";
    public bool Connected { get; set; } = true;
    public string AssignedProfile { get; set; } = "N/A";

    /// <summary>
    /// Calls ToDisplay on every read, so it always reflects the current property values.
    /// </summary>
    public string Display => ToDisplay();
    /// <summary>
    /// Produces eight lines joined with the platform newline, with VID and PID sharing one line and
    /// buttons, axes and D-pad sharing another.
    /// </summary>
    public string ToDisplay() =>
        string.Join(Environment.NewLine,
            $"Name: {Name}",
            $"Connection: {Connection}",
            $"VID: {VendorId}    PID: {ProductId}",
            $"Input Type: {InputType}",
            $"Buttons: {ButtonCount}    Axes: {AxisCount}    D-Pad: {DPad}",
            $"Device Instance ID: {DeviceInstanceId}",
            $"Profile: {AssignedProfile}",
            $"Connected: {(Connected ? "Yes" : "No")}");
}

public sealed class ControllerInputState
{
    /// <summary>
    /// The empty-array defaults let readers take Length without a null check when no state has been
    /// filled in.
    /// </summary>
    public bool[] Buttons { get; set; } = Array.Empty<bool>();
    public double[] Axes { get; set; } = Array.Empty<double>();
    public string[] Switches { get; set; } = Array.Empty<string>();
    public bool Connected { get; set; }
}
