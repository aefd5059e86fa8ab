// Stand-in for the ViGEm client library's Xbox 360 target (Nefarius.ViGEm.Client.Targets). The pad
// keeps the values set on it and copies them into LastReport on SubmitReport; no driver gets them.
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

public interface IXbox360Controller
{
    void Connect();
    void Disconnect();
    bool AutoSubmitReport { get; set; }
    void SetButtonsFull(ushort buttons);
    void SetAxisValue(Xbox360Axis axis, short value);
    void SetSliderValue(Xbox360Slider slider, byte value);
    void SubmitReport();
}

/// <summary>One submitted pad state: the button mask, the two triggers and the four thumb axes.</summary>
public sealed record Xbox360Report(ushort Buttons, byte LeftTrigger, byte RightTrigger,
    short LeftThumbX, short LeftThumbY, short RightThumbX, short RightThumbY);

public sealed class Xbox360Controller : IXbox360Controller
{
    /// <summary>
    /// The last report any stand-in pad submitted, null before the first. Tests read it in place of
    /// the bus, which is why it is static.
    /// </summary>
    public static Xbox360Report? LastReport => _last;
    private static volatile Xbox360Report? _last;

    private bool _connected;
    private ushort _buttons;
    private byte _lt, _rt;
    private short _lx, _ly, _rx, _ry;

    public bool AutoSubmitReport { get; set; } = true;

    public void Connect() => _connected = true;
    public void Disconnect() => _connected = false;

    public void SetButtonsFull(ushort buttons) => _buttons = buttons;

    public void SetAxisValue(Xbox360Axis axis, short value)
    {
        if (axis == Xbox360Axis.LeftThumbX) _lx = value;
        else if (axis == Xbox360Axis.LeftThumbY) _ly = value;
        else if (axis == Xbox360Axis.RightThumbX) _rx = value;
        else if (axis == Xbox360Axis.RightThumbY) _ry = value;
    }

    public void SetSliderValue(Xbox360Slider slider, byte value)
    {
        if (slider == Xbox360Slider.LeftTrigger) _lt = value;
        else if (slider == Xbox360Slider.RightTrigger) _rt = value;
    }

    public void SubmitReport()
    {
        // A pad that is not plugged into the bus has nowhere to send a report.
        if (!_connected) throw new InvalidOperationException("The target is not connected.");
        _last = new Xbox360Report(_buttons, _lt, _rt, _lx, _ly, _rx, _ry);
    }
}
