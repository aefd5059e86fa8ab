using PelsaTo.App.Models;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

public sealed partial class SettingsService
{
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };
    readonly string _settingsPath;
    readonly LoggingService _log;
    /// <summary>
    /// Ensures the save-problem notice is raised at most once per run.
    /// </summary>
    bool _problemReported;
    // Serializes writes.
    readonly object _saveGate = new();

    public SettingsService(LoggingService log)
    {
        _log = log;
        var dir = AppPaths.DataDir;
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            _log.Error("Failed to create settings dir", ex);
        }

        _settingsPath = Path.Combine(dir, "settings.json");
    }

    public string SettingsPath => _settingsPath;
    // True when settings.json existed but couldn't be read (or couldn't be kept
    // aside when unusable). We then run on an in-memory default AND refuse to write
    // it back this run — otherwise the first save would silently overwrite the
    // user's real settings with defaults.
    public bool SaveBlocked { get; private set; }
    public event Action<bool>? SaveProblem;

    // Re-raises a blocked load's warning; one-shot like the save-problem notice.
    public void ReportIfBlocked()
    {
        if (SaveBlocked) ReportProblem(blocked: true);
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath)) return CreateDefaults();
        string? json = null;
        Exception? ioError = null;
        // At most 5 reads with 200 ms between them, about one second, before giving up.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try { json = File.ReadAllText(_settingsPath); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // removed between the check above and the read — just take defaults
                return CreateDefaults();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Transient lock (an editor/backup scanner, antivirus scan, or a save
                // still flushing at the last shutdown) — retry briefly rather than
                // treat the file as unusable and silently reset every setting.
                ioError = ex;
                Thread.Sleep(200);
                continue;
            }
            // A successful read ends the retries.
            break;
        }
        // json is only null here when every attempt hit an I/O or access error.
        if (json is null)
        {
            SaveBlocked = true;
            _log.Error("settings.json exists but couldn't be read; using defaults and NOT saving this run.", ioError);
            // Defaults are not saved here, unlike CreateDefaults, so the unreadable file stays
            // untouched.
            return new AppSettings();
        }

        try
        {
            var result = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            if (result is not null)
            {
                // Uses the raw JSON because the deserialized object cannot tell an absent field
                // from one holding its default value.
                MigrateTranslation(result, json);
                _log.Info("Settings loaded.");
                return result;
            }
            _log.Warn("settings.json deserialized to null.");
        }
        catch (Exception ex)
        {
            // Malformed OR schema-incompatible (a value that doesn't fit its
            // property type, e.g. after a hand edit or a downgrade) — both start
            // fresh. The file is kept aside first; if that fails, saving is
            // blocked for this run.
            _log.Error("settings.json isn't valid settings JSON.", ex);
        }
        // Reached when the JSON deserialized to null or threw.
        SetAside();
        return new AppSettings();
    }

    // First launch (no settings.json): start from defaults in memory and write the
    // initial file.
    AppSettings CreateDefaults()
    {
        _log.Info("settings.json not found; creating defaults.");
        var startup = new AppSettings();
        // Written immediately so later runs find a file.
        Save(startup);
        return startup;
    }

    // Keep an unusable settings.json on disk under a name Save never touches and
    // start from defaults in memory; block saving for this run if no copy could be kept.
    void SetAside()
    {
        // Stamped to the second. With overwrite false, a second set-aside in the same second fails
        // and blocks saving.
        var keep = _settingsPath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        try
        {
            File.Copy(_settingsPath, keep, overwrite: false);
            _log.Warn("Unusable settings kept as " + Path.GetFileName(keep) + "; starting from defaults.");
        }
        catch (Exception ex)
        {
            SaveBlocked = true;
            _log.Error("Couldn't keep a copy of the unusable settings; NOT saving this run.", ex);
        }
    }

    // One-shot migration: older files stored the quick-translate text colour and
    // thoroughness in separate fields. Fold them into the shared fields only when
    // those aren't saved yet, so a saved value always wins.
    void MigrateTranslation(AppSettings settings, string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Property names are camelCase, matching JsonOptions.
            if (!doc.RootElement.TryGetProperty("translation", out var t) ||
                t.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            var tr = settings.Translation;
            bool any = false;
            if (!t.TryGetProperty("textColor", out _) &&
                t.TryGetProperty("quickTextColor", out var qc) &&
                qc.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var color = qc.GetString();
                if (!string.IsNullOrEmpty(color))
                {
                    tr.TextColor = color;
                    any = true;
                }
            }
            if (!t.TryGetProperty("alwaysTryOtherOcrLanguages", out _) &&
                t.TryGetProperty("quickThorough", out var qt) &&
                (qt.ValueKind == System.Text.Json.JsonValueKind.True ||
                 qt.ValueKind == System.Text.Json.JsonValueKind.False))
            {
                tr.AlwaysTryOtherOcrLanguages = qt.GetBoolean();
                any = true;
            }
            if (any)
                _log.Info("Translate settings migrated: quick-translate appearance folded into the shared settings.");
        }
        catch (Exception ex)
        {
            _log.Warn("Translate settings migration skipped: " + ex.Message);
        }
    }

    void ReportProblem(bool blocked)
    {
        // With no subscriber the flag stays unset, so a subscriber added later still gets the
        // notice.
        if (_problemReported || SaveProblem is null) return;
        _problemReported = true;
        try
        {
            SaveProblem?.Invoke(blocked);
        }
        catch (Exception ex)
        {
            _log.Warn("Settings problem notice failed: " + ex.Message);
        }
    }
}
