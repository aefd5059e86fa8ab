/*
 * Wraps SDL2's joystick and game-controller subsystems to list attached devices, read their raw
 * buttons, axes and hats, and build a default mapping profile from SDL's controller mappings.
 * Start must succeed first; until then the other methods return early or an empty or disconnected
 * result. Pump is meant to be called repeatedly: it advances SDL's event and joystick state and,
 * when the joystick count changes, re-enumerates through RefreshDevices and raises DevicesChanged.
 * RefreshDevices fills _handles and _devices in the same order, so one index selects the same
 * device in GetDevices, ReadByIndex and BuildDefaultProfile. Dispose closes the open joysticks and
 * shuts SDL down.
 */
using PelsaTo.App.Models;
using LightSdl = SDL2.SDL;

namespace PelsaTo.App.Services;

// SDL2 backend — pure input acquisition (GameController + Joystick).
public sealed class Sdl2ControllerService : IDisposable
{
    private readonly LoggingService _log;
    private bool _initialized;
    /// <summary>
    /// Joystick count seen at the last enumeration. It starts at -1, which no real count equals,
    /// and Pump compares the live count against it to detect plugging and unplugging.
    /// </summary>
    private int _lastCount = -1;
    /// <summary>
    /// Open joystick handles, one per SDL device index. An entry may be IntPtr.Zero when opening
    /// failed, and MapDevice and ReadByIndex check for that.
    /// </summary>
    private readonly List<IntPtr> _handles = [];
    /// <summary>
    /// RefreshDevices replaces this list rather than editing it, and GetDevices hands out the same
    /// instance.
    /// </summary>
    private List<ControllerDeviceInfo> _devices = [];

    public Sdl2ControllerService(LoggingService log) => _log = log;

    public event Action? DevicesChanged;
    public bool Available => _initialized;

    // Loads SDL2 through the managed Sayers.SDL2.Core wrapper and the native SDL2.dll.
    // Tolerant: if the native SDL2 is missing the failure is logged here and the
    // service stays unavailable without crashing.
    public void Start()
    {
        try
        {
            // Hints only take effect when set before SDL_Init. The first lets joystick events
            // arrive while the window lacks focus, and the second enables SDL's HIDAPI drivers.
            LightSdl.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            LightSdl.SDL_SetHint("SDL_JOYSTICK_HIDAPI", "1");
            // SDL_Init returns 0 on success; any other value leaves _initialized false, so every
            // later call stays a no-op.
            if (LightSdl.SDL_Init(LightSdl.SDL_INIT_GAMECONTROLLER | LightSdl.SDL_INIT_JOYSTICK) != 0)
            {
                _log.Error("SDL_Init failed: " + LightSdl.SDL_GetError());
                return;
            }
            _initialized = true;
            // The first enumeration also seeds _lastCount, so the next Pump raises DevicesChanged
            // only if the count has really changed.
            RefreshDevices();
            _log.Info("SDL2 controller backend initialized.");
        }
        catch (Exception ex)
        {
            _log.Error("SDL2 init failed (native SDL2.dll present?).", ex);
        }
    }

