/*
 * One game of the downgrade guide: its exe, its guide page, how it holds (an old Steam branch, or
 * Steam's launch-only setting), its mod loader and the versions the guide knows. GameCatalog
 * reads these from catalog.json.
 */
using System.Diagnostics;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Games;

public sealed class GameInfo
{
    /// <summary>The game's own exe, relative to the install folder.</summary>
    public string Exe { get; init; } = "";
    public string GuideUrl { get; init; } = "";
    /// <summary>The saves folder, with environment variables such as %USERPROFILE%.</summary>
    public string? Saves { get; init; }
    /// <summary>True when the developer keeps old builds on Steam branches, so a branch is the hold.</summary>
    public bool HoldsWithBranch { get; init; }
    public Loader? Loader { get; init; }
    public List<GameVersion> Versions { get; init; } = [];

    /// <summary>
    /// The catalog version this install is on: its depots' manifests are the installed ones, or,
    /// for a game that holds with a branch, its branch is the app's (empty meaning the default).
    /// </summary>
    public GameVersion? MatchInstalled(SteamApp app) => Versions.FirstOrDefault(v => v.Depots.Count > 0
        ? v.Depots.All(d => app.Depots.Any(i => i.DepotId == d.DepotId && i.ManifestId == d.ManifestId))
        : HoldsWithBranch && string.Equals(v.Branch ?? "", app.BetaKey ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>The game exe's file version as major.minor.build; null when there is none.</summary>
    public string? ReadInstalledVersion(string installDir)
    {
        var exe = Path.Combine(installDir, Exe);
        if (!File.Exists(exe)) return null;
        var info = FileVersionInfo.GetVersionInfo(exe);
        return info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0
            ? null
            : $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
    }

    public string? ResolveSavesPath() => Saves is null ? null : Environment.ExpandEnvironmentVariables(Saves);
}
