using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace PelsaTo.App.Services;

public enum UpdateResult { Available, UpToDate, Failed }

/// <summary>The published manifest; property names are the JSON's in camelCase.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string? Released { get; set; }
    public string? SummaryJa { get; set; }
    public string? SummaryEn { get; set; }
    public string? Url { get; set; }
}

// 新しいバージョンの確認。ダウンロードページ横の小さな JSON を 1 回 GET するだけ。
// The About tab promises that the check reads only the published version number and sends nothing
// identifying: one plain GET, no query string, no cookies, no extra headers.
public sealed class UpdateCheckService
{
    // Sits beside the fallback download page that UpdateNoticeWindow opens.
    const string ManifestUrl = "https://downloads.example/apps/pelsato/latest.json";

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    readonly LoggingService _log;
    readonly HttpMessageHandler? _handler;

    public UpdateCheckService(LoggingService log, HttpMessageHandler? handler = null)
    {
        _log = log;
        _handler = handler;
    }

    /// <summary>Set only when the last check returned Available.</summary>
    public UpdateInfo? Latest { get; private set; }

    /// <summary>
    /// Never throws: the manual check runs from a click handler with no catch. Offline, a bad
    /// status, bad JSON or an unreadable version all come back as Failed.
    /// </summary>
    public async Task<UpdateResult> CheckAsync(string currentVersion)
    {
        Latest = null;
        try
        {
            using var http = new HttpClient(_handler ?? new SocketsHttpHandler { UseCookies = false },
                                            disposeHandler: _handler is null)
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            using var resp = await http.GetAsync(ManifestUrl).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warn($"Update check: HTTP {(int)resp.StatusCode}.");
                return UpdateResult.Failed;
            }
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
            var latest = ParseVersion(info?.Version);
            var current = ParseVersion(currentVersion);
            if (info is null || latest is null || current is null)
            {
                _log.Warn($"Update check: unreadable version ('{info?.Version}' vs '{currentVersion}').");
                return UpdateResult.Failed;
            }
            if (Compare(latest, current) > 0)
            {
                Latest = info;
                _log.Info($"Update check: {info.Version} is available (current {currentVersion}).");
                return UpdateResult.Available;
            }
            return UpdateResult.UpToDate;
        }
        catch (Exception ex)
        {
            _log.Warn("Update check failed: " + ex.GetType().Name + ": " + ex.Message);
            return UpdateResult.Failed;
        }
    }

    // Part by part as numbers, so 1.10.0 is newer than 1.9.0; a missing part counts as 0.
    static int[]? ParseVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var parts = v.Trim().Split('.');
        var nums = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i])) return null;
        return nums;
    }

    static int Compare(int[] a, int[] b)
    {
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
}
