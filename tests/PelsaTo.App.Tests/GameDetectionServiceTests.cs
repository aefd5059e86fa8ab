/*
 * Checks the scores and decisions that GameDetectionService.ScoreProcess gives for a fullscreen,
 * large-window process with the fixed pid 42. Only the Present flag, window state, name, path and
 * exclusion list vary between cases.
 */
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class GameDetectionServiceTests
{
    private static GameDetectionScore Score(string name, string path, bool hasPresent = true,
        bool minimized = false, bool hasWindow = true, params string[] excluded)
    {
        var cfg = new GameDetectionSettings { ExcludedExecutables = excluded.ToList() };
        // The service is disposed when Score returns, after the score has been taken.
        using var gd = new GameDetectionService(new LoggingService(), () => cfg);
        return gd.ScoreProcess(42, name, path, "title", hasPresent, fullscreen: true, largeWindow: true,
            gpuHigh: false, hasWindow: hasWindow, minimized: minimized);
    }

    [Fact]
    public void Present_TipsAFullscreenWindowOverTheThreshold()
    {
        var sc = Score("game.exe", @"D:\Stuff\game.exe");
        // With the flags fixed here the score is 80 with Present and 45 without, so the 35 points
        // alone decide between auto-show and Reject.
        Assert.Equal(80, sc.Score);
        Assert.True(sc.AutoShow);
        Assert.Contains("present(+35)", sc.MatchedRules);

        var without = Score("game.exe", @"D:\Stuff\game.exe", hasPresent: false);
        Assert.Equal(45, without.Score);
        Assert.Equal("Reject", without.Decision);
    }

    [Theory]
    [InlineData("pelsato.exe", false, true, "")]
    [InlineData("game.exe", true, true, "")]
    [InlineData("game.exe", false, false, "")]
    [InlineData("game.exe", false, true, "GAME.exe")]
    public void HardExclusion_WinsOverAnyScore(string name, bool minimized, bool hasWindow, string excluded)
    {
        // Each row trips one exclusion: the pelsato.exe name, a minimized window, no window, or an
        // excluded name that differs only in case. All of them sit under a Steam library path.
        var sc = Score(name, @"C:\Steam\steamapps\common\X\" + name, minimized: minimized,
            hasWindow: hasWindow, excluded: excluded.Length > 0 ? new[] { excluded } : Array.Empty<string>());
        Assert.False(sc.AutoShow);
    }

    [Fact]
    public void MediaPlayer_InGameLibrary_IsRejected()
    {
        // Under the same library path the media player still reaches 50, yet it is not shown.
        var sc = Score("vlc.exe", @"C:\Steam\steamapps\common\X\vlc.exe");
        Assert.Equal(50, sc.Score);
        Assert.False(sc.AutoShow);
    }
}
