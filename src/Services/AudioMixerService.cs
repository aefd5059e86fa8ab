/*
 * Reads and changes Windows Core Audio state: the default output and input endpoints' volume, mute
 * and peak, per-process session volume, mute and peak, which endpoint is the default, and a
 * microphone boost stage found in the capture device topology. Snapshot is the entry point. It
 * releases the COM objects of the previous snapshot, then rebuilds the endpoint and session caches
 * that the setters and peak readers use until the next Snapshot, so those calls do nothing or
 * return 0 before the first snapshot. The boost control and the per-PID name and group caches
 * outlive a snapshot. ListEndpoints, SetDefaultEndpoint and the mute toggles create their own
 * enumerator and use no cached COM objects. Most failures are logged and become null, false, 0 or
 * an empty result instead of an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelsaTo.App.Helpers;
using static PelsaTo.App.Helpers.CoreAudio;

namespace PelsaTo.App.Services;

/// <summary>
/// Per-app and per-direction audio, without shelling out. Output session volume and mute via
/// the documented <c>ISimpleAudioVolume</c>; endpoint volume via
/// <c>IAudioEndpointVolume</c>. Default-endpoint changes use <c>IPolicyConfig</c>.
///
/// The microphone boost is found by walking the capture endpoint's device topology for a
/// volume control with a positive dB range, so it can be read and set directly.
/// </summary>
public sealed class AudioMixerService : IDisposable
{
    /// <summary>
    /// Receives warnings for every swallowed failure and info lines for boost discovery and
    /// default-device changes.
    /// </summary>
    private readonly LoggingService _log;
    /// <summary>
    /// Endpoint volume objects of the default render and capture devices as of the last Snapshot;
    /// the endpoint setters act on these, not on whatever is default now.
    /// </summary>
    private IAudioEndpointVolume? _renderVol, _captureVol;
    /// <summary>
    /// Boost control of the capture device named by _captureBoostDeviceId. Unlike the snapshot
    /// objects, it survives ReleaseCache and is only released by ReleaseMicrophoneBoostControl.
    /// </summary>
    private IAudioVolumeLevel? _captureBoost;
    /// <summary>
    /// Optional mute node on the same part as the boost; null when the part has none.
    /// </summary>
    private IAudioMute? _captureBoostMute;
    /// <summary>
    /// Capture device the boost fields describe. It stays set after a failed probe, so the
    /// one-minute wait in ResolveMicrophoneBoost applies to that device.
    /// </summary>
    private string? _captureBoostDeviceId;
    /// <summary>
    /// Shared dB range and step across all channels, copied from the accepted candidate; all 0
    /// while no control is held.
    /// </summary>
    private float _captureBoostMinDb, _captureBoostMaxDb, _captureBoostStepDb;
    private uint _captureBoostChannels;
    /// <summary>
    /// Earliest time a device already found to have no boost may be probed again; DateTime.MinValue
    /// means probe at once.
    /// </summary>
    private DateTime _captureBoostNextProbeUtc;
    /// <summary>
    /// Event context passed by ref to every volume and mute change; it stays Guid.Empty.
    /// </summary>
    private Guid _ctx = Guid.Empty;
    /// <summary>
    /// Peak meters of the default endpoints from the last Snapshot, read by GetRenderPeak and
    /// GetCapturePeak.
    /// </summary>
    private IAudioMeterInformation? _renderMeter, _captureMeter;

    // Sessions of the same process share one row. Each row keeps the volume and meter of
    // every one of its sessions, so SetSessionVolume / SetSessionMute / GetSessionPeak apply
    // to all of them.
    private readonly Dictionary<string, List<ISimpleAudioVolume>> _sessionVols = new();
    /// <summary>
    /// Meters per group key. A session without a meter adds nothing, so a group can have volumes
    /// but no entry here.
    /// </summary>
    private readonly Dictionary<string, List<IAudioMeterInformation>> _sessionMeters = new();

    // Every COM object held by the last snapshot, so it can be freed at once.
    private readonly List<object> _comToRelease = new();

    /// <summary>
    /// Display name per PID, filled lazily by GetCachedName and pruned each snapshot to PIDs that
    /// still have a session.
    /// </summary>
    private readonly Dictionary<int, string> _nameCache = new();
    /// <summary>
    /// Grouping key per PID, filled by GetCachedGroupKey and pruned together with _nameCache.
    /// </summary>
    private readonly Dictionary<int, string> _groupCache = new();

    /// <summary>
    /// False after the last Snapshot threw. It starts true and becomes true again on the next
    /// successful snapshot.
    /// </summary>
    public bool Available { get; private set; } = true;

    public AudioMixerService(LoggingService log) { _log = log; }

    /// <summary>
    /// Takes a fresh view of devices and sessions and makes it the target of the setters and peak
    /// readers.
    /// </summary>
    public AudioSnapshot Snapshot()
    {
        // Release first, so the lists built below hold only this snapshot's objects and the old
        // ones are freed even when this snapshot fails.
        ReleaseCache();
        // Returned only from the catch, as an empty snapshot alongside Available = false.
        var result = new AudioSnapshot();
        IMMDeviceEnumerator? enumr = null;
        try
        {
            // A new enumerator per snapshot, released in the finally on every path.
            enumr = CoreAudio.CreateDeviceEnumerator();
            var render = BuildDevice(enumr, EDataFlow.eRender, out _renderVol, out _renderMeter);
            var capture = BuildDevice(enumr, EDataFlow.eCapture, out _captureVol, out _captureMeter);
            // Uses the id of the capture device just read, so the boost always belongs to the same
            // default microphone shown in Capture; a null capture clears the boost.
            var micBoost = ResolveMicrophoneBoost(enumr, capture?.Id);
            var sessions = BuildSessions(enumr);
            Available = true;
            return new AudioSnapshot
            {
                Render = render,
                Capture = capture,
                MicrophoneBoost = micBoost,
                Sessions = sessions
            };
        }
        catch (Exception ex)
        {
            Available = false;
            _log.Warn("Audio mixer snapshot failed: " + ex.Message);
            return result;
        }
        finally { if (enumr != null) SafeRelease(enumr); }
    }

    /// <summary>
    /// Reads one default endpoint (multimedia role) and hands back its volume and meter objects.
    /// They are also registered in _comToRelease, so the next ReleaseCache frees them.
    /// </summary>
    private AudioDeviceInfo? BuildDevice(IMMDeviceEnumerator enumr, EDataFlow flow,
        out IAudioEndpointVolume? endpointVol, out IAudioMeterInformation? meter)
    {
        endpointVol = null;
        meter = null;
        try
        {
            // No default device of this direction yields null with both out values null, and the
            // snapshot simply shows no device.
            if (enumr.GetDefaultAudioEndpoint(flow, ERole.eMultimedia, out var dev) != 0 || dev == null) return null;
            string id = "";
            // An unreadable id leaves "", which ResolveMicrophoneBoost treats as no device.
            try { dev.GetId(out id); } catch { }
            var nameFull = ReadFriendlyName(dev);
            // The part in parentheses ("USB Audio Device") reads better in the UI than the full name
            var name = DeviceNameOnly(nameFull);

            // Master volume, as IAudioEndpointVolume
            Guid iidVol = typeof(IAudioEndpointVolume).GUID;
            // If volume activation fails, the device is still returned, with volume 0 and not
            // muted.
            float vol = 0; bool muted = false;
            if (dev.Activate(ref iidVol, 23, IntPtr.Zero, out var v) == 0 && v is IAudioEndpointVolume ev)
            {
                endpointVol = ev;
                _comToRelease.Add(ev);
                ev.GetMasterVolumeLevelScalar(out vol);
                ev.GetMute(out muted);
            }
            // Peak meter
            Guid iidMeter = typeof(IAudioMeterInformation).GUID;
            if (dev.Activate(ref iidMeter, 23, IntPtr.Zero, out var m) == 0 && m is IAudioMeterInformation mi)
            {
                meter = mi;
                _comToRelease.Add(mi);
            }
            // The device object itself is not kept; only the activated interfaces outlive this
            // method.
            SafeRelease(dev);
            return new AudioDeviceInfo(id, string.IsNullOrWhiteSpace(name) ? "(Unknown)" : name, vol, muted);
        }
        catch (Exception ex)
        {
            // The out values may already hold objects when a later step throws. Those objects are
            // already in _comToRelease, so they are still freed.
            _log.Warn($"Audio device ({flow}) read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Finds the boost control of the given capture device and reads its current value. A
    /// device without such a control yields null and is probed again after a minute.
    /// </summary>
    private MicrophoneBoostInfo? ResolveMicrophoneBoost(IMMDeviceEnumerator enumr, string? deviceId)
    {
        // Without a capture id there is nothing to probe, so the cached control and the probe
        // timer are both cleared.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            ResetMicrophoneBoost();
            return null;
        }

        // Same device as last time. If no control was found, wait out the minute; if a control is
        // held and still readable, reuse it without walking the topology again.
        if (string.Equals(_captureBoostDeviceId, deviceId, StringComparison.Ordinal))
        {
            if (_captureBoost == null)
            {
                if (DateTime.UtcNow < _captureBoostNextProbeUtc) return null;
                ResetMicrophoneBoost();
            }
            else if (TryReadMicrophoneBoost(out var cached)) return cached;
            else ResetMicrophoneBoost();
        }
        else ResetMicrophoneBoost();

        // Re-probe after a minute if the current default capture endpoint has no such control.
        _captureBoostDeviceId = deviceId;
        // Set before probing, so a probe that finds nothing, or throws, is not repeated on every
        // snapshot for the next minute.
        _captureBoostNextProbeUtc = DateTime.UtcNow.AddMinutes(1);

        IMMDevice? dev = null;
        try
        {
            // The default may have changed since BuildDevice read it; a mismatch gives up rather
            // than bind a control to the wrong id.
            if (enumr.GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eMultimedia, out dev) != 0 ||
                dev == null) return null;
            if (dev.GetId(out var id) != 0 ||
                !string.Equals(id, deviceId, StringComparison.Ordinal)) return null;

            // Ownership of the candidate's COM objects passes to the fields below.
            var candidate = FindMicrophoneBoost(dev);
            if (candidate == null) return null;

            _captureBoost = candidate.Volume;
            _captureBoostMute = candidate.Mute;
            _captureBoostMinDb = candidate.MinDb;
            _captureBoostMaxDb = candidate.MaxDb;
            _captureBoostStepDb = candidate.StepDb;
            _captureBoostChannels = candidate.Channels;
            _log.Info(
                $"Microphone boost available: {candidate.MinDb:0.##}..{candidate.MaxDb:0.##} dB " +
                $"(step {candidate.StepDb:0.##}, {candidate.Channels}ch, {candidate.Name})");

            // A control that cannot be read right after discovery is dropped. The device id and
            // timer are kept, so it is retried after the minute.
            if (TryReadMicrophoneBoost(out var info)) return info;
            ReleaseMicrophoneBoostControl(true);
            return null;
        }
        catch (Exception ex)
        {
            _log.Warn("Microphone boost probe failed: " + ex.Message);
            ReleaseMicrophoneBoostControl(true);
            return null;
        }
        finally { SafeRelease(dev); }
    }

    /// <summary>
    /// Activates the capture endpoint's device topology, crosses its first connector to the part on
    /// the other side, and walks from there. The best-scoring boost candidate is returned with its
    /// objects owned by the caller, or null.
    /// </summary>
    private BoostCandidate? FindMicrophoneBoost(IMMDevice captureDevice)
    {
        IDeviceTopology? topology = null;
        IConnector? deviceSide = null;
        IConnector? streamSide = null;
        BoostCandidate? best = null;
        try
        {
            var iid = typeof(IDeviceTopology).GUID;
            // A non-topology result is released here, because the finally only releases what was
            // stored in topology.
            if (captureDevice.Activate(ref iid, 23, IntPtr.Zero, out var activated) != 0 ||
                activated is not IDeviceTopology topo) { SafeRelease(activated); return null; }
            topology = topo;

            // Connector 0 is taken as the device side; its connected partner is where the walk
            // starts.
            if (topo.GetConnector(0, out deviceSide) != 0 || deviceSide == null) return null;
            if (deviceSide.GetConnectedTo(out streamSide) != 0 || streamSide is not IPart p) return null;

            var visited = new HashSet<string>(StringComparer.Ordinal);
            var nodes = 0;
            WalkBoostPath(p, visited, 0, ref nodes, ref best);
            return best;
        }
        catch
        {
            // On an exception mid-walk, any candidate already chosen is released, so nothing leaks
            // and null is returned.
            ReleaseBoostCandidate(best);
            return null;
        }
        finally
        {
            SafeRelease(streamSide);
            SafeRelease(deviceSide);
            SafeRelease(topology);
        }
    }

    /// <summary>
    /// Depth-first walk over outgoing parts, inspecting each part once. The visited set stops
    /// cycles, and the shared nodes counter caps the total work at 128 parts however the branches
    /// fan out.
    /// </summary>
    private void WalkBoostPath(IPart part, HashSet<string> visited, int depth, ref int nodes,
        ref BoostCandidate? best)
    {
        // The counter increments even for parts returned early below, so revisits still count
        // toward the 128 limit.
        if (depth > 32 || ++nodes > 128) return;

        var id = ReadPartGlobalId(part);
        // A part whose global id cannot be read ("") is never recorded, so it may be inspected
        // again if reached twice.
        if (id.Length > 0 && !visited.Add(id)) return;

        InspectBoostPart(part, ref best);

        IPartsList? outgoing = null;
        bool foundChildBranch = false;
        try
        {
            if (part.EnumPartsOutgoing(out outgoing) == 0 && outgoing != null &&
                outgoing.GetCount(out var count) == 0)
            {
                // Only a non-zero count of outgoing parts counts as a branch; an empty list still
                // lets a connector jump to its partner below.
                foundChildBranch = count != 0;
                for (uint i = 0; i < count; i++)
                {
                    IPart? child = null;
                    try
                    {
                        // Each child is released after its subtree is walked; InspectBoostPart
                        // holds its own activated interfaces, not the part.
                        if (outgoing.GetPart(i, out child) == 0 && child != null)
                            WalkBoostPath(child, visited, depth + 1, ref nodes, ref best);
                    }
                    finally { SafeRelease(child); }
                }
            }
        }
        finally { SafeRelease(outgoing); }

        // A connector without outgoing parts continues on the part it is connected to.
        if (!foundChildBranch &&
            part.GetPartType(out var type) == 0 && type == PartType.Connector &&
            part is IConnector socket && socket.IsConnected(out var connected) == 0 && connected)
        {
            IConnector? other = null;
            try
            {
                // This crossing is what lets the walk leave one device topology and continue into
                // the one the connector is connected to.
                if (socket.GetConnectedTo(out other) == 0 && other is IPart nextPart)
                    WalkBoostPath(nextPart, visited, depth + 1, ref nodes, ref best);
            }
            finally { SafeRelease(other); }
        }
    }

    /// <summary>
    /// Activates a volume control on the part and makes it the new best if it is a pure boost and
    /// outscores the current best. Otherwise everything activated here is released, guarded by the
    /// owned flag.
    /// </summary>
    private void InspectBoostPart(IPart part, ref BoostCandidate? best)
    {
        object? activated = null;
        IAudioVolumeLevel? level = null;
        IAudioMute? mute = null;
        // Becomes true only once best holds the objects; until then the finally releases them on
        // every return and exception path.
        var owned = false;
        try
        {
            var volumeIid = typeof(IAudioVolumeLevel).GUID;
            if (part.Activate(23, ref volumeIid, out activated) != 0 ||
                activated is not IAudioVolumeLevel volume) return;
            level = volume;
            if (!TryGetPureBoostRange(volume, out var minDb, out var maxDb,
                    out var stepDb, out var channels)) return;

            var name = ReadPartName(part);
            // A boost-like name adds 100000, which outweighs any dB difference. For example,
            // "Microphone Boost" with 30 dB scores 103000, while an unnamed 36 dB stage scores
            // 3600.
            var score = (IsBoostName(name) ? 100_000 : 0) + (int)Math.Round(maxDb * 100);
            // Ties keep the earlier part, and a losing part is rejected before its mute is
            // activated.
            if (best != null && score <= best.Score) return;

            object? muteActivated = null;
            try
            {
                var muteIid = typeof(IAudioMute).GUID;
                if (part.Activate(23, ref muteIid, out muteActivated) == 0 &&
                    muteActivated is IAudioMute controlMute) mute = controlMute;
                else SafeRelease(muteActivated);
            }
            catch { SafeRelease(muteActivated); }

            // The previous best's objects are released here, since only one candidate is kept at a
            // time.
            ReleaseBoostCandidate(best);
            best = new BoostCandidate
            {
                Volume = volume,
                Mute = mute,
                Name = string.IsNullOrWhiteSpace(name) ? "unnamed control" : name,
                MinDb = minDb,
                MaxDb = maxDb,
                StepDb = stepDb,
                Channels = channels,
                Score = score
            };
            owned = true;
        }
        catch { }
        finally { if (!owned) { SafeRelease(mute); SafeRelease(level ?? activated); } }
    }

    /// <summary>
    /// A volume control is accepted only when the range shared by all its channels starts at
    /// or above 0 dB and reaches above it.
    /// </summary>
    private static bool TryGetPureBoostRange(IAudioVolumeLevel level, out float minDb,
        out float maxDb, out float stepDb, out uint channels)
    {
        // Every output is zeroed first, so a false result leaves no partial range.
        minDb = maxDb = stepDb = 0f;
        channels = 0;
        // More than 64 channels is treated as invalid and rejected.
        if (level.GetChannelCount(out channels) != 0 || channels == 0 || channels > 64)
            return false;

        // The range kept is the intersection of all channels: the highest minimum and the lowest
        // maximum. For example, [0, 30] and [0, 20] give [0, 20], which every channel can honor.
        var low = float.NegativeInfinity;
        var high = float.PositiveInfinity;
        var step = 0f;
        for (uint ch = 0; ch < channels; ch++)
        {
            if (level.GetLevelRange(ch, out var itemMin, out var itemMax,
                    out var itemStep) != 0 ||
                !float.IsFinite(itemMin) || !float.IsFinite(itemMax) ||
                itemMax < itemMin) return false;
            low = Math.Max(low, itemMin);
            high = Math.Min(high, itemMax);
            // The coarsest positive step wins; no usable step at all falls back to 1 dB below.
            if (float.IsFinite(itemStep) && itemStep > 0f) step = Math.Max(step, itemStep);
        }

        // Require a positive dB range. Higher-than-0.05 dB eliminates false zero ranges while
        // accepting vendors that intentionally report a small usable gain range.
        if (low < -0.01f || high <= 0.05f || high < low) return false;
        minDb = low;
        maxDb = high;
        stepDb = step > 0 ? step : 1f;
        return minDb <= maxDb;
    }

    /// <summary>
    /// Reads the current boost as a single value. The highest channel level, never below the
    /// minimum, is clamped to the cached range, so [10, 20] on two channels reports 20.
    /// </summary>
    private bool TryReadMicrophoneBoost(out MicrophoneBoostInfo? info)
    {
        info = null;
        // Channels is 0 after a release, so a cleared control never reaches GetLevel.
        if (_captureBoost == null || _captureBoostChannels == 0) return false;
        try
        {
            // A failed GetMute counts as not muted.
            var muted = _captureBoostMute != null &&
                        _captureBoostMute.GetMute(out var isMuted) == 0 && isMuted;
            // A muted boost counts as its minimum.
            var value = _captureBoostMinDb;
            if (!muted)
                for (uint ch = 0; ch < _captureBoostChannels; ch++)
                {
                    if (_captureBoost.GetLevel(ch, out var level) != 0 ||
                        !float.IsFinite(level)) return false;
                    value = Math.Max(value, level);
                }
            // Guards against a driver reporting a level outside the range it advertised.
            value = Math.Clamp(value, _captureBoostMinDb, _captureBoostMaxDb);
            info = new MicrophoneBoostInfo(value, _captureBoostMinDb,
                _captureBoostMaxDb, _captureBoostStepDb);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Control names that point to a gain stage (English and Japanese driver labels) rank
    /// above other candidates.
    /// </summary>
    private static bool IsBoostName(string name) =>
        name.Contains("boost", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("gain", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("amplif", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("ブースト", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("増幅", StringComparison.OrdinalIgnoreCase);

    private static string ReadPartName(IPart part) =>
        ReadPartString(part.GetName);

    private static string ReadPartGlobalId(IPart part) =>
        ReadPartString(part.GetGlobalId);

    /// <summary>
    /// Signature shared by IPart.GetName and IPart.GetGlobalId, so one helper can free the returned
    /// buffer.
    /// </summary>
    private delegate int ReadPartStringCall(out IntPtr value);

    /// <summary>
    /// Converts a callee-allocated wide string and frees it with CoTaskMemFree even if the
    /// conversion throws; any failure yields "".
    /// </summary>
    private static string ReadPartString(ReadPartStringCall read)
    {
        var ptr = IntPtr.Zero;
        try { return read(out ptr) == 0 && ptr != IntPtr.Zero ? Marshal.PtrToStringUni(ptr) ?? "" : ""; }
        catch { return ""; }
        finally { if (ptr != IntPtr.Zero) CoreAudio.CoTaskMemFree(ptr); }
    }

    private static void ReleaseBoostCandidate(BoostCandidate? candidate)
    {
        if (candidate == null) return;
        SafeRelease(candidate.Mute);
        SafeRelease(candidate.Volume);
    }

    /// <summary>
    /// Just the device's own name ("USB Audio Device") out of "Speakers (USB Audio Device)".
    /// A name without a parenthesised part is kept whole.
    /// </summary>
    private static string DeviceNameOnly(string friendly)
    {
        // The first '(' and the last ')' are paired, so nested parentheses stay inside. For
        // example, "Line In (Dock (Rear))" gives "Dock (Rear)", while "Speakers ()" stays whole.
        var left = friendly.IndexOf('(');
        var right = friendly.LastIndexOf(')');
        if (left >= 0 && right > left)
        {
            var inside = friendly.Substring(left + 1, right - left - 1).Trim();
            if (inside.Length > 0) return inside;
        }
        return friendly;
    }

    /// <summary>
    /// Every active endpoint of one direction, such as "Speakers (USB Audio Device)" and
    /// "Headset (…)", with the current default marked.
    /// </summary>
    public List<AudioEndpointChoice> ListEndpoints(bool capture)
    {
        // Returned as-is, possibly partly filled, when enumeration fails part-way.
        var list = new List<AudioEndpointChoice>();
        IMMDeviceEnumerator? enumr = null;
        try
        {
            enumr = CoreAudio.CreateDeviceEnumerator();
            var flow = capture ? EDataFlow.eCapture : EDataFlow.eRender;
            string defId = "";
            // Only the id of the default is kept; the device is released right away.
            if (enumr.GetDefaultAudioEndpoint(flow, ERole.eMultimedia, out var defDev) == 0 && defDev != null)
            {
                if (defDev.GetId(out var id) == 0) defId = id;
                Marshal.ReleaseComObject(defDev);
            }
            // The state mask 1 selects the endpoints the summary calls active.
            if (enumr.EnumAudioEndpoints(flow, 1, out var coll) != 0 || coll == null)
                return list;
            try
            {
                if (coll.GetCount(out var count) != 0) return list;
                for (int i = 0; i < count; i++)
                {
                    if (coll.Item(i, out var dev) != 0 || dev == null) continue;
                    try
                    {
                        // An endpoint without an id is skipped, since the id is what
                        // SetDefaultEndpoint needs.
                        if (dev.GetId(out var id) != 0) continue;
                        var full = ReadFriendlyName(dev);
                        if (string.IsNullOrWhiteSpace(full)) full = id;
                        // Name and FullName start out equal; ShortenWhereUnambiguous may replace
                        // Name afterwards. The default is matched by id, ignoring case.
                        list.Add(new AudioEndpointChoice(id, full, full,
                            string.Equals(id, defId, StringComparison.OrdinalIgnoreCase)));
                    }
                    finally { Marshal.ReleaseComObject(dev); }
                }
            }
            finally { Marshal.ReleaseComObject(coll); }
            return ShortenWhereUnambiguous(list);
        }
        catch (Exception ex)
        {
            _log.Warn("Listing audio endpoints failed: " + ex.Message);
            // Rows read before the failure are still shortened and returned.
            return ShortenWhereUnambiguous(list);
        }
        finally { if (enumr != null) Marshal.ReleaseComObject(enumr); }
    }

    /// <summary>
    /// Shortens a row to the device's own name unless another row has the same one (two
    /// identical USB audio devices keep their full names).
    /// </summary>
    private static List<AudioEndpointChoice> ShortenWhereUnambiguous(List<AudioEndpointChoice> list)
    {
        // Counts ignore case, so "usb audio device" and "USB Audio Device" clash and both keep
        // their full names.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var ch in list)
        {
            var n = DeviceNameOnly(ch.FullName);
            counts[n] = counts.TryGetValue(n, out var c) ? c + 1 : 1;
        }
        for (int i = 0; i < list.Count; i++)
        {
            var n = DeviceNameOnly(list[i].FullName);
            // Records are immutable, so the row is replaced with a copy that has the short Name.
            // For example, "Speakers (USB Audio Device)" and "Headphones (USB Audio Device)" both
            // map to "USB Audio Device", get a count of 2, and are left unchanged.
            if (counts[n] == 1) list[i] = list[i] with { Name = n };
        }
        return list;
    }

    /// <summary>The device's PKEY_Device_FriendlyName (such as "Microphone (USB Audio Device)"), or "" if it can't be read.</summary>
    private static string ReadFriendlyName(IMMDevice dev)
    {
        try
        {
            // The property store is released only on the success path; any failure gives "".
            if (dev.OpenPropertyStore(0, out var props) == 0 && props != null)
            {
                var n = CoreAudio.ReadStringProperty(props, CoreAudio.PKEY_Device_FriendlyName);
                Marshal.ReleaseComObject(props);
                return n;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Makes deviceId the default for every role. capture only changes the log text; the id alone
    /// decides the device and its direction.
    /// </summary>
    public bool SetDefaultEndpoint(string deviceId, bool capture)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        object? raw = null;
        try
        {
            var clsid = typeof(CPolicyConfigClient).GUID;
            // The policy client is created from its CLSID at run time. A missing class throws and
            // is caught below as a failure.
            var type = Type.GetTypeFromCLSID(clsid);
            raw = Activator.CreateInstance(type!);
            var pc = raw as IPolicyConfig;
            if (pc == null)
            {
                _log.Warn("Default audio device: IPolicyConfig is not available on this system.");
                return false;
            }
            // All three roles, the same as choosing the default device in the Sound control panel
            foreach (var role in new[] { ERole.eConsole, ERole.eMultimedia, ERole.eCommunications })
            {
                // Stops at the first failing role. Roles set before it stay changed, so a false
                // result can leave the device default for some roles.
                int hr = pc.SetDefaultEndpoint(deviceId, role);
                if (hr != 0)
                {
                    _log.Warn($"Default audio device: SetDefaultEndpoint({role}) returned 0x{hr:X8}.");
                    return false;
                }
            }
            _log.Info($"Default {(capture ? "input" : "output")} device set to {deviceId}.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("Default audio device could not be changed: " + ex.Message);
            return false;
        }
        finally { if (raw != null) Marshal.ReleaseComObject(raw); }
    }

    /// <summary>
    /// The sessions of the default output device, one row per process name, with the system
    /// sounds first. Expired sessions and our own process are left out.
    /// </summary>
    private List<AudioSessionInfo> BuildSessions(IMMDeviceEnumerator enumr)
    {
        // Sessions come from the render default only; capture sessions are never listed.
        var list = new List<AudioSessionInfo>();
        if (enumr.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var drvc) != 0 || drvc == null) return list;
        try
        {
            Guid iid2 = typeof(IAudioSessionManager2).GUID;
            if (drvc.Activate(ref iid2, 23, IntPtr.Zero, out var smV) != 0 || smV is not IAudioSessionManager2 sm) return list;
            // The manager, enumerator and each session interface go into _comToRelease. The
            // per-key lists hold references to them until the next ReleaseCache.
            _comToRelease.Add(sm);
            if (sm.GetSessionEnumerator(out var renum) != 0 || renum == null) return list;
            _comToRelease.Add(renum);
            int self = Environment.ProcessId; // Our own sessions are left out of the list
            // A failed GetCount leaves count at 0, which lists no sessions.
            renum.GetCount(out int count);
            var order = new List<string>();
            var group = new Dictionary<string, AudioSessionInfo>();
            var livePids = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                if (renum.GetSession(i, out var ctlObj) != 0) continue;
                if (ctlObj is not IAudioSessionControl2 ctl) continue;
                _comToRelease.Add(ctl);
                ctl.GetState(out int st);
                // Expired sessions are skipped before any grouping, so they never reach the lists
                // or livePids.
                if (st == (int)AudioSessionState.Expired) continue;
                bool isSys = ctl.IsSystemSoundsSession() == 0; // Return S_OK = 0 means "yes, this is the system sounds session".
                int pid = 0;
                try { ctl.GetProcessId(out pid); } catch { }
                // Our own process is excluded, but a system sounds session is kept whatever PID it
                // reports.
                if (!isSys && pid == self) continue;
                if (ctlObj is not ISimpleAudioVolume sv) continue;
                _comToRelease.Add(sv);
                // Only real process PIDs keep their cache entries alive; system sounds do not.
                if (!isSys) livePids.Add(pid);
                string key = isSys ? "system" : GetCachedGroupKey(pid);
                // Every session of a group is kept, so the group's setters and peak reach all of them.
                if (!_sessionVols.TryGetValue(key, out var volList))
                {
                    volList = new List<ISimpleAudioVolume>();
                    _sessionVols[key] = volList;
                }
                // Every session of the group is added, including ones after the first. This
                // happens before the duplicate check below.
                volList.Add(sv);
                if (ctlObj is IAudioMeterInformation mv)
                {
                    _comToRelease.Add(mv);
                    if (!_sessionMeters.TryGetValue(key, out var meterList))
                    {
                        meterList = new List<IAudioMeterInformation>();
                        _sessionMeters[key] = meterList;
                    }
                    meterList.Add(mv);
                }
                // Only the first session of a group supplies the row's pid, name, volume and mute.
                if (group.ContainsKey(key)) continue;
                sv.GetMasterVolume(out float vol);
                sv.GetMute(out bool muted);
                string dn = isSys ? "" : GetCachedName(ctl, pid);
                order.Add(key);
                group[key] = new AudioSessionInfo(key, dn, pid, vol, muted, isSys);
            }
            // System sounds first, then the groups in enumeration order.
            if (group.ContainsKey("system")) list.Add(group["system"]);
            foreach (var k in order) { if (k != "system") list.Add(group[k]); }
            // Runs only when the whole enumeration succeeded, so entries for exited PIDs are
            // dropped once per snapshot.
            PruneNameCache(livePids);
        }
        finally { SafeRelease(drvc); }
        return list;
    }

    /// <summary>Display name per PID, kept across snapshots.</summary>
    private string GetCachedName(IAudioSessionControl2 ctl, int pid)
    {
        // The cached name is reused even if the session's display name changes later.
        if (_nameCache.TryGetValue(pid, out var cached)) return cached;
        var resolved = ResolveSessionName(ctl, pid);
        _nameCache[pid] = resolved;
        return resolved;
    }

    /// <summary>Grouping key per PID (the lower-case process name), kept across snapshots.</summary>
    private string GetCachedGroupKey(int pid)
    {
        // PIDs that cannot be opened get "pid:n", so each such process forms its own row rather
        // than merging with others.
        if (_groupCache.TryGetValue(pid, out var cached)) return cached;
        string k;
        try
        {
            using var p = Process.GetProcessById(pid);
            k = string.IsNullOrWhiteSpace(p.ProcessName) ? "pid:" + pid : p.ProcessName.ToLowerInvariant();
        }
        catch { k = "pid:" + pid; }
        _groupCache[pid] = k;
        return k;
    }

    /// <summary>
    /// Both caches are pruned with the same live set, so a PID is either in both or in neither
    /// after the snapshot.
    /// </summary>
    private void PruneNameCache(HashSet<int> livePids)
    {
        Prune(_nameCache, livePids);
        Prune(_groupCache, livePids);
    }

    private static void Prune(Dictionary<int, string> cache, HashSet<int> livePids)
    {
        if (cache.Count == 0) return;
        // Drop the entries of PIDs that no longer have a session.
        List<int>? stale = null;
        // Stale keys are gathered first and removed in a second pass.
        foreach (var pid in cache.Keys)
            if (!livePids.Contains(pid)) (stale ??= new List<int>()).Add(pid);
        if (stale != null) foreach (var pid in stale) cache.Remove(pid);
    }

    /// <summary>
    /// In this order: the executable's FileDescription, the process name, the session's
    /// display name unless it is an "@" resource reference, and finally "PID n".
    /// </summary>
    private static string ResolveSessionName(IAudioSessionControl2 ctl, int pid)
    {
        // A non-empty path allows the file description, which is usually friendlier than the
        // process name.
        string path = NativeMethods.ProcessExePath(pid);
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                var fd = FileVersionInfo.GetVersionInfo(path).FileDescription;
                if (!string.IsNullOrWhiteSpace(fd)) return fd;
            }
            catch { }
        }
        // The process name, when the file can't be read or has no description
        try
        {
            using var p = Process.GetProcessById(pid);
            if (!string.IsNullOrWhiteSpace(p.ProcessName)) return p.ProcessName;
        }
        catch { }
        // Display names starting with "@" are indirect resource strings, which are skipped rather
        // than shown raw.
        try { if (ctl.GetDisplayName(out var dn) == 0 && !string.IsNullOrWhiteSpace(dn) && !dn.StartsWith("@")) return dn; } catch { }
        return "PID " + pid;
    }

    // ---- Setters ----
    public void SetRenderVolume(float v) => TryEndpoint(_renderVol, ev => ev.SetMasterVolumeLevelScalar(Clamp(v), ref _ctx));
    public void SetRenderMute(bool m) => TryEndpoint(_renderVol, ev => ev.SetMute(m, ref _ctx));
    public void SetCaptureVolume(float v) => TryEndpoint(_captureVol, ev => ev.SetMasterVolumeLevelScalar(Clamp(v), ref _ctx));
    public void SetCaptureMute(bool m) => TryEndpoint(_captureVol, ev => ev.SetMute(m, ref _ctx));

    /// <summary>
    /// Sets the boost to db snapped to the control's step, unmuting the boost node when a non-zero
    /// boost is asked for. Returns false when no control is held or a call fails.
    /// </summary>
    public bool SetMicrophoneBoost(float db)
    {
        if (_captureBoost == null) return false;
        try
        {
            var target = Math.Clamp(db, _captureBoostMinDb, _captureBoostMaxDb);
            if (_captureBoostStepDb > 0)
            {
                // Snapping counts steps from the minimum, and MathF.Round rounds halves to even.
                // For example, with min 0 and step 10: 17 becomes 20, 25 becomes 20, and 35
                // becomes 40.
                target = _captureBoostMinDb + MathF.Round((target - _captureBoostMinDb) /
                    _captureBoostStepDb) * _captureBoostStepDb;
                target = Math.Clamp(target, _captureBoostMinDb, _captureBoostMaxDb);
            }
            var shouldUnmute = false;
            // A target of about 0 dB leaves the mute alone. A failed GetMute counts as muted, so
            // unmuting is attempted anyway.
            if (target > 0.01f && _captureBoostMute != null)
                shouldUnmute = _captureBoostMute.GetMute(out var muted) != 0 || muted;
            // The same dB value goes to every channel at once.
            var hr = _captureBoost.SetLevelUniform(target, IntPtr.Zero);
            if (hr != 0)
            {
                _log.Warn($"Microphone boost set failed: 0x{hr:X8}");
                return false;
            }
            if (shouldUnmute && _captureBoostMute != null)
            {
                // The level stays changed even when the unmute fails and false is returned.
                var muteHr = _captureBoostMute.SetMute(false, IntPtr.Zero);
                if (muteHr != 0)
                {
                    _log.Warn($"Microphone boost unmute failed: 0x{muteHr:X8}");
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("Microphone boost set failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Keys come from the rows of the last snapshot, and an unknown key is ignored. A failure on
    /// one session does not stop the others.
    /// </summary>
    public void SetSessionVolume(string key, float v)
    {
        if (!_sessionVols.TryGetValue(key, out var list)) return;
        foreach (var sv in list) { try { sv.SetMasterVolume(Clamp(v), ref _ctx); } catch { } }
    }
    public void SetSessionMute(string key, bool m)
    {
        if (!_sessionVols.TryGetValue(key, out var list)) return;
        foreach (var sv in list) { try { sv.SetMute(m, ref _ctx); } catch { } }
    }

    public float GetRenderPeak() => ReadPeak(_renderMeter);
    public float GetCapturePeak() => ReadPeak(_captureMeter);

    /// <summary>
    /// The largest current peak across every session of the group; 0 (silence) when the group
    /// has no meter.
    /// </summary>
    public float GetSessionPeak(string key)
    {
        if (!_sessionMeters.TryGetValue(key, out var list)) return 0f;
        float max = 0f;
        foreach (var m in list)
        {
            // Each meter is clamped by ReadPeak, so the result stays within 0..1.
            var p = ReadPeak(m);
            if (p > max) max = p;
        }
        return max;
    }

    /// <summary>
    /// GetPeakValue already gives 0..1; the value is only clamped to that range. 0 when the
    /// meter is missing or fails.
    /// </summary>
    private static float ReadPeak(IAudioMeterInformation? meter)
    {
        if (meter != null)
        {
            // Negative values become 0 and values above 1 become 1; a failed HRESULT or exception
            // falls through to 0.
            try { if (meter.GetPeakValue(out float p) == 0) return p < 0 ? 0f : p > 1f ? 1f : p; }
            catch { }
        }
        return 0f;
    }

    public bool? ToggleRenderMute() => ToggleEndpointMute(EDataFlow.eRender);
    public bool? ToggleCaptureMute() => ToggleEndpointMute(EDataFlow.eCapture);

    /// <summary>
    /// Flips the mute of the current default endpoint and returns the new state; null when the
    /// endpoint can't be reached.
    /// </summary>
    private bool? ToggleEndpointMute(EDataFlow flow)
    {
        IMMDeviceEnumerator? enumr = null;
        try
        {
            enumr = CoreAudio.CreateDeviceEnumerator();
            if (enumr.GetDefaultAudioEndpoint(flow, ERole.eMultimedia, out var dev) != 0 || dev == null)
                return null;
            bool? newState = null;
            Guid iid = typeof(IAudioEndpointVolume).GUID;
            if (dev.Activate(ref iid, 23, IntPtr.Zero, out var v) == 0 && v is IAudioEndpointVolume ev)
            {
                ev.GetMute(out bool m);
                bool nm = !m;
                ev.SetMute(nm, ref _ctx);
                // The new state is taken as the inverse of the state read; the result of SetMute
                // is not checked.
                newState = nm;
                SafeRelease(ev);
            }
            SafeRelease(dev);
            return newState;
        }
        catch (Exception ex)
        {
            _log.Warn($"Toggle {flow} mute failed: {ex.Message}");
            return null;
        }
        finally { if (enumr != null) SafeRelease(enumr); }
    }

    /// <summary>
    /// Shared guard for the four endpoint setters: a null endpoint is a silent no-op, and
    /// exceptions are logged, not thrown.
    /// </summary>
    private void TryEndpoint(IAudioEndpointVolume? ev, Action<IAudioEndpointVolume> act)
    {
        if (ev == null) return;
        try { act(ev); } catch (Exception ex) { _log.Warn("Audio endpoint set failed: " + ex.Message); }
    }
    private static float Clamp(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    /// <summary>
    /// References are cleared before the objects are released, so no setter can reach a released
    /// object after this. Boost and name caches are untouched.
    /// </summary>
    private void ReleaseCache()
    {
        _renderVol = null; _captureVol = null;
        _renderMeter = null; _captureMeter = null;
        _sessionVols.Clear(); _sessionMeters.Clear();
        foreach (var o in _comToRelease) SafeRelease(o);
        _comToRelease.Clear();
    }

    /// <summary>
    /// A full reset that also forgets the device id and the probe time, so the next snapshot probes
    /// immediately.
    /// </summary>
    private void ResetMicrophoneBoost()
    {
        ReleaseMicrophoneBoostControl(false);
    }

    /// <summary>
    /// keepDeviceId true drops only the control objects and keeps the id and timer, which holds a
    /// failing device to one probe a minute.
    /// </summary>
    private void ReleaseMicrophoneBoostControl(bool keepDeviceId)
    {
        SafeRelease(_captureBoostMute);
        SafeRelease(_captureBoost);
        _captureBoostMute = null;
        _captureBoost = null;
        _captureBoostMinDb = _captureBoostMaxDb = _captureBoostStepDb = 0f;
        _captureBoostChannels = 0;
        if (!keepDeviceId)
        {
            _captureBoostDeviceId = null;
            _captureBoostNextProbeUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Non-COM values and null are ignored, and a failed release is swallowed, so this can be
    /// called from any finally.
    /// </summary>
    private static void SafeRelease(object? o)
    {
        if (o != null && Marshal.IsComObject(o))
            try { Marshal.ReleaseComObject(o); } catch { }
    }

    /// <summary>
    /// Frees snapshot objects first, then the boost control, which ReleaseCache does not cover.
    /// </summary>
    public void Dispose() { ReleaseCache(); ResetMicrophoneBoost(); }

    /// <summary>
    /// Holds a found control while the walk goes on. The owner, InspectBoostPart or later
    /// ResolveMicrophoneBoost, must release Volume and Mute.
    /// </summary>
    private sealed class BoostCandidate
    {
        public IAudioVolumeLevel? Volume;
        public IAudioMute? Mute;
        public float MinDb;
        public float MaxDb;
        public float StepDb;
        public uint Channels;
        /// <summary>
        /// Ranking value from InspectBoostPart: 100000 for a boost-like name plus the maximum dB
        /// times 100.
        /// </summary>
        public int Score;
        public string Name = "";
    }

    /// <summary>
    /// Name is the possibly shortened label for display, FullName the friendly name, and Id what
    /// SetDefaultEndpoint takes.
    /// </summary>
    public sealed record AudioEndpointChoice(string Id, string Name, string FullName, bool IsDefault);
}
