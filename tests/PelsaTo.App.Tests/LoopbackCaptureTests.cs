using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

public class LoopbackCaptureTests
{
    // Without WASAPI (no ole32 here) Start must report failure rather than throw, and the object
    // must go through RecordingService's fallback sequence: Drain, then Dispose, possibly twice.
    [Fact]
    public void Start_OnLinux_FailsCleanly()
    {
        var lc = new LoopbackCapture();
        Assert.False(lc.Start());
        Assert.False(lc.Active);
        var pcm = lc.Drain();
        Assert.NotNull(pcm);
        Assert.Empty(pcm);
        lc.Dispose();
        lc.Dispose();
    }
}
