/*
 * Asks the product's site for the latest release of this app and tells whether it is newer.
 */
using System.Net.Http;
using System.Text.Json;

namespace VersionLock.App;

public sealed record AppRelease(Version Version, string PageUrl);

public static class AppUpdateCheck
{
    /// <summary>Answers {"version": "1.2.3", "url": "release page"}.</summary>
    public const string LatestUrl = "https://versionlock.example/steam-game-downgrader/latest.json";

    /// <summary>The latest release when it is newer than <paramref name="current"/>; null otherwise or on any failure.</summary>
    public static async Task<AppRelease?> FindNewerAsync(HttpClient http, Version current)
    {
        try
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(LatestUrl));
            var root = doc.RootElement;
            if (!Version.TryParse(root.GetProperty("version").GetString(), out var latest)) return null;
            latest = new Version(latest.Major, latest.Minor, Math.Max(latest.Build, 0));
            return latest > new Version(current.Major, current.Minor, Math.Max(current.Build, 0))
                ? new AppRelease(latest, root.GetProperty("url").GetString() ?? "https://versionlock.example/steam-game-downgrader")
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
