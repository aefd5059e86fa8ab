/*
 * Tests SettingsService and the data folder, each against a fresh directory from
 * TestSetup.FreshDataDir. Load writes defaults when the file is missing, migrates the older quick*
 * translation keys, and moves an unparsable file aside as settings.json.broken-*. A file that
 * cannot be opened blocks saving, and save problems are raised only once through SaveProblem.
 * DataFolderTests checks that a datadir.txt pointer moves settings and logs, and that an unusable
 * pointer falls back to the default folder.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

/// <summary>
/// The shared xUnit collection keeps these tests from running in parallel with other tests that
/// reset the same data folder.
/// </summary>
[Collection("AppState")]
public class SettingsServiceTests
{
    private static (SettingsService Svc, string Dir) Fresh()
    {
        var dir = TestSetup.FreshDataDir();
        return (new SettingsService(new LoggingService()), dir);
    }

    [Fact]
    public void LoadSaveRoundTrip()
    {
        var (svc, _) = Fresh();
        var s = svc.Load();
        Assert.Equal("ja", s.Basic.Language);
        Assert.False(s.Basic.FirstRunCompleted);
        Assert.True(File.Exists(svc.SettingsPath));

        s.Basic.Language = "en";
        svc.Save(s);
        Assert.Equal("en", new SettingsService(new LoggingService()).Load().Basic.Language);
        var json = File.ReadAllText(svc.SettingsPath);
        Assert.Contains("\"basic\"", json);
        Assert.Contains("\"language\"", json);
    }

    [Fact]
    public void MigratesQuickFields()
    {
        var (svc, _) = Fresh();
        // The old quick* keys fill the new fields only when the new keys are absent; in the second
        // file the new keys are present and win.
        File.WriteAllText(svc.SettingsPath, """{"translation":{"quickTextColor":"#FF0000","quickThorough":false}}""");
        var t = svc.Load().Translation;
        Assert.Equal("#FF0000", t.TextColor);
        Assert.False(t.AlwaysTryOtherOcrLanguages);

        File.WriteAllText(svc.SettingsPath,
            """{"translation":{"quickTextColor":"#FF0000","quickThorough":false,"textColor":"#00FF00","alwaysTryOtherOcrLanguages":true}}""");
        t = svc.Load().Translation;
        Assert.Equal("#00FF00", t.TextColor);
        Assert.True(t.AlwaysTryOtherOcrLanguages);
    }

    [Theory]
    [InlineData("{ not json")]
    public void InvalidFileIsSetAside(string content)
    {
        var (svc, dir) = Fresh();
        File.WriteAllText(svc.SettingsPath, content);
        var s = svc.Load();
        Assert.Equal("ja", s.Basic.Language);
        // A corrupt file is not a lock, so saving stays allowed and later overwrites
        // settings.json, while the broken copy is left untouched.
        Assert.False(svc.SaveBlocked);
        var broken = Assert.Single(Directory.GetFiles(dir, "settings.json.broken-*"));
        Assert.Equal(content, File.ReadAllText(broken));

        svc.Save(s);
        Assert.Contains("\"basic\"", File.ReadAllText(svc.SettingsPath));
        Assert.Equal(content, File.ReadAllText(broken));
    }

    [Fact]
    public void LockedFileBlocksSaving()
    {
        var (svc, _) = Fresh();
        File.WriteAllText(svc.SettingsPath, "{}");
        var before = File.ReadAllBytes(svc.SettingsPath);
        Models.AppSettings s;
        // Holding the file with FileShare.None during Load makes the read fail, which sets
        // SaveBlocked; Save then leaves the bytes unchanged.
        using (new FileStream(svc.SettingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            s = svc.Load();
        Assert.True(svc.SaveBlocked);

        s.Basic.Language = "en";
        svc.Save(s);
        Assert.Equal(before, File.ReadAllBytes(svc.SettingsPath));

        // Reporting with no handler attached does not use up the report: of the two later calls,
        // exactly one raises SaveProblem, with true.
        svc.ReportIfBlocked();
        var raised = new List<bool>();
        svc.SaveProblem += raised.Add;
        svc.ReportIfBlocked();
        svc.ReportIfBlocked();
        Assert.Equal([true], raised);
    }

    [Fact]
    public void SaveFailureReportsOnce()
    {
        var (svc, _) = Fresh();
        // A directory at the settings path makes every write fail; two saves raise SaveProblem
        // once, with false rather than the blocked value true.
        Directory.CreateDirectory(svc.SettingsPath);
        var s = svc.Load();
        var raised = new List<bool>();
        svc.SaveProblem += raised.Add;
        svc.Save(s);
        svc.Save(s);
        Assert.Equal([false], raised);
    }
}

[Collection("AppState")]
public class DataFolderTests
{
    [Fact]
    public void PointerMovesData()
    {
        var dir = TestSetup.FreshDataDir();
        // The fresh data directory does not exist yet; constructing the services creates it.
        Assert.False(Directory.Exists(dir));
        Assert.Equal(Path.Combine(dir, "settings.json"), new SettingsService(new LoggingService()).SettingsPath);
        Assert.Equal(Path.Combine(dir, "logs"), new LoggingService().LogDirectory);
        Assert.True(Directory.Exists(dir));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BadPointerFallsBack(bool underFile)
    {
        TestSetup.FreshDataDir();
        var pointer = Path.Combine(TestSetup.DefaultDir, "datadir.txt");
        var target = "";
        // An empty pointer and a path under an existing file are both unusable targets.
        if (underFile)
        {
            var file = Path.GetTempFileName();
            target = Path.Combine(file, "data");
        }
        File.WriteAllText(pointer, target);
        Assert.Equal(Path.Combine(TestSetup.DefaultDir, "settings.json"), new SettingsService(new LoggingService()).SettingsPath);
    }
}
