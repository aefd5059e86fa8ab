/*
 * Checks LoggingService's daily files in its data directory. Each entry becomes one timestamped
 * line with a level tag. Old dated files are deleted when the service is constructed. Each day is
 * capped at 8 MB, after which one warning is written and further entries are dropped.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class LoggingServiceTests
{
    private static string TodayFile(LoggingService log) =>
        Path.Combine(log.LogDirectory, $"PELSATO_{DateTime.Now:yyyyMMdd}.log");

    [Fact]
    public void WritesDailyLines()
    {
        TestSetup.FreshDataDir();
        var log = new LoggingService();
        log.Info("one");
        log.Warn("two");
        log.Error("three", new Exception("x"));
        var lines = File.ReadAllLines(TodayFile(log));
        Assert.Equal(3, lines.Length);
        var stamp = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ";
        Assert.Matches(stamp + @"\[INFO\] one$", lines[0]);
        Assert.Matches(stamp + @"\[WARN\] two$", lines[1]);
        Assert.Matches(stamp + @"\[ERROR\] three :: System\.Exception: x$", lines[2]);
    }

    [Fact]
    public void PrunesOldFiles()
    {
        var logs = Path.Combine(TestSetup.FreshDataDir(), "logs");
        Directory.CreateDirectory(logs);
        string Day(int back) => Path.Combine(logs, $"PELSATO_{DateTime.Now.Date.AddDays(-back):yyyyMMdd}.log");
        // Only the file dated 15 days back should go; the 14-day-old file, a PELSATO_ name without
        // a date and an unrelated log all stay.
        var names = new[] { Day(15), Day(14), Path.Combine(logs, "PELSATO_x.log"), Path.Combine(logs, "other.log") };
        foreach (var n in names) File.WriteAllText(n, "x");
        _ = new LoggingService();
        Assert.Equal(names.Skip(1).Order(), Directory.GetFiles(logs).Order());
    }

    [Fact]
    public void CapsDay()
    {
        TestSetup.FreshDataDir();
        var log = new LoggingService();
        var path = TodayFile(log);
        // Fills today's file with exactly 8 MB of zero bytes, so the next write hits the cap.
        File.WriteAllBytes(path, new byte[8 * 1024 * 1024]);
        log.Info("dropped");
        var len = new FileInfo(path).Length;
        // Everything past the first 8 MB is what the service appended.
        var tail = File.ReadAllText(path)[(8 * 1024 * 1024)..];
        Assert.EndsWith("[WARN] Log reached 8 MB; further entries for today are dropped." + Environment.NewLine, tail);
        Assert.Single(tail.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        log.Info("dropped too");
        // Once the warning is written, later entries leave the file length unchanged.
        Assert.Equal(len, new FileInfo(path).Length);
    }
}
