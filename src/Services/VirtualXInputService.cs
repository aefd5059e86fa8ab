using Microsoft.Win32;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// A virtual Xbox 360 pad on ViGEmBus, fed from a physical controller through a mapping profile.
/// Ticks run on the thread that called Enable: MainWindow's reader reads a WPF combo box and pumps
/// the SDL service that the UI timer also uses, without a lock.
/// </summary>
public sealed class VirtualXInputService : IDisposable
{
    // Fast enough that the pad lags the physical one by less than a frame at 120 Hz.
    private const int PeriodMs = 8;

    private readonly LoggingService _log;
    // Serializes ticks with Enable and Disable when ticks run on the timer's thread.
    private readonly object _gate = new();
    private ViGEmClient? _client;
    private IXbox360Controller? _pad;
    private Timer? _timer;
    private SynchronizationContext? _context;
    private Func<ControllerInputState?>? _reader;
    private Func<ControllerMappingProfile>? _profile;
    // 1 while a tick is posted and not yet run, so ticks never queue up behind a busy thread.
    private int _pending;
    // A failing reader or bus would otherwise log on every tick and fill the day's log.
    private bool _readFailLogged;
    private bool _sendFailLogged;

    public VirtualXInputService(LoggingService log) => _log = log;

    public bool Enabled => _pad != null;

    /// <summary>"" until an Enable fails; the UI puts it into its own sentence.</summary>
    public string UnavailableReason { get; private set; } = "";

    // Built on every read: the window reads it again on a language switch.
    public string Status =>
        Enabled ? Loc.L("仮想XInput: 有効（仮想 Xbox 360 パッド）", "Virtual XInput: on (virtual Xbox 360 pad)")
        : UnavailableReason.Length > 0 ? Loc.L("仮想XInput: 利用不可: " + UnavailableReason, "Virtual XInput: unavailable: " + UnavailableReason)
        : Loc.L("仮想XInput: オフ", "Virtual XInput: off");