    public void Pump()
    {
        if (!_initialized) return;
        try
        {
            // Pumping events processes device add and remove, and SDL_JoystickUpdate refreshes the
            // polled state that ReadByIndex reads afterwards.
            LightSdl.SDL_PumpEvents();
            LightSdl.SDL_JoystickUpdate();
            // Only a change in the count triggers a refresh, and listeners are notified after the
            // new list is in place.
            if (LightSdl.SDL_NumJoysticks() != _lastCount)
            {
                RefreshDevices();
                DevicesChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("SDL pump failed: " + ex.Message);
        }
    }

    public List<ControllerDeviceInfo> GetDevices() => _devices;

    public void RefreshDevices()
    {
        if (!_initialized) return;
        // Indices can shift after a hotplug, so every old handle is closed and all devices are
        // reopened instead of keeping handles by position.
        CloseHandles();
        var list = new List<ControllerDeviceInfo>();
        try
        {
            int n = LightSdl.SDL_NumJoysticks();
            _lastCount = n;
            for (int i = 0; i < n; i++)
            {
                IntPtr h = LightSdl.SDL_JoystickOpen(i);
                // The handle is stored even when zero, so positions in _handles stay aligned with
                // SDL indices and with the device list.
                _handles.Add(h);
                list.Add(MapDevice(i, h));
            }
        }
        catch (Exception ex)
        {
            _log.Warn("SDL enumerate failed: " + ex.Message);
        }
        // If enumeration throws partway, the devices mapped so far become the list.
        _devices = list;
    }

    private ControllerDeviceInfo MapDevice(int index, IntPtr h)
    {
        var d = new ControllerDeviceInfo { Connected = true };
        try
        {
            // Game controllers take their name from SDL's mapping database; other devices use the
            // raw joystick name, and "Unknown" covers a null result.
            bool isGc = LightSdl.SDL_IsGameController(index) == LightSdl.SDL_bool.SDL_TRUE;
            d.Name = (isGc ? LightSdl.SDL_GameControllerNameForIndex(index) : LightSdl.SDL_JoystickNameForIndex(index)) ?? "Unknown";
            d.InputType = isGc ? "SDL GameController" : "SDL Joystick (HID)";
            // Without an open handle only the name and input type are filled in.
            if (h != IntPtr.Zero)
            {
                d.ButtonCount = LightSdl.SDL_JoystickNumButtons(h);
                d.AxisCount = LightSdl.SDL_JoystickNumAxes(h);
                d.SwitchCount = LightSdl.SDL_JoystickNumHats(h);
                ushort v = LightSdl.SDL_JoystickGetVendor(h);
                ushort p = LightSdl.SDL_JoystickGetProduct(h);
                // A zero ID leaves the field unset; otherwise it is formatted as four uppercase
                // hex digits, for example 255 becomes "00FF".
                if (v != 0) d.VendorId = v.ToString("X4");
                if (p != 0) d.ProductId = p.ToString("X4");
                d.DeviceInstanceId = GuidString(h, index);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"SDL map device {index} failed: {ex.Message}");
        }
        return d;
    }

    private static string GuidString(IntPtr h, int index)
    {
        try
        {
            Guid g = LightSdl.SDL_JoystickGetGUID(h);
            // Room for 32 characters plus the terminating NUL, which the TrimEnd below strips
            // along with any padding.
            var buf = new byte[33];
            LightSdl.SDL_JoystickGetGUIDString(g, buf, buf.Length);
            string s = System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0', ' ');
            // An empty string or a failure falls back to "SDL:" plus the index, so the ID is never
            // empty.
            return string.IsNullOrWhiteSpace(s) ? $"SDL:{index}" : "SDL:" + s;
        }
        catch { return $"SDL:{index}"; }
    }

    public ControllerInputState ReadByIndex(int index)
    {
        // Before Start, or with an out-of-range index, the method returns a disconnected state
        // instead of throwing.
        if (!_initialized || index < 0 || index >= _handles.Count)
            return new ControllerInputState { Connected = false };
        IntPtr h = _handles[index];
        // A handle can outlive an unplug until the next refresh, so attachment is checked on each
        // read.
        if (h == IntPtr.Zero || LightSdl.SDL_JoystickGetAttached(h) == LightSdl.SDL_bool.SDL_FALSE)
            return new ControllerInputState { Connected = false };
        try
        {
            int nB = LightSdl.SDL_JoystickNumButtons(h);
            int nA = LightSdl.SDL_JoystickNumAxes(h);
            int nH = LightSdl.SDL_JoystickNumHats(h);
            var buttons = new bool[nB];
            for (int i = 0; i < nB; i++) buttons[i] = LightSdl.SDL_JoystickGetButton(h, i) == 1;
            var axes = new double[nA];
            // SDL axis values span -32768 to 32767. Each is divided by 32767 and rounded to two
            // decimals, for example 16384 gives 0.50 and -32768 gives -1.00.
            for (int i = 0; i < nA; i++) axes[i] = Math.Round(LightSdl.SDL_JoystickGetAxis(h, i) / 32767.0, 2);
            var hats = new string[nH];
            for (int i = 0; i < nH; i++) hats[i] = HatToText(LightSdl.SDL_JoystickGetHat(h, i));
            return new ControllerInputState { Connected = true, Buttons = buttons, Axes = axes, Switches = hats };
        }
        catch (Exception ex)
        {
            _log.Warn($"SDL read {index} failed: {ex.Message}");
            return new ControllerInputState { Connected = false };
        }
    }

    // Only when the device has a SDL GameController mapping; pure HID joysticks
    // have no such mapping string → returns null. The mapping is translated into
    // the profile's own mapping targets/sources.
    public ControllerMappingProfile? BuildDefaultProfile(int index)
    {
        // The index is checked against _devices because the name and IDs for the profile come from
        // that entry.
        if (!_initialized || index < 0 || index >= _devices.Count) return null;
        var dev = _devices[index];
        try
        {
            if (LightSdl.SDL_IsGameController(index) != LightSdl.SDL_bool.SDL_TRUE) return null;
            // A separate GameController handle is opened only to read the mapping string, and the
            // finally block closes it even if reading throws.
            IntPtr gc = LightSdl.SDL_GameControllerOpen(index);
            if (gc == IntPtr.Zero) return null;
            string mapping;
            try { mapping = LightSdl.SDL_GameControllerMapping(gc) ?? ""; }
            finally { LightSdl.SDL_GameControllerClose(gc); }
            if (string.IsNullOrWhiteSpace(mapping)) return null;

            var profile = new ControllerMappingProfile
            {
                ProfileName = dev.Name + " - Default",
                DeviceIdentity = new ProfileDeviceIdentity
                {
                    VendorId = dev.VendorId, ProductId = dev.ProductId,
                    ProductName = dev.Name, ConnectionType = dev.Connection,
                    DeviceInstanceId = dev.DeviceInstanceId,
                },
            };
            // SDL mapping strings are comma-separated key:value pairs. Entries without exactly one
            // colon, such as the leading GUID and name, are skipped, as are keys absent from
            // SdlKeyToTarget.
            foreach (var pair in mapping.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(':');
                if (kv.Length != 2) continue;
                string sdlKey = kv[0].Trim();
                if (!SdlKeyToTarget.TryGetValue(sdlKey, out string target)) continue;
                string? src = ParseSdlSource(kv[1].Trim());
                if (src is not null) profile.Mapping[target] = src;
            }
            // SDL triggers are full axes; also record them as the trigger sources.
            if (profile.Mapping.TryGetValue("LT", out string lt)) profile.TriggerSettings.LT.Source = lt;
            if (profile.Mapping.TryGetValue("RT", out string rt)) profile.TriggerSettings.RT.Source = rt;
            // Returns null when no entry produced a source, so callers never receive an empty
            // profile.
            return profile.Mapping.Count > 0 ? profile : null;
        }
        catch (Exception ex)
        {
            _log.Warn("BuildDefaultProfile failed: " + ex.Message);
            return null;
        }
    }

    // SDL mapping source syntax: b<n>, a<n>(+|-)(~), h<i>.<mask>
    private static string? ParseSdlSource(string v)
    {
        // Half-axis signs and the inversion suffix are removed, so "+a2" and "a2~" both become
        // "Axis2". Neither the direction nor the inversion is kept.
        v = v.Trim().TrimStart('+', '-').TrimEnd('~');
        if (v.Length < 2) return null;
        if (v[0] == 'b' && int.TryParse(v.Substring(1), out int b)) return $"Button{b}";
        if (v[0] == 'a' && int.TryParse(v.Substring(1), out int a)) return $"Axis{a}";
        if (v[0] == 'h')
        {
            var parts = v.Substring(1).Split('.');
            // For example, "h0.4" splits into "0" and "4" and yields "Hat0Down".
            if (parts.Length == 2 && int.TryParse(parts[0], out int hi) && int.TryParse(parts[1], out int mask))
                return $"Hat{hi}{HatMaskDir(mask)}";
        }
        return null;
    }

    /// <summary>
    /// Only single-direction masks name a direction; any other mask yields "Center".
    /// </summary>
    private static string HatMaskDir(int mask) => mask switch
    {
        1 => "Up", 2 => "Right", 4 => "Down", 8 => "Left", _ => "Center",
    };

    // SDL GameController mapping key → profile mapping target.
    private static readonly Dictionary<string, string> SdlKeyToTarget = new()
    {
        ["a"] = "A", ["b"] = "B", ["x"] = "X", ["y"] = "Y",
        ["leftshoulder"] = "LB", ["rightshoulder"] = "RB",
        ["back"] = "Back", ["start"] = "Start", ["guide"] = "Guide",
        ["leftstick"] = "LeftStickClick", ["rightstick"] = "RightStickClick",
        ["dpup"] = "DPadUp", ["dpdown"] = "DPadDown", ["dpleft"] = "DPadLeft", ["dpright"] = "DPadRight",
        ["leftx"] = "LeftStickX", ["lefty"] = "LeftStickY",
        ["rightx"] = "RightStickX", ["righty"] = "RightStickY",
        ["lefttrigger"] = "LT", ["righttrigger"] = "RT",
    };

    /// <summary>
    /// Diagonals are two adjacent direction bits added together, for example 3 = Up (1) + Right (2)
    /// gives "UpRight". Any other value falls back to "Center".
    /// </summary>
    private static string HatToText(byte hat) => hat switch
    {
        0 => "Center", 1 => "Up", 2 => "Right", 4 => "Down", 8 => "Left",
        3 => "UpRight", 6 => "DownRight", 9 => "UpLeft", 12 => "DownLeft",
        _ => "Center",
    };

    private void CloseHandles()
    {
        foreach (var h in _handles)
        {
            // Each close has its own try, so one failure doesn't keep the remaining handles open.
            try { if (h != IntPtr.Zero) LightSdl.SDL_JoystickClose(h); } catch { }
        }
        _handles.Clear();
    }

    public void Dispose()
    {
        // There is nothing to release when Start failed, and a second Dispose is a no-op because
        // the flag is cleared below.
        if (!_initialized) return;
        try
        {
            CloseHandles();
            LightSdl.SDL_QuitSubSystem(LightSdl.SDL_INIT_JOYSTICK | LightSdl.SDL_INIT_GAMECONTROLLER);
            LightSdl.SDL_Quit();
        }
        catch (Exception ex) { _log.Warn("SDL dispose failed: " + ex.Message); }
        // The flag is cleared even if shutdown threw, so the other methods stop calling into SDL.
        _initialized = false;
    }
}
