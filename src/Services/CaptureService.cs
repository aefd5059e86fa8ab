using System.Drawing;
using System.Drawing.Imaging;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// Saved is false when DoNotSave wrote the grab to the temporary folder; Path then points there,
/// so the preview, the clipboard copy and "Copy last" still have a file.
/// </summary>
public sealed record CaptureResult(bool Success, string? Path, string? Error, bool Saved);

/// <summary>
/// Screenshots of the primary screen, a region or the foreground window, written as PNG with
/// Graphics.CopyFromScreen. The capture settings are read on every call. Nothing throws into the
/// callers: App's capture paths and the self-test have no catch, so a failure comes back as a
/// result with Success false.
/// </summary>
public sealed class CaptureService
{
    private readonly LoggingService _log;
    private readonly Func<AppSettings> _settings;

    /// <summary>
    /// OcrPackService keeps its work files directly under %TEMP%\PELSATO, so unsaved captures get
    /// a folder of their own that ClearTempCaptures can empty.
    /// </summary>
    private static string TempDir => Path.Combine(Path.GetTempPath(), "PELSATO", "captures");

    public CaptureService(LoggingService log, Func<AppSettings> settings)
    {
        _log = log;
        _settings = settings;
    }

    public CaptureResult CaptureFullScreen()
    {
        try
        {
            // The primary screen only, the same one that "full" recording takes.
            var b = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
            return Grab(b);
        }
        catch (Exception ex) { return Failed("Full-screen capture failed.", ex); }
    }

    /// <summary>
    /// Device pixels in virtual-screen space, so x and y are negative left of or above the primary
    /// monitor.
    /// </summary>
    public CaptureResult CaptureRegion(int x, int y, int width, int height)
    {
        try
        {
            // The area picker has only just closed; give the screen a frame to redraw without it.
            Thread.Sleep(60);
            return Grab(new Rectangle(x, y, width, height));
        }
        catch (Exception ex) { return Failed("Region capture failed.", ex); }
    }

    /// <summary>
    /// The foreground window's rectangle. The window passed as exclude (the settings window) is
    /// refused, as "window" recording does; IntPtr.Zero excludes nothing.
    /// </summary>
    public CaptureResult CaptureActiveWindow(IntPtr exclude)
    {
        try
        {
            var fg = NativeMethods.GetForegroundWindow();
            if (fg == IntPtr.Zero || fg == exclude || !NativeMethods.GetWindowRect(fg, out var r))
                return new CaptureResult(false, null, "Could not get the target window (focus a non-PELSATO window).", false);
            return Grab(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
        }
        catch (Exception ex) { return Failed("Window capture failed.", ex); }
    }

    /// <summary>
    /// The preview's Save for an unsaved capture. The file is copied, not moved: the temporary
    /// file stays behind "Copy last" until ClearTempCaptures removes it at exit.
    /// </summary>
    public CaptureResult SaveExisting(string path)
    {
        try
        {
            // Checked first so a vanished temp file leaves no empty save folder behind.
            if (!File.Exists(path)) return new CaptureResult(false, null, "The capture file no longer exists.", false);
            string dest = RecordingService.UniquePath(ResolveSaveDirectory(), "png");
            File.Copy(path, dest);
            _log.Info("Capture saved: " + dest);
            return new CaptureResult(true, dest, null, true);
        }
        catch (Exception ex) { return Failed("Saving the capture failed.", ex); }
    }

    public string ResolveSaveDirectory()
    {
        var dir = _settings().Capture.SaveDirectory;
        // TxtSaveDir stores whatever is typed, so a cleared box falls back to the default folder.
        if (string.IsNullOrWhiteSpace(dir)) dir = new CaptureSettings().SaveDirectory;
        return Environment.ExpandEnvironmentVariables(dir);
    }

    /// <summary>Deletes the DoNotSave captures. Locked files are skipped; runs at exit.</summary>
    public void ClearTempCaptures()
    {
        try
        {
            var dir = TempDir;
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                try { File.Delete(f); } catch { }
            }
            // Fails while a locked file is left; the next exit tries again.
            try { Directory.Delete(dir); } catch { }
        }
        catch (Exception ex) { _log.Warn("Clearing temporary captures failed: " + ex.Message); }
    }

    private CaptureResult Grab(Rectangle rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
            return new CaptureResult(false, null, "Capture area is empty.", false);
        bool save = !_settings().Capture.DoNotSave;
        string path = RecordingService.UniquePath(save ? ResolveSaveDirectory() : TempDir, "png");
        using (var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(rect.X, rect.Y, 0, 0, rect.Size, CopyPixelOperation.SourceCopy);
            // Format only ever holds "png" (the default; nothing sets another), so PNG is written.
            bmp.Save(path, ImageFormat.Png);
        }
        _log.Info($"Capture {rect.Width}x{rect.Height} at ({rect.X},{rect.Y}) -> {path}" + (save ? "" : " (not saved)"));
        return new CaptureResult(true, path, null, save);
    }

    private CaptureResult Failed(string what, Exception ex)
    {
        _log.Error(what, ex);
        return new CaptureResult(false, null, ex.Message, false);
    }
}
