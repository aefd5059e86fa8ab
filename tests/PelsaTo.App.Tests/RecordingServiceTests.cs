using System.Drawing;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

// Start is only called with areas under 16x16: a real start runs the GDI+ capture loop, whose
// failure on a background thread would end the test host.
[Collection("AppState")]
public class RecordingServiceTests
{
    private static string TempDir() => Path.Combine(Path.GetTempPath(), "pelsato-rec-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Start_TooSmallArea_Fails()
    {
        var dir = TempDir();
        var rec = new RecordingService(new LoggingService());
        // 17x15 is rounded down to 16x14 before the size check.
        var r = rec.Start("region", new Rectangle(0, 0, 17, 15), dir, 30, captureAudio: true);
        Assert.False(r.Success);
        Assert.Equal("Recording area is too small.", r.Error);
        Assert.False(rec.IsRecording);
        Assert.False(Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any());
    }

    [Fact]
    public void Stop_WhenIdle()
    {
        var rec = new RecordingService(new LoggingService());
        int raised = 0;
        rec.StateChanged += () => raised++;
        var r = rec.Stop();
        Assert.False(r.Success);
        Assert.Equal("Not recording.", r.Error);
        Assert.Equal(0, raised);
        rec.Dispose();
    }

    [Fact]
    public void Exports_WithoutFrames_Fail()
    {
        var dir = TempDir();
        var rec = new RecordingService(new LoggingService());
        Assert.Equal("No frames.", rec.CreateGifFromFrames(new List<byte[]>(), 0, 0, dir, 30, 10, 640).Error);
        Assert.Equal("No frames.", rec.SaveTrimmedVideo(new List<byte[]>(), 0, 0, dir, 30).Error);
        Assert.False(Directory.Exists(dir));
    }
}
