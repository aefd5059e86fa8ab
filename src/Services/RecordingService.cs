/*
 * Records a screen rectangle to an MJPEG AVI and builds GIFs or trimmed AVIs from JPEG frame
 * lists. Start checks and normalises its inputs and may start loopback audio. It then opens the
 * writer and launches a background thread that captures, encodes and writes a frame, then drains
 * audio, until a volatile flag is set. Stop sets that flag under the lock, joins the thread,
 * appends leftover audio, then finalises and disposes the writer and clears the shared fields.
 * StateChanged fires after a successful Start and after each completed Stop. The export methods
 * don't touch recording state and share only UniquePath naming.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

/// <summary>
/// Success comes with Path set; a failure comes with Error set and Path null.
/// </summary>
public sealed record RecordResult(bool Success, string? Path, string? Error);

/// <summary>
/// Recording of a capture area as MJPEG-in-AVI at a user-chosen FPS (capped at 60).
/// A background thread grabs the (aligned) rectangle with Graphics.CopyFromScreen, JPEG-encodes it
/// and appends it via AviMjpegWriter, paced with an absolute-time schedule. Rectangle is stable per
/// recording so the AVI header size stays valid.
/// Also supports GIF export and trimmed video from a list of JPEG frames.
///
/// Audio: when captureAudio is on, a loopback recorder runs alongside and its raw PCM is drained
/// into the AVI once per frame, right after the video frame. Falls back to video-only when
/// loopback is unavailable.
/// </summary>
public sealed class RecordingService : IDisposable
{
    private readonly LoggingService _log;
    private readonly object _gate = new();
    private Thread? _thread;
    /// <summary>
    /// Volatile so the capture thread sees a flag set by Stop on another thread without relying on
    /// a cached value.
    /// </summary>
    private volatile bool _stop;
    private AviMjpegWriter? _writer;
    private LoopbackCapture? _loopback;
    private Stopwatch? _sw;
    /// <summary>
    /// Set in Start before the thread launches; the capture loop reads it once to build its encoder
    /// parameters.
    /// </summary>
    private long _jpegQuality = 80L;

    public bool IsRecording { get; private set; }
    public string Mode { get; private set; } = "";
    /// <summary>
    /// Reset in Start and incremented only by the capture thread after each written frame.
    /// </summary>
    public int FrameCount { get; private set; }
    public bool HasAudio { get; private set; }
    /// <summary>
    /// After Stop the stopwatch is stopped, so this holds the final duration until the next Start.
    /// </summary>
    public TimeSpan Elapsed => _sw?.Elapsed ?? TimeSpan.Zero;
    /// <summary>Path of the AVI of the last started recording.</summary>
    public string? LastOutputPath { get; private set; }
    /// <summary>
    /// Raised on the thread that called Start or Stop; after a capture failure that is a
    /// thread-pool thread.
    /// </summary>
    public event Action? StateChanged;

    public RecordingService(LoggingService log) => _log = log;

    public RecordResult Start(string mode, Rectangle rect, string outDir, int fps,
                              int jpegQuality = 80, bool captureAudio = false)
    {
        lock (_gate)
        {
            if (IsRecording) return new RecordResult(false, null, "Already recording.");
            // Clearing the low bit rounds odd sizes down, so 1921x1081 becomes 1920x1080, before
            // the 16-pixel minimum is checked.
            int w = rect.Width & ~1, hgt = rect.Height & ~1; // even dims for MJPEG
            if (w < 16 || hgt < 16) return new RecordResult(false, null, "Recording area is too small.");
            rect = new Rectangle(rect.X, rect.Y, w, hgt);
            fps = Math.Clamp(fps, 1, 60);
            _jpegQuality = Math.Clamp(jpegQuality, 30, 95);

            LoopbackCapture? loopback = null;
            if (captureAudio)
            {
                var lc = new LoopbackCapture();
                // If loopback fails to start it is disposed and recording continues without audio
                // rather than failing.
                if (lc.Start()) loopback = lc;
                else { lc.Dispose(); _log.Warn("Loopback audio unavailable; recording video only."); }
            }

            string path;
            try
            {
                Directory.CreateDirectory(outDir);
                path = UniquePath(outDir, "avi");
                // Zero sample rate and channels give the writer a video-only stream.
                _writer = loopback is { Active: true }
                    ? new AviMjpegWriter(path, w, hgt, fps, loopback.SampleRate, loopback.Channels)
                    : new AviMjpegWriter(path, w, hgt, fps, 0, 0);
            }
            catch (Exception ex)
            {
                // On failure nothing has been assigned except possibly _writer, and IsRecording
                // stays false.
                try { loopback?.Dispose(); } catch { }
                _log.Error("Recording start failed.", ex);
                return new RecordResult(false, null, ex.Message);
            }

            _loopback = loopback;
            HasAudio = loopback is { Active: true };
            Mode = mode; FrameCount = 0;
            LastOutputPath = path;
            _stop = false;
            // The stopwatch starts before the thread, so the capture loop paces frames against
            // this moment.
            _sw = Stopwatch.StartNew();
            IsRecording = true;
            // The rectangle and fps are captured here and fixed for the whole recording, matching
            // the size written into the AVI header.
            _thread = new Thread(() => CaptureLoop(rect, fps)) { IsBackground = true, Name = "PELSATORecorder" };
            _thread.Start();
            _log.Info($"Recording started ({mode}, {w}x{hgt} @ {fps}fps) -> {path}");
        }
        // Raised after releasing _gate, so handlers run without holding the lock.
        StateChanged?.Invoke();
        return new RecordResult(true, LastOutputPath, null);
    }

    private void CaptureLoop(Rectangle rect, int fps)
    {
        var jpegCodec = JpegEncoder();
        var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, _jpegQuality);
        double intervalMs = 1000.0 / fps;
        long frame = 0;
        try
        {
            // One bitmap is reused; each frame overwrites it fully before it is encoded.
            using var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format24bppRgb);
            while (!_stop)
            {
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(rect.X, rect.Y, 0, 0, new Size(rect.Width, rect.Height), CopyPixelOperation.SourceCopy);
                byte[] jpegBytes;
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, jpegCodec, ep);
                    jpegBytes = ms.ToArray();
                }
                // _writer is read without the lock; Stop clears it only after joining this thread.
                _writer?.AddFrame(jpegBytes);
                FrameCount++;
                // Add the audio captured during this frame interval right after its video frame,
                // so the file interleaves naturally for any media player.
                if (_loopback is { Active: true })
                {
                    var audio = _loopback.Drain();
                    if (audio.Length > 0) _writer?.AddAudio(audio);
                }

                frame++;
                // Deadlines are measured from the start rather than the previous frame: at 30 fps
                // frame 3 is due at 100 ms, and an elapsed 90 ms gives a 10 ms sleep.
                double target = frame * intervalMs;      // absolute pacing, no drift
                int wait = (int)(target - (_sw?.Elapsed.TotalMilliseconds ?? target));
                // When capture runs late the wait is zero or negative, so no sleep happens and the
                // loop catches up; waits of 1 ms or less are skipped too.
                if (wait > 1) Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends capture. Stop runs off this thread, since it joins it, so the file
            // is finalized and StateChanged tells callers that the recording ended.
            _log.Warn("Recording loop ended: " + ex.Message);
            // Stop joins the capture thread, so calling it from this thread would wait on itself.
            ThreadPool.QueueUserWorkItem(_ => Stop());
        }
    }

    public RecordResult Stop()
    {
        Thread? thread;
        AviMjpegWriter? writer;
        LoopbackCapture? loopback;
        lock (_gate)
        {
            if (!IsRecording) return new RecordResult(false, null, "Not recording.");
            // Only the flag and references are handled under the lock; the slow join and
            // finalisation run outside it.
            _stop = true;
            thread = _thread;
            writer = _writer;
            loopback = _loopback;
        }
        // The join waits at most 3 seconds before finalisation continues.
        try { thread?.Join(3000); } catch { }
        try
        {
            if (loopback is { Active: true })
            {
                // Audio buffered after the last frame is appended so the end of the sound is kept.
                var tail = loopback.Drain();
                if (tail.Length > 0) writer?.AddAudio(tail);
            }
        }
        catch { }
        // A finalisation error is only logged, and disposal still runs.
        try { writer?.Finish(); } catch (Exception ex) { _log.Warn("AVI finalize failed: " + ex.Message); }
        try { writer?.Dispose(); } catch { }
        try { loopback?.Dispose(); } catch { }
        lock (_gate)
        {
            // Mode, FrameCount, HasAudio and LastOutputPath are kept so callers can show the
            // finished recording.
            IsRecording = false;
            _writer = null;
            _loopback = null;
            _thread = null;
            _sw?.Stop();
        }
        _log.Info($"Recording stopped: {LastOutputPath} ({FrameCount} frames, {Elapsed.TotalSeconds:F1}s)");
        StateChanged?.Invoke();
        // Success with the path is returned once teardown has run, whatever the outcome of
        // finalisation.
        return new RecordResult(true, LastOutputPath, null);
    }

    /// <summary>Trim → GIF: decodes the frame range, decimates it to gifFps and caps the width
    /// at maxWidth. Returns the GIF path.</summary>
    public RecordResult CreateGifFromFrames(IReadOnlyList<byte[]> jpegs, int startFrame, int endFrame,
                                            string outDir, int sourceFps, int gifFps, int maxWidth)
    {
        try
        {
            if (jpegs.Count == 0) return new RecordResult(false, null, "No frames.");
            // Indices are clamped into range, and end is never before start, so for 100 frames a
            // range of 90 to 200 becomes 90 to 99.
            startFrame = Math.Clamp(startFrame, 0, jpegs.Count - 1);
            endFrame = Math.Clamp(endFrame, startFrame, jpegs.Count - 1);
            sourceFps = Math.Clamp(sourceFps, 1, 60);
            gifFps = Math.Clamp(gifFps, 2, 25);
            // Frames are kept every step and shown for delayCs hundredths of a second: 30 fps to
            // 10 fps gives step 3 and 10 cs; 60 to 25 gives step 2 and 3 cs.
            int step = Math.Max(1, (int)Math.Round(sourceFps / (double)gifFps));
            int delayCs = Math.Max(2, (int)Math.Round(100.0 * step / sourceFps));

            var frames = new List<Bitmap>();
            try
            {
                for (int i = startFrame; i <= endFrame; i += step)
                {
                    using var ms = new MemoryStream(jpegs[i]);
                    using var src = new Bitmap(ms);
                    int w = src.Width, hgt = src.Height;
                    // Only downscaling happens, keeping the aspect ratio: 1920x1080 with maxWidth
                    // 640 becomes 640x360.
                    if (w > maxWidth) { hgt = (int)(hgt * (maxWidth / (double)w)); w = maxWidth; }
                    w &= ~1; hgt &= ~1;
                    if (w < 2 || hgt < 2) continue;
                    var scaled = new Bitmap(w, hgt, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, hgt);
                    }
                    frames.Add(scaled);
                    // Stops at 400 frames even if the range continues, to limit GIF size.
                    if (frames.Count >= 400) break; // GIF size guard
                }
                if (frames.Count == 0) return new RecordResult(false, null, "Could not build GIF frames.");
                string path = UniquePath(outDir, "gif");
                GifWriter.Save(path, frames, delayCs);
                _log.Info($"GIF created: {path} ({frames.Count} frames)");
                return new RecordResult(true, path, null);
            }
            finally
            {
                // Every scaled bitmap is disposed after saving, whether the save succeeded or
                // threw.
                foreach (var f in frames) f.Dispose();
            }
        }
        catch (Exception ex)
        {
            _log.Error("GIF creation failed.", ex);
            return new RecordResult(false, null, ex.Message);
        }
    }

    /// <summary>Trim-to-video: re-emit the frame slice as a MJPEG AVI.</summary>
    public RecordResult SaveTrimmedVideo(IReadOnlyList<byte[]> jpegs, int startFrame, int endFrame,
                                         string outDir, int fps)
    {
        try
        {
            if (jpegs.Count == 0) return new RecordResult(false, null, "No frames.");
            startFrame = Math.Clamp(startFrame, 0, jpegs.Count - 1);
            endFrame = Math.Clamp(endFrame, startFrame, jpegs.Count - 1);
            fps = Math.Clamp(fps, 1, 60);
            // Probe dims from the first frame.
            int w, hgt;
            // The first frame in the range sets the dimensions written to the AVI header for all
            // frames.
            using (var ms = new MemoryStream(jpegs[startFrame])) using (var bmp = new Bitmap(ms)) { w = bmp.Width; hgt = bmp.Height; }
            string path = UniquePath(outDir, "avi");
            using (var writer = new AviMjpegWriter(path, w, hgt, fps, 0, 0))
            {
                // JPEG bytes are copied as-is without re-encoding; the range includes both
                // endpoints.
                for (int i = startFrame; i <= endFrame; i++) writer.AddFrame(jpegs[i]);
                writer.Finish();
            }
            _log.Info($"Trimmed video saved: {path} ({endFrame - startFrame + 1} frames)");
            return new RecordResult(true, path, null);
        }
        catch (Exception ex)
        {
            _log.Error("Trim-to-video failed.", ex);
            return new RecordResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// First throws if no JPEG encoder is registered.
    /// </summary>
    private static ImageCodecInfo JpegEncoder() =>
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    internal static string UniquePath(string dir, string ext)
    {
        Directory.CreateDirectory(dir);
        // The stamp has one-second resolution; a clash at the same second gets suffixes such as
        // PELSATO_20240101_120000_1.avi, then _2.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string path = Path.Combine(dir, $"PELSATO_{stamp}.{ext}");
        int i = 1;
        while (File.Exists(path)) path = Path.Combine(dir, $"PELSATO_{stamp}_{i++}.{ext}");
        return path;
    }

    public void Dispose()
    {
        // Stops an active recording so the AVI is finalised, ignoring any error during teardown.
        try { if (IsRecording) Stop(); } catch { }
    }
}
