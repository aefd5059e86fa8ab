using System;
using System.IO;

namespace PelsaTo.App.Helpers
{
    /// <summary>
    /// Where PELSATO keeps its settings and logs. Defaults to %APPDATA%\PELSATO, but the user can
    /// relocate it: a small pointer file at the default location names the custom folder, and
    /// everything else resolves through here.
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>Always-%APPDATA% location of the pointer file.</summary>
        public static string DefaultDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELSATO");

        /// <summary>
        /// Always under DefaultDir, because it must be found before any custom folder is known.
        /// </summary>
        private static string PointerFile => Path.Combine(DefaultDir, "datadir.txt");

        /// <summary>The folder settings + logs live in right now (re-read each call).</summary>
        public static string DataDir
        {
            get
            {
                // Any failure reading the pointer or creating the custom folder falls through to
                // the default folder instead of throwing.
                try
                {
                    if (File.Exists(PointerFile))
                    {
                        var custom = File.ReadAllText(PointerFile).Trim();
                        if (!string.IsNullOrWhiteSpace(custom))
                        {
                            Directory.CreateDirectory(custom);
                            return custom;
                        }
                    }
                }
                catch { }
                // A failure here is swallowed too, so the getter never throws. The returned folder
                // may then not exist.
                try { Directory.CreateDirectory(DefaultDir); } catch { }
                return DefaultDir;
            }
        }

        /// <summary>The logs folder under the current data dir.</summary>
        public static string LogsDir => Path.Combine(DataDir, "logs");
        /// <summary>The settings file under the current data dir.</summary>
        public static string SettingsPath => Path.Combine(DataDir, "settings.json");

        /// <summary>Points the app at a new data folder (the caller moves the files). Returning to the
        ///  default just removes the pointer file.</summary>
        public static bool SetDataDir(string newDir)
        {
            try
            {
                Directory.CreateDirectory(DefaultDir);
                // Blank input, or a path that equals the default after GetFullPath (ignoring
                // case), resets by deleting the pointer.
                if (string.IsNullOrWhiteSpace(newDir)
                    || string.Equals(Path.GetFullPath(newDir), Path.GetFullPath(DefaultDir), StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(PointerFile)) File.Delete(PointerFile);
                    return true;
                }
                Directory.CreateDirectory(newDir);
                // The full path is stored so a relative input is not reinterpreted against a later
                // working directory.
                File.WriteAllText(PointerFile, Path.GetFullPath(newDir));
                return true;
            }
            catch { return false; }
        }
    }
}
