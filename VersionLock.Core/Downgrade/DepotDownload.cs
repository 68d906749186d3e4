using VersionLock.Core.Games;

namespace VersionLock.Core.Downgrade;

/// <summary>What DepotInstaller.CheckDownload found of one depot in Steam's download folder.</summary>
/// <param name="MatchesSteamList">True or false when the cached depot manifest was compared; null when there was none to compare.</param>
public sealed record DepotDownload(DepotRef Depot, string Dir, bool Present, int FileCount, long Bytes,
    bool? MatchesSteamList, IReadOnlyList<string> Problems)
{
    public bool Ready => Present && Problems.Count == 0;
}