    /// <summary>
    /// Only looks at the driver's service key: opening a bus client here would take the one
    /// client slot the bus allows.
    /// </summary>
    public bool IsDriverInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus");
            return key != null;
        }
        catch (Exception ex)
        {
            _log.Warn("ViGEmBus driver check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Connects the pad and starts the feed, sending the first report before returning. When
    /// already on (--vxfeed, then the user ticks the box) the pad stays and only the callbacks change.
    /// </summary>
    public bool Enable(Func<ControllerInputState?> reader, Func<ControllerMappingProfile> profile)
    {
        lock (_gate)
        {
            _reader = reader;
            _profile = profile;
            _readFailLogged = false;
            if (_pad != null)
            {
                Tick();
                return true;
            }

            ViGEmClient? client = null;
            IXbox360Controller? pad = null;
            try
            {
                client = new ViGEmClient();
                pad = client.CreateXbox360Controller();
                pad.AutoSubmitReport = false;
                pad.Connect();
            }
            catch (Exception ex)
            {
                // Usually the driver is missing or another program holds the bus.
                try { client?.Dispose(); } catch { }
                UnavailableReason = ex.Message;
                _log.Warn("Virtual XInput unavailable: " + ex.Message);
                return false;
            }
            _client = client;
            _pad = pad;
            UnavailableReason = "";
            _sendFailLogged = false;
            Tick();
            // On the UI thread this is WPF's dispatcher context; elsewhere ticks run on the timer's thread.
            _context = SynchronizationContext.Current;
            _timer = new Timer(OnTimer, null, PeriodMs, PeriodMs);
            _log.Info("Virtual XInput enabled (Xbox 360 pad).");
            return true;
        }
    }

    public void Disable()
    {
        lock (_gate)
        {
            if (_pad == null) return;
            _timer?.Dispose();
            _timer = null;
            // Leaves nothing held down in the game before the pad goes away.
            try { Send(_pad, default); } catch (Exception ex) { _log.Warn("Virtual XInput neutral report failed: " + ex.Message); }
            try { _pad.Disconnect(); } catch (Exception ex) { _log.Warn("Virtual XInput disconnect failed: " + ex.Message); }
            try { _client?.Dispose(); } catch (Exception ex) { _log.Warn("ViGEm client release failed: " + ex.Message); }
            _pad = null;
            _client = null;
            _reader = null;
            _profile = null;
            _log.Info("Virtual XInput disabled.");
        }
    }

    public void Dispose() => Disable();

    private void OnTimer(object? _)
    {
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0) return;
        var context = _context;
        if (context == null)
        {
            RunPosted(null);
            return;
        }
        try { context.Post(RunPosted, null); }
        catch { Volatile.Write(ref _pending, 0); }
    }

    private void RunPosted(object? _)
    {
        try
        {
            lock (_gate) Tick();
        }
        finally { Volatile.Write(ref _pending, 0); }
    }

    // Called under _gate. A tick after Disable finds no pad and does nothing.
    private void Tick()
    {
        if (_pad == null) return;
        Report report = default;
        try
        {
            var state = _reader?.Invoke();
            if (state is { Connected: true })
            {
                report = Map(state, _profile?.Invoke() ?? new ControllerMappingProfile());
                _readFailLogged = false;
            }
            else ReadFailed(state == null ? "no input state" : "device disconnected");
        }
        catch (Exception ex)
        {
            report = default;
            ReadFailed(ex.Message);
        }
        try
        {
            Send(_pad, report);
            _sendFailLogged = false;
        }
        catch (Exception ex)
        {
            if (!_sendFailLogged) _log.Warn("Virtual XInput report failed: " + ex.Message);
            _sendFailLogged = true;
        }
    }

    private void ReadFailed(string why)
    {
        if (!_readFailLogged) _log.Info("Virtual XInput: " + why + "; sending a neutral pad.");
        _readFailLogged = true;
    }

    private static void Send(IXbox360Controller pad, Report r)
    {
        pad.SetButtonsFull(r.Buttons);
        pad.SetAxisValue(Xbox360Axis.LeftThumbX, r.LX);
        pad.SetAxisValue(Xbox360Axis.LeftThumbY, r.LY);
        pad.SetAxisValue(Xbox360Axis.RightThumbX, r.RX);
        pad.SetAxisValue(Xbox360Axis.RightThumbY, r.RY);
        pad.SetSliderValue(Xbox360Slider.LeftTrigger, r.LT);
        pad.SetSliderValue(Xbox360Slider.RightTrigger, r.RT);
        pad.SubmitReport();
    }

    // default(Report) is the neutral pad: nothing pressed, sticks centred, triggers released.
    private record struct Report(ushort Buttons, short LX, short LY, short RX, short RY, byte LT, byte RT);

    private static readonly (string Target, ushort Bit)[] ButtonBits =
    {
        ("DPadUp", 0x0001), ("DPadDown", 0x0002), ("DPadLeft", 0x0004), ("DPadRight", 0x0008),
        ("Start", 0x0010), ("Back", 0x0020), ("LeftStickClick", 0x0040), ("RightStickClick", 0x0080),
        ("LB", 0x0100), ("RB", 0x0200), ("Guide", 0x0400),
        ("A", 0x1000), ("B", 0x2000), ("X", 0x4000), ("Y", 0x8000),
    };

    private static Report Map(ControllerInputState s, ControllerMappingProfile p)
    {
        ushort buttons = 0;
        foreach (var (target, bit) in ButtonBits)
            if (Pressed(s, Source(p, target))) buttons |= bit;

        var (lx, ly) = Stick(s, p, "LeftStickX", "LeftStickY", p.StickSettings.LeftStick);
        var (rx, ry) = Stick(s, p, "RightStickX", "RightStickY", p.StickSettings.RightStick);
        return new Report(buttons, lx, ly, rx, ry,
            Trigger(s, Source(p, "LT"), p.TriggerSettings.LT),
            Trigger(s, Source(p, "RT"), p.TriggerSettings.RT));
    }

    private static string? Source(ControllerMappingProfile p, string target) =>
        p.Mapping.TryGetValue(target, out var src) ? src : null;

    private static (short X, short Y) Stick(ControllerInputState s, ControllerMappingProfile p,
        string xTarget, string yTarget, StickSettings st)
    {
        double x = Value(s, Source(p, xTarget));
        // SDL reports down as positive, XInput up.
        double y = -Value(s, Source(p, yTarget));
        if (st.InvertX) x = -x;
        if (st.InvertY) y = -y;

        // Radial deadzone: the direction is kept and only the magnitude is rescaled. Curve has only
        // "Linear", which passes the value through.
        double m = Math.Sqrt(x * x + y * y);
        if (m <= st.Deadzone) return (0, 0);
        double span = 1 - st.Deadzone - st.OuterDeadzone;
        double nm = span > 0 ? Math.Clamp((m - st.Deadzone) / span * st.Sensitivity, 0, 1) : 1;
        return (ToShort(x / m * nm), ToShort(y / m * nm));
    }

    private static short ToShort(double v) =>
        (short)Math.Clamp(Math.Round(v * 32767), short.MinValue, short.MaxValue);

    // Read from Mapping only: Clear removes just the Mapping entry, and falling back to
    // TriggerSettings.Source would undo it.
    private static byte Trigger(ControllerInputState s, string? source, TriggerSettings ts)
    {
        var (kind, i, _) = Parse(source);
        // SDL's trigger axes rest at -1, so a full axis maps -1..1 onto 0..1. An axis the device
        // lacks leaves the trigger released rather than half pressed.
        double t = kind != 'A' ? Value(s, source) : i < s.Axes.Length ? (s.Axes[i] + 1) / 2 : 0;
        if (!string.Equals(ts.Mode, "Analog", StringComparison.OrdinalIgnoreCase))
            return t >= ts.Threshold ? (byte)255 : (byte)0;
        if (t <= ts.Deadzone) return 0;
        t = (t - ts.Deadzone) / (1 - ts.Deadzone);
        return (byte)Math.Clamp(Math.Round(t * 255), 0, 255);
    }

    // Stick value: the axis itself, or 1/0 for a button or hat.
    private static double Value(ControllerInputState s, string? source)
    {
        var (kind, i, _) = Parse(source);
        if (kind == 'A') return i < s.Axes.Length ? s.Axes[i] : 0;
        return Pressed(s, source) ? 1 : 0;
    }

    private static bool Pressed(ControllerInputState s, string? source)
    {
        var (kind, i, dir) = Parse(source);
        return kind switch
        {
            'B' => i < s.Buttons.Length && s.Buttons[i],
            // > 0.5 rather than |v|: a trigger axis resting at -1 would otherwise hold the button.
            'A' => i < s.Axes.Length && s.Axes[i] > 0.5,
            'H' => i < s.Switches.Length && HatPressed(s.Switches[i], dir),
            _ => false,
        };
    }

    // A diagonal also presses both of its directions: UpRight holds Up and Right.
    private static bool HatPressed(string? current, string dir)
    {
        if (current == null || dir == "Center") return false;
        if (current == dir) return true;
        return current is "UpRight" or "UpLeft" or "DownRight" or "DownLeft"
            && dir is "Up" or "Down" or "Left" or "Right"
            && (current.StartsWith(dir, StringComparison.Ordinal) || current.EndsWith(dir, StringComparison.Ordinal));
    }

    private static readonly string[] HatDirs =
        { "Up", "Down", "Left", "Right", "UpRight", "UpLeft", "DownRight", "DownLeft", "Center" };

    // The source texts DetectChange and Sdl2ControllerService write: Button{n}, Axis{n},
    // Hat{i}{Dir}. Anything else is unmapped ('\0').
    private static (char Kind, int Index, string Dir) Parse(string? source)
    {
        if (string.IsNullOrEmpty(source)) return ('\0', 0, "");
        if (source.StartsWith("Button", StringComparison.Ordinal) && Index(source.AsSpan(6), out int b))
            return ('B', b, "");
        if (source.StartsWith("Axis", StringComparison.Ordinal) && Index(source.AsSpan(4), out int a))
            return ('A', a, "");
        if (source.StartsWith("Hat", StringComparison.Ordinal))
        {
            int end = 3;
            while (end < source.Length && char.IsAsciiDigit(source[end])) end++;
            string dir = source[end..];
            if (Index(source.AsSpan(3, end - 3), out int h) && HatDirs.Contains(dir))
                return ('H', h, dir);
        }
        return ('\0', 0, "");
    }

    private static bool Index(ReadOnlySpan<char> digits, out int n) =>
        int.TryParse(digits, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out n);
}
