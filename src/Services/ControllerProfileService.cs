using System.Text.Json;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

/// <summary>
/// Controller mapping profiles on disk: one indented JSON file per profile, named after the profile,
/// in a folder under the data folder.
/// </summary>
public sealed class ControllerProfileService
{
    // Same shape as settings.json. No DictionaryKeyPolicy: Mapping keys ("A", "LeftStickX") must
    // keep their spelling, since the feed looks them up by the target names.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Characters Windows refuses in file names; control characters are refused too.
    private static readonly char[] Forbidden = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    private readonly LoggingService _log;

    public ControllerProfileService(LoggingService log) => _log = log;

    /// <summary>Re-read on every access, so a moved data folder is followed. Save creates it.</summary>
    public string ProfilesDir => Path.Combine(AppPaths.DataDir, "controller-profiles");

    public void Save(ControllerMappingProfile p)
    {
        // No caller checks for failure (the UI says "Saved" regardless), so it is logged here.
        try
        {
            var dir = ProfilesDir;
            Directory.CreateDirectory(dir);
            File.WriteAllText(PathFor(dir, p.ProfileName), JsonSerializer.Serialize(p, JsonOptions));
            _log.Info("Controller profile saved: " + p.ProfileName);
        }
        catch (Exception ex)
        {
            _log.Error("Controller profile save failed: " + p.ProfileName, ex);
        }
    }

    /// <summary>Null when the file is missing or unreadable; the UI then says the load failed.</summary>
    public ControllerMappingProfile? LoadByName(string name)
    {
        try
        {
            var path = PathFor(ProfilesDir, name);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ControllerMappingProfile>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            _log.Warn($"Controller profile '{name}' unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>File stems, sorted ignoring case; each one goes back to LoadByName unchanged.</summary>
    public IEnumerable<string> ListProfileNames()
    {
        try
        {
            var dir = ProfilesDir;
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            return Directory.EnumerateFiles(dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Warn("Controller profile list failed: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The saved profile made for this device, or null. The most specific identity wins: the SDL
    /// joystick GUID, then VID+PID, then the product name, so the same model is still found when
    /// its GUID differs. ConnectionType is "Unknown" for every SDL device and tells none apart.
    /// </summary>
    public ControllerMappingProfile? Match(ControllerDeviceInfo d)
    {
        var profiles = ListProfileNames().Select(LoadByName).OfType<ControllerMappingProfile>().ToList();
        return profiles.FirstOrDefault(p => Same(p.DeviceIdentity?.DeviceInstanceId, d.DeviceInstanceId))
            ?? profiles.FirstOrDefault(p => Same(p.DeviceIdentity?.VendorId, d.VendorId)
                                            && Same(p.DeviceIdentity?.ProductId, d.ProductId))
            ?? profiles.FirstOrDefault(p => Same(p.DeviceIdentity?.ProductName, d.Name));
    }

    // "", "N/A" and "Unknown" are placeholders (profiles copy them from the device), so two of
    // them never make a match.
    private static bool Same(string? a, string? b) =>
        Known(a) && Known(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Known(string? s) =>
        !string.IsNullOrWhiteSpace(s)
        && !s.Equals("N/A", StringComparison.OrdinalIgnoreCase)
        && !s.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    // Replacing the forbidden characters keeps a typed name inside the folder ("../x" has no
    // separator left) and leaves a plain name as it is.
    private static string PathFor(string dir, string name)
    {
        var chars = name.Select(c => char.IsControl(c) || Forbidden.Contains(c) ? '_' : c).ToArray();
        return Path.Combine(dir, new string(chars) + ".json");
    }
}
