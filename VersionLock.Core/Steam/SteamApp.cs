/*
 * Models one installed game's record and turns its numeric update setting and state bits into
 * readable text. SteamApp holds the raw fields, and its derived properties compare builds and the
 * update setting against SteamConstants. DescribeStateFlags checks a bitmask against a fixed table
 * of named bits. The small records carry a library folder with its app IDs, and the location of a
 * cached manifest.
 */
namespace VersionLock.Core.Steam;

public sealed record InstalledDepot(string DepotId, string ManifestId, long Size, string? DlcAppId);

public sealed record SteamApp
{
    public required string AppId { get; init; }
    public required string Name { get; init; }
    public required string LibraryPath { get; init; }
    public required string ManifestPath { get; init; }
    public required string InstallDir { get; init; }
    public required string BuildId { get; init; }
    public string? TargetBuildId { get; init; }
    public long StateFlags { get; init; }
    public int? AutoUpdateBehavior { get; init; }
    public long BytesToDownload { get; init; }
    public long BytesToStage { get; init; }
    public DateTimeOffset? LastUpdated { get; init; }
    public string? BetaKey { get; init; }
    public bool ManifestReadOnly { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an app built without depots reports none.
    /// </summary>
    public IReadOnlyList<InstalledDepot> Depots { get; init; } = Array.Empty<InstalledDepot>();

    /// <summary>
    /// An update is pending only when a target build is set, is not "0" and differs from the
    /// current one: BuildId "100" with TargetBuildId "120" gives true, while "0" or "100" gives
    /// false.
    /// </summary>
    public bool HasPendingUpdate => !string.IsNullOrEmpty(TargetBuildId) && TargetBuildId != "0" && TargetBuildId != BuildId;
    public bool IsHeldUntilLaunch => AutoUpdateBehavior == SteamConstants.UpdateOnLaunch;
}

public static class SteamConstants
{
    public const int AlwaysUpdate = 0;
    public const int UpdateOnLaunch = 1;
    public const int HighPriority = 2;

    /// <summary>
    /// A missing setting reads the same as AlwaysUpdate, and an unknown value such as 7 gives
    /// "Update setting 7".
    /// </summary>
    public static string DescribeAutoUpdate(int? value) => value switch
    {
        null or AlwaysUpdate => "Always keep this game updated",
        UpdateOnLaunch => "Only update this game when I launch it",
        HighPriority => "High priority",
        _ => $"Update setting {value}",
    };

    public const long FlagUpdateRequired = 2;
    public const long FlagFullyInstalled = 4;
    public const long FlagUpdateRunning = 256;
    public const long FlagUpdatePaused = 512;
    public const long FlagUpdateStarted = 1024;
    public const long FlagDownloading = 1048576;
    public const long FlagStaging = 2097152;
    public const long FlagCommitting = 4194304;

    /// <summary>
    /// The order of this table sets the order of the output, so "installed" comes first even though
    /// its bit is higher than the one for update required.
    /// </summary>
    private static readonly (long Bit, string Name)[] StateNames =
    {
        (FlagFullyInstalled, "installed"),
        (FlagUpdateRequired, "update required"),
        (FlagUpdateRunning, "update running"),
        (FlagUpdatePaused, "update paused"),
        (FlagUpdateStarted, "update started"),
        (FlagDownloading, "downloading"),
        (FlagStaging, "staging"),
        (FlagCommitting, "committing"),
    };

    public static string DescribeStateFlags(long flags)
    {
        var names = StateNames.Where(s => (flags & s.Bit) != 0).Select(s => s.Name).ToList();
        // Flags 6 give "installed, update required", and a mask with no known bits, such as 8,
        // falls back to "flags 8".
        return names.Count > 0 ? string.Join(", ", names) : $"flags {flags}";
    }
}

public sealed record SteamLibraryFolder(string Path, IReadOnlyList<string> AppIds);

public sealed record CachedManifest(string DepotId, string ManifestId, string Path);
