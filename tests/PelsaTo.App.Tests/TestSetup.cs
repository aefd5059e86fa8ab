using System.Runtime.CompilerServices;

namespace PelsaTo.App.Tests;

internal static class TestSetup
{
    /// <summary>
    /// On Linux ApplicationData is XDG_CONFIG_HOME; pointing it at a fresh folder before AppPaths
    /// is first touched keeps the tests' settings and logs away from the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelsato-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        DefaultDir = Path.Combine(dir, "PELSATO");
    }

    /// <summary>AppPaths.DefaultDir as the app sees it.</summary>
    internal static string DefaultDir { get; private set; } = "";

    /// <summary>Points the data-folder pointer at a fresh temp folder and returns it.</summary>
    internal static string FreshDataDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelsato-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DefaultDir);
        File.WriteAllText(Path.Combine(DefaultDir, "datadir.txt"), dir);
        return dir;
    }
}

/// <summary>Tests that use the data-folder pointer or Loc's static state run one at a time.</summary>
[CollectionDefinition("AppState", DisableParallelization = true)]
public sealed class AppStateCollection { }
