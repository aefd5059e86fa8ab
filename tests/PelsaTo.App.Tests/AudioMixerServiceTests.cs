using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

/// <summary>
/// Linux has no Core Audio: every COM activation fails, which drives the service down the
/// error paths it takes on a Windows machine without audio devices.
/// </summary>
[Collection("AppState")]
public class AudioMixerServiceTests
{
    private static (AudioMixerService svc, LoggingService log) Create()
    {
        TestSetup.FreshDataDir();
        var log = new LoggingService();
        return (new AudioMixerService(log), log);
    }

    private static string ReadLog(LoggingService log) =>
        Directory.Exists(log.LogDirectory)
            ? string.Concat(Directory.GetFiles(log.LogDirectory, "PELSATO_*.log").Select(File.ReadAllText))
            : "";

    [Fact]
    public void SnapshotWithoutCoreAudioLeavesAnEmptyMixer()
    {
        var (svc, log) = Create();
        var snap = svc.Snapshot();
        Assert.False(svc.Available);
        Assert.Null(snap.Render);
        Assert.Null(snap.Capture);
        Assert.Null(snap.MicrophoneBoost);
        Assert.Empty(snap.Sessions);
        Assert.Contains("Audio mixer snapshot failed", ReadLog(log));

        // With no handles from the failed snapshot the setters and meters do nothing.
        svc.SetRenderVolume(0.5f);
        svc.SetCaptureMute(true);
        svc.SetSessionVolume("x", 1f);
        svc.SetSessionMute("x", true);
        Assert.Equal(0f, svc.GetRenderPeak());
        Assert.Equal(0f, svc.GetCapturePeak());
        Assert.Equal(0f, svc.GetSessionPeak("x"));
        Assert.False(svc.SetMicrophoneBoost(12f));
        svc.Dispose();
        svc.Dispose();
    }

    [Theory]
    [InlineData(false)]
    public void ListEndpointsIsEmptyWithoutCoreAudio(bool capture)
    {
        var (svc, log) = Create();
        Assert.Empty(svc.ListEndpoints(capture));
        Assert.Contains("Listing audio endpoints failed", ReadLog(log));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("{0.0.0.00000000}.{x}", true)]
    public void SetDefaultEndpointFailsSafely(string id, bool logged)
    {
        var (svc, log) = Create();
        Assert.False(svc.SetDefaultEndpoint(id, capture: true));
        Assert.Equal(logged, ReadLog(log).Contains("Default audio device"));
    }

    [Theory]
    [InlineData(true, "Toggle eCapture mute failed")]
    [InlineData(false, "Toggle eRender mute failed")]
    public void MuteTogglesReturnNullWhenTheEndpointIsUnreachable(bool capture, string line)
    {
        var (svc, log) = Create();
        // Null tells App not to play the mute chime.
        Assert.Null(capture ? svc.ToggleCaptureMute() : svc.ToggleRenderMute());
        Assert.Contains(line, ReadLog(log));
    }
}
