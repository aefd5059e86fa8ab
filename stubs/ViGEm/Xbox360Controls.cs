// Stand-in for the ViGEm client library's Xbox 360 axis and slider names
// (Nefarius.ViGEm.Client.Targets.Xbox360). Each name is one shared instance, compared by reference.
namespace Nefarius.ViGEm.Client.Targets.Xbox360;

public sealed class Xbox360Axis
{
    private Xbox360Axis() { }
    public static Xbox360Axis LeftThumbX { get; } = new();
    public static Xbox360Axis LeftThumbY { get; } = new();
    public static Xbox360Axis RightThumbX { get; } = new();
    public static Xbox360Axis RightThumbY { get; } = new();
}

public sealed class Xbox360Slider
{
    private Xbox360Slider() { }
    public static Xbox360Slider LeftTrigger { get; } = new();
    public static Xbox360Slider RightTrigger { get; } = new();
}
