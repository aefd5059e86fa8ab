using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

/// <summary>
/// winmm is missing on Linux, so a cue that reaches playback logs "Mute sound play failed":
/// the line shows that the cue was synthesized and handed to PlaySound.
/// </summary>
[Collection("AppState")]
public class MuteSoundServiceTests
{
    private const string PlayFailed = "Mute sound play failed";

    private static (MuteSoundService svc, LoggingService log) Create()
    {
        TestSetup.FreshDataDir();
        var log = new LoggingService();
        return (new MuteSoundService(log), log);
    }

    private static int CountPlayFailed(LoggingService log) =>
        Directory.Exists(log.LogDirectory)
            ? Directory.GetFiles(log.LogDirectory, "PELSATO_*.log")
                .SelectMany(File.ReadAllLines).Count(l => l.Contains(PlayFailed))
            : 0;

    private static int WaitForPlayFailed(LoggingService log, int atLeast)
    {
        for (var i = 0; i < 50 && CountPlayFailed(log) < atLeast; i++) Thread.Sleep(100);
        return CountPlayFailed(log);
    }

    [Fact]
    public void PlayHandsTheCueToPlaybackInTheBackground()
    {
        var (svc, log) = Create();
        svc.Play("Soft", true, 70);
        Assert.Equal(1, WaitForPlayFailed(log, 1));
    }

    [Theory]
    [InlineData("None", true, 70)]
    [InlineData("Unknown", true, 70)]
    public void SilentCasesNeverReachPlayback(string theme, bool muted, int volume)
    {
        var (svc, log) = Create();
        svc.Play(theme, muted, volume);
        // A playing cue afterwards marks when the silent call's own line would have landed.
        svc.Play("Soft", false, 70);
        WaitForPlayFailed(log, 1);
        Thread.Sleep(300);
        Assert.Equal(1, CountPlayFailed(log));
    }
}
