/*
 * Drives VirtualXInputService with a fake input state and a mapping profile, then reads
 * Xbox360Controller.LastReport, the last report sent to the virtual pad. Enable takes one reader
 * for the state and one for the profile. The report follows the Button, Axis and Hat mappings,
 * stick inversion, the deadzone and the trigger mode. A state reader that returns null or throws
 * gives a neutral report, and Disable also leaves the pad neutral.
 */
using Nefarius.ViGEm.Client.Targets;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

// One class: the stand-in pad's last report is static.
[Collection("AppState")]
public sealed class VirtualXInputServiceTests
{
    /// <summary>
    /// An all-zero report: no buttons, centred sticks, released triggers.
    /// </summary>
    private static readonly Xbox360Report Neutral = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Switches holds one hat position, UpRight, for Hat0; Buttons and Axes are indexed from zero,
    /// so Button1 is the second flag.
    /// </summary>
    private static ControllerInputState State(double[] axes, params bool[] buttons) =>
        new() { Connected = true, Buttons = buttons, Axes = axes, Switches = new[] { "UpRight" } };

    private static ControllerMappingProfile Profile(params (string Target, string Source)[] map)
    {
        var p = new ControllerMappingProfile();
        foreach (var (t, s) in map) p.Mapping[t] = s;
        return p;
    }

    [Fact]
    public void Enable_SendsTheMappedReport()
    {
        using var vx = new VirtualXInputService(new LoggingService());
        var state = State(new[] { 1, 0, 0, -1, 1, -1.0 }, false, true);
        var profile = Profile(("A", "Button1"), ("LeftStickX", "Axis0"), ("RightStickY", "Axis3"),
            ("LT", "Axis4"), ("RT", "Axis5"), ("DPadUp", "Hat0Up"), ("DPadRight", "Hat0Right"));

        Assert.True(vx.Enable(() => state, () => profile));
        Assert.True(vx.Enabled);
        var r = Xbox360Controller.LastReport;
        Assert.NotNull(r);
        // 0x1009 is A 0x1000 (Button1 is true) plus DPadUp 0x0001 and DPadRight 0x0008, both from
        // the UpRight hat.
        Assert.Equal(0x1009, r.Buttons);
        // Axis0 = 1 gives full scale, 32767. Axis3 = -1 on RightStickY also gives 32767, so Y
        // comes out sign-flipped by default.
        Assert.Equal(32767, r.LeftThumbX);
        Assert.Equal(32767, r.RightThumbY);
        // Axis4 = 1 gives 255 and Axis5 = -1 gives 0: a trigger's range of -1..1 is rescaled as t
        // = (a + 1) / 2.
        Assert.Equal(255, r.LeftTrigger);
        Assert.Equal(0, r.RightTrigger);
    }

    // Re-entry keeps the pad and follows the new reader; one that cannot read gives a neutral pad.
    [Theory]
    [InlineData("null")]
    [InlineData("throws")]
    public void EnableAgain_WithAReaderThatCannotRead_SendsNeutral(string mode)
    {
        using var vx = new VirtualXInputService(new LoggingService());
        var profile = Profile(("A", "Button0"));
        Assert.True(vx.Enable(() => State(Array.Empty<double>(), true), () => profile));
        Assert.Equal(0x1000, Xbox360Controller.LastReport!.Buttons);

        Func<ControllerInputState?> reader = mode switch
        {
            "null" => () => null,
            _ => () => throw new InvalidOperationException("read failed"),
        };
        Assert.True(vx.Enable(reader, () => profile));
        Assert.True(vx.Enabled);
        Assert.Equal(Neutral, Xbox360Controller.LastReport);
    }

    [Theory]
    [InlineData("LeftStickY", "Axis1", -1.0, "Analog", -32767)] // SDL's up, flipped back by InvertY
    [InlineData("LeftStickX", "Axis0", 0.05, "Analog", 0)]      // inside the 0.10 deadzone
    [InlineData("LT", "Axis4", -0.2, "Digital", 0)]             // t 0.4 below the 0.5 threshold
    [InlineData("LT", "Axis4", 0.2, "Digital", 255)]            // t 0.6
    [InlineData("LT", null, 1.0, "Analog", 0)]                  // cleared: TriggerSettings.Source is not used
    public void Rules(string target, string? source, double axis, string ltMode, int expected)
    {
        using var vx = new VirtualXInputService(new LoggingService());
        var profile = source == null ? Profile() : Profile((target, source));
        profile.StickSettings.LeftStick.InvertY = true;
        profile.TriggerSettings.LT.Mode = ltMode;
        profile.TriggerSettings.LT.Source = "Axis4";
        // Every axis gets the same value, so only the mapping decides which one is read.
        var axes = Enumerable.Repeat(axis, 6).ToArray();

        Assert.True(vx.Enable(() => State(axes), () => profile));
        var r = Xbox360Controller.LastReport!;
        Assert.Equal(expected, target switch
        {
            "LeftStickY" => r.LeftThumbY,
            "LeftStickX" => r.LeftThumbX,
            _ => r.LeftTrigger,
        });
    }

    [Fact]
    public void Disable_TurnsOffAndLeavesANeutralPad()
    {
        // There is no using here, because Dispose is called explicitly after the checks on
        // Disable.
        var vx = new VirtualXInputService(new LoggingService());
        var profile = Profile(("A", "Button0"));
        Assert.True(vx.Enable(() => State(Array.Empty<double>(), true), () => profile));

        vx.Disable();
        Assert.False(vx.Enabled);
        // Disable replaces the pressed-A report with a neutral one.
        Assert.Equal(Neutral, Xbox360Controller.LastReport);
        vx.Dispose();
    }
}
