/*
 * Exercises CaptureService's file handling without taking any screen grab: resolving the save
 * folder from settings, copying an existing capture into it, and clearing the capture temp folder.
 * Each test builds its service through Make, which resets the data directory and gives the service
 * a closure over one AppSettings object. Because of that closure, a test can change settings after
 * construction and see the effect. The AppState collection keeps these tests from running in
 * parallel with others that share that state.
 */
using System.Text.RegularExpressions;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

/// <summary>The grabs need GDI+ and user32; the save folder, save-later and temp cleanup don't.</summary>
[Collection("AppState")]
public sealed class CaptureServiceTests
{
    /// <summary>
    /// Creates a unique, empty folder under the system temp path, so tests never see each other's
    /// files.
    /// </summary>
    private static string NewTemp() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelsato-cap-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The settings lambda returns the same instance on every call, which is what lets a test edit
    /// SaveDirectory after the service exists.
    /// </summary>
    private static (CaptureService svc, AppSettings settings) Make(string saveDir)
    {
        TestSetup.FreshDataDir();
        var settings = new AppSettings();
        settings.Capture.SaveDirectory = saveDir;
        return (new CaptureService(new LoggingService(), () => settings), settings);
    }

    [Fact]
    public void ResolveSaveDirectory_ExpandsVariables()
    {
        var root = NewTemp();
        // The variable is process-wide; the AppState collection keeps other tests from running
        // while it is set.
        Environment.SetEnvironmentVariable("CAPTURE_TEST_ROOT", root);
        var (svc, settings) = Make("%CAPTURE_TEST_ROOT%/shots");
        // The forward slash stays as typed, so the expected value is built with the same separator
        // rather than with Path.Combine.
        Assert.Equal(root + "/shots", svc.ResolveSaveDirectory());

        // The settings are read per call, so a change on the same instance shows at once.
        settings.Capture.SaveDirectory = "%CAPTURE_TEST_ROOT%/other";
        Assert.Equal(root + "/other", svc.ResolveSaveDirectory());
    }

    [Theory]
    [InlineData("   ")]
    public void ResolveSaveDirectory_Blank_FallsBackToDefault(string typed)
    {
        var (svc, _) = Make(typed);
        // Whitespace-only input resolves to the expanded default of a fresh CaptureSettings, not
        // to an empty path.
        Assert.Equal(Environment.ExpandEnvironmentVariables(new CaptureSettings().SaveDirectory), svc.ResolveSaveDirectory());
    }

    [Fact]
    public void SaveExisting_CopiesIntoSaveFolder()
    {
        var root = NewTemp();
        var src = Path.Combine(root, "temp.png");
        byte[] bytes = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        File.WriteAllBytes(src, bytes);
        // Two levels that don't exist yet, so a pass shows that SaveExisting creates the folder.
        var saveDir = Path.Combine(root, "not", "yet");
        var (svc, _) = Make(saveDir);

        var r = svc.SaveExisting(src);

        Assert.True(r.Success);
        Assert.True(r.Saved);
        Assert.Equal(saveDir, Path.GetDirectoryName(r.Path));
        // The name is PELSATO_ followed by eight digits, an underscore and six digits, with an
        // optional _n suffix.
        Assert.Matches(new Regex(@"^PELSATO_\d{8}_\d{6}(_\d+)?\.png$"), Path.GetFileName(r.Path));
        Assert.Equal(bytes, File.ReadAllBytes(r.Path!));
        // The source stays in place: the save is a copy, not a move.
        Assert.True(File.Exists(src));
    }

    [Fact]
    public void SaveExisting_Twice_NeverOverwrites()
    {
        var root = NewTemp();
        var src = Path.Combine(root, "temp.png");
        File.WriteAllBytes(src, new byte[] { 1 });
        var (svc, _) = Make(Path.Combine(root, "shots"));

        var a = svc.SaveExisting(src).Path;
        var b = svc.SaveExisting(src).Path;

        // Both saves can fall in the same second and get the same stamp, so different paths show
        // that the second save never replaced the first file.
        Assert.NotEqual(a, b);
        Assert.True(File.Exists(a) && File.Exists(b));
    }

    [Fact]
    public void SaveExisting_MissingSource_ReturnsNullPath()
    {
        var root = NewTemp();
        var saveDir = Path.Combine(root, "shots");
        var (svc, _) = Make(saveDir);

        var r = svc.SaveExisting(Path.Combine(root, "gone.png"));

        Assert.False(r.Success);
        Assert.Null(r.Path);
        Assert.False(string.IsNullOrEmpty(r.Error));
        // Passes whether the folder was never created or was created and left empty.
        Assert.False(Directory.Exists(saveDir) && Directory.EnumerateFiles(saveDir).Any());
    }

    [Fact]
    public void ClearTempCaptures_EmptiesOnlyTheCaptureTempFolder()
    {
        var root = NewTemp();
        var (svc, _) = Make(root);
        // Uses the shared PELSATO folder under the system temp path, since that is where the
        // captures subfolder is cleared.
        var tempRoot = Path.Combine(Path.GetTempPath(), "PELSATO");
        var captures = Directory.CreateDirectory(Path.Combine(tempRoot, "captures")).FullName;
        var temp = Path.Combine(captures, "PELSATO_test.png");
        var saved = Path.Combine(root, "PELSATO_saved.png");
        // This file sits beside captures, not inside it, and must survive the clear; its GUID name
        // avoids clashing with other files, and finally removes it.
        var ocrWork = Path.Combine(tempRoot, "capture-test-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, "x");
        File.WriteAllText(saved, "x");
        File.WriteAllText(ocrWork, "x");
        try
        {
            svc.ClearTempCaptures();

            Assert.False(File.Exists(temp));
            Assert.True(File.Exists(saved));
            Assert.True(File.Exists(ocrWork));
            // No assertion follows: this step fails only if the repeat call throws.
            svc.ClearTempCaptures(); // folder already gone
        }
        finally { File.Delete(ocrWork); }
    }
}
