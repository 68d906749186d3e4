/*
 * Maps each installed game to a snapshot folder on the same drive and reads back the snapshots
 * kept there. Paths are built in layers: RootFor picks the root, AppDir adds the app id, and the
 * snapshot, quarantine and manifest-backup folders hang off that app folder. List scans the app
 * folder and keeps only numeric folder names that hold a readable snapshot.json. It sorts them by
 * build number, so Latest is simply the first entry. Nothing here creates folders or writes files;
 * callers get back paths and create them themselves.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Snapshots;

/// <summary>
/// Where snapshots live: <c>&lt;drive&gt;:\VersionLockSnapshots\&lt;appid&gt;\&lt;buildid&gt;</c>.
///
/// This is the app's own store, NOT Steam's download cache. The root sits on the same drive as the
/// game so that keeping a build is a local copy.
/// </summary>
public sealed class SnapshotStore
{
    public const string FolderName = "VersionLockSnapshots";
    private const string QuarantineFolder = "quarantine";
    private const string ManifestBackupFolder = "manifest-backups";

    private readonly string? _rootOverride;

    /// <param name="rootOverride">Stands in for "<c>&lt;drive&gt;:\VersionLockSnapshots</c>".</param>
    public SnapshotStore(string? rootOverride = null) => _rootOverride = rootOverride;

    /// <summary>
    /// When an override is set, it is returned for every install dir, so all apps share one root
    /// whatever drive they are on. Otherwise the path is made absolute first, so a relative install
    /// dir still yields a drive root. For C:\Games\X the result is C:\VersionLockSnapshots.
    /// </summary>
    public string RootFor(string installDir)
    {
        if (_rootOverride is not null) return _rootOverride;
        var full = Path.GetFullPath(installDir);
        var drive = Path.GetPathRoot(full);
        return Path.Combine(drive!, FolderName);
    }

    public string AppDir(SteamApp app) => Path.Combine(RootFor(app.InstallDir), app.AppId);
    public string SnapshotDir(SteamApp app, string buildId) => Path.Combine(AppDir(app), buildId);
    public string ManifestBackupDir(SteamApp app) => Path.Combine(AppDir(app), ManifestBackupFolder);

    /// <summary>
    /// Builds a folder name under the app's quarantine folder from the local time, to the second,
    /// and the reason. It returns the path without creating it.
    /// </summary>
    public string NewQuarantineDir(SteamApp app, string reason)
    {
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        // Each character that can't appear in a file name becomes '-', so a reason of a/b gives
        // a-b.
        var safeReason = string.Concat(reason.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        var dir = Path.Combine(AppDir(app), QuarantineFolder, $"{stamp} {safeReason}");
        // If two quarantines fall in the same second with the same reason, the suffixes (2), (3)
        // and so on are tried until a name is free. The existence check and the later creation are
        // separate steps.
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(AppDir(app), QuarantineFolder, $"{stamp} {safeReason} ({n})");
        return dir;
    }

    /// <summary>Newest first. Numeric folder names only — the quarantine and manifest backups live in the same parent.</summary>
    public IReadOnlyList<SnapshotInfo> List(SteamApp app)
    {
        var appDir = AppDir(app);
        if (!Directory.Exists(appDir)) return Array.Empty<SnapshotInfo>();

        var found = new List<SnapshotInfo>();
        foreach (var dir in Directory.EnumerateDirectories(appDir))
        {
            var name = Path.GetFileName(dir);
            // Skips quarantine, manifest-backups and any other non-numeric name before touching
            // the disk for snapshot.json.
            if (!name.All(char.IsAsciiDigit)) continue;
            if (!File.Exists(Path.Combine(dir, SnapshotIndex.FileName))) continue;
            // A folder whose snapshot.json won't read is left out quietly rather than failing the
            // whole list.
            if (ReadInfo(dir) is { } info) found.Add(info);
        }
        return found.OrderByDescending(s => s.BuildNumber).ToList();
    }

    public SnapshotInfo? Latest(SteamApp app) => List(app).FirstOrDefault();

    /// <summary>Returns null when <c>snapshot.json</c> won't read — an empty folder, a half-copied one, or a damaged one.</summary>
    public static SnapshotInfo? ReadInfo(string snapshotDir)
    {
        // Only IO, JSON and access errors become null; any other exception still reaches the
        // caller.
        try
        {
            using var stream = File.OpenRead(Path.Combine(snapshotDir, SnapshotIndex.FileName));
            var header = JsonSerializer.Deserialize<Header>(stream);
            if (header is null) return null;
            // A missing buildId falls back to the folder name, and an unparsable created date
            // becomes null. The last restore is the final entry in restores that is marked
            // completed, so any incomplete entries after it are passed over.
            return new SnapshotInfo(
                snapshotDir,
                header.AppId,
                header.BuildId ?? Path.GetFileName(snapshotDir),
                DateTimeOffset.TryParse(header.Created, out var created) ? created : null,
                header.FileCount,
                header.Restores?.LastOrDefault(r => r.Completed));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Mirrors the field names in snapshot.json. Every field is nullable, so a partial file still
    /// reads.
    /// </summary>
    private sealed class Header
    {
        [JsonPropertyName("appId")] public string? AppId { get; set; }
        [JsonPropertyName("buildId")] public string? BuildId { get; set; }
        [JsonPropertyName("created")] public string? Created { get; set; }
        [JsonPropertyName("fileCount")] public int? FileCount { get; set; }
        [JsonPropertyName("restores")] public List<RestoreRecord>? Restores { get; set; }
    }
}
