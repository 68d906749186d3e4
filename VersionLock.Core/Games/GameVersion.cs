/*
 * One version of a game in the downgrade guide and the route to it: "depots" (Steam's console
 * downloads the old depots and DepotInstaller copies them in), "branch" (Steam switches to an old
 * branch) or "patcher" (the game's patcher does it); no method is the newest version.
 */
namespace VersionLock.Core.Games;

public sealed class GameVersion
{
    public string Version { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>The mod framework build that goes with this version.</summary>
    public string Framework { get; init; } = "";
    public string? FrameworkUrl { get; init; }
    /// <summary>Who wants this version.</summary>
    public string Who { get; init; } = "";
    public bool Recommended { get; init; }
    public string? Method { get; init; }
    public string? Branch { get; init; }
    /// <summary>The base game's depots at this version.</summary>
    public List<DepotRef> Depots { get; init; } = [];
    /// <summary>DLC depots at this version; each carries its DLC's name.</summary>
    public List<DepotRef> DlcDepots { get; init; } = [];
    public string? SizeNote { get; init; }
    public string? PatcherNote { get; init; }
    public string? PatcherUrl { get; init; }
    public List<CleanupRule> Cleanup { get; init; } = [];
    public List<FrameworkLink> Frameworks { get; init; } = [];
    /// <summary>What to do once the files are in place.</summary>
    public List<string> After { get; init; } = [];

    /// <summary>The version's depots plus the DLC depots this install has.</summary>
    public IReadOnlyList<DepotRef> DepotsFor(IReadOnlyList<Steam.InstalledDepot> installedDepots) =>
        Depots.Concat(DlcDepots.Where(d => installedDepots.Any(i => i.DepotId == d.DepotId))).ToList();

    /// <summary>The line that downloads one depot in Steam's console.</summary>
    public static string ConsoleCommand(string appId, DepotRef depot) =>
        $"download_depot {appId} {depot.DepotId} {depot.ManifestId}";
}

/// <summary>A framework build (a script extender, a mod library) that goes with one version.</summary>
public sealed record FrameworkLink(string Name, string Version, string Url);
