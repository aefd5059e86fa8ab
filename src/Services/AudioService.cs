/*
 * Immutable records bundled into one snapshot of audio state: render and capture devices,
 * microphone boost range, and per-process sessions.
 */
using System.Collections.Generic;

namespace PelsaTo.App.Services;

public sealed record AudioDeviceInfo(string Id, string Name, float Volume, bool Muted);
public sealed record MicrophoneBoostInfo(float LevelDb, float MinDb, float MaxDb, float StepDb);
public sealed record AudioSessionInfo(string Key, string Name, int Pid, float Volume, bool Muted, bool IsSystem);

public sealed class AudioSnapshot
{
    public AudioDeviceInfo Render { get; init; }
    public AudioDeviceInfo Capture { get; init; }
    public MicrophoneBoostInfo MicrophoneBoost { get; init; }
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check when the
    /// initializer omits it.
    /// </summary>
    public List<AudioSessionInfo> Sessions { get; init; } = [];
}
