using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class RecSoundServiceTests
{
    [Fact]
    public void Play_ThemesSynthesise()
    {
        TestSetup.FreshDataDir();
        var log = new LoggingService();
        var file = Path.Combine(log.LogDirectory, $"PELSATO_{DateTime.Now:yyyyMMdd}.log");
        string Log() => File.Exists(file) ? File.ReadAllText(file) : "";
        var snd = new RecSoundService(log);

        // "None", blanks, unknown keys and zero volume play nothing at all.
        snd.Play("None", true, 70);
        snd.Play("", true, 70);
        snd.Play("Nope", true, 70);
        snd.Play("Blip", true, 0);
        Thread.Sleep(500);
        Assert.DoesNotContain("Rec sound", Log());

        // Every theme synthesises in both directions; here winmm is missing, so each play then
        // logs "Rec sound play failed".
        foreach (var key in RecSoundService.ThemeKeys) { snd.Play(key, true, 70); snd.Play(key, false, 70); }
        int expected = 2 * RecSoundService.ThemeKeys.Length;
        for (int i = 0; i < 50 && CountPlays(Log()) < expected; i++) Thread.Sleep(100);
        Assert.Equal(expected, CountPlays(Log()));
        Assert.DoesNotContain("Rec sound synth failed", Log());
    }

    private static int CountPlays(string log) => log.Split("Rec sound play failed").Length - 1;
}
