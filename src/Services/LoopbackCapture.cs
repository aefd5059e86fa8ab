using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PelsaTo.App.Services;

/// <summary>
/// System audio for recordings: WASAPI loopback of the default output device, converted by the
/// shared-mode engine to 16-bit PCM. The capture thread appends packets; Drain hands everything
/// since the previous call to the recorder thread.
///
/// Loopback delivers no packets while nothing plays, so the gaps are filled with zeros against
/// the clock. Otherwise the sound after a pause would slide forward and drift from the picture.
/// </summary>
public sealed class LoopbackCapture : IDisposable
{
    // Packets reach the capture thread up to about one buffer (100 ms by default) late, so Drain
    // fills silence only up to this far behind the clock; a late packet then still fits behind.
    private const double DrainLagSeconds = 0.2;
    // Gaps shorter than this between packets are jitter, not silence.
    private const double GapSeconds = 0.02;

    private readonly object _lock = new();
    private readonly MemoryStream _pending = new();
    private WasapiRecorder? _recorder;
    private long _startTicks;
    // Bytes handed out plus bytes pending: the position on the audio timeline.
    private long _position;
    private int _blockAlign;

    public bool Active { get; private set; }
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }

    public bool Start()
    {
        try
        {
            var rec = new WasapiRecorderBuilder().WithLoopbackCapture().WithFormat(new WaveFormat(48000, 16, 2)).Build();
            _recorder = rec;
            // Drain's bytes go into the AVI as 16-bit PCM, so any other delivered format is refused.
            if (rec.WaveFormat.BitsPerSample != 16) return false;
            SampleRate = rec.WaveFormat.SampleRate;
            Channels = rec.WaveFormat.Channels;
            _blockAlign = Channels * 2;
            rec.DataAvailable += OnData;
            // Active before the first packet can arrive, so none is dropped.
            lock (_lock) { _startTicks = Stopwatch.GetTimestamp(); Active = true; }
            rec.StartRecording();
            return true;
        }
        catch
        {
            // No device, no COM (ole32 is missing outside Windows): the caller records video only.
            lock (_lock) Active = false;
            return false;
        }
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        lock (_lock)
        {
            if (!Active) return;
            // qpcPosition is the time of the packet's first frame in 100 ns units; without it the
            // packet is taken to end now.
            double at = (flags & AudioClientBufferFlags.TimestampError) == 0 && qpcPosition > 0
                ? (qpcPosition - _startTicks * 1e7 / Stopwatch.Frequency) / 1e7
                : SecondsSinceStart() - (double)buffer.Length / _blockAlign / SampleRate;
            long due = BytesAt(at);
            if (due - _position > BytesAt(GapSeconds)) Pad(due - _position);
            // Whole blocks only, so Drain never splits a sample frame.
            int n = buffer.Length - buffer.Length % _blockAlign;
            if ((flags & AudioClientBufferFlags.Silent) != 0) Pad(n);
            else { _pending.Write(buffer[..n]); _position += n; }
        }
    }

    /// <summary>Audio since the previous call as 16-bit interleaved PCM; empty when inactive.</summary>
    public byte[] Drain()
    {
        lock (_lock)
        {
            if (!Active) return Array.Empty<byte>();
            long due = BytesAt(SecondsSinceStart() - DrainLagSeconds);
            if (due > _position) Pad(due - _position);
            var bytes = _pending.ToArray();
            _pending.SetLength(0);
            return bytes;
        }
    }

    private double SecondsSinceStart() => (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;

    // Whole blocks from the start to the given time; negative times count as the start.
    private long BytesAt(double seconds) => (long)(Math.Max(0, seconds) * SampleRate) * _blockAlign;

    private void Pad(long count)
    {
        _pending.Write(new byte[count]);
        _position += count;
    }

    public void Dispose()
    {
        lock (_lock) { Active = false; _pending.SetLength(0); }
        var rec = _recorder;
        _recorder = null;
        if (rec == null) return;
        try { rec.DataAvailable -= OnData; } catch { }
        try { rec.StopRecording(); } catch { }
        try { rec.Dispose(); } catch { }
    }
}
