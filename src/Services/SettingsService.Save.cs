using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

public sealed partial class SettingsService
{
    // Never throws: it runs from a timer tick and from CreateDefaults inside Load.
    public void Save(AppSettings settings)
    {
        if (SaveBlocked) return;
        try
        {
            lock (_saveGate)
            {
                var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(_settingsPath, json);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Failed to save settings.", ex);
            ReportProblem(blocked: false);
        }
    }
}
