/*
 * The records a check, a rollback plan and its progress are made of. SnapshotEngine fills them;
 * the rollback window reads them.
 */
namespace VersionLock.Core.Snapshots;

/// <summary>Where each recorded and live path landed when a snapshot was compared with the game folder.</summary>
public sealed class CheckResult
{
    public List<string> Unchanged { get; } = [];
    public List<string> Replaced { get; } = [];
    public List<string> EditedInPlace { get; } = [];
    public List<string> Added { get; } = [];
    public List<string> Removed { get; } = [];
    public List<string> Damaged { get; } = [];
}

public sealed record RestoreStep(RestoreAction Action, string RelativePath, long Bytes, string Why);

public sealed record RestoreProgress(int Done, int Total, string RelativePath);

public sealed class RestorePlan
{
    public required string SnapshotDir { get; init; }
    public required string InstallDir { get; init; }
    public required string SnapshotBuildId { get; init; }
    public required CheckResult Check { get; init; }
    /// <summary>Null when Steam's file list couldn't be read.</summary>
    public ISet<string>? SteamFileNames { get; init; }
    public List<string> Blockers { get; } = [];
    public List<RestoreStep> Steps { get; } = [];

    public int Count(RestoreAction action) => Steps.Count(s => s.Action == action);
    public long BytesToCopy => Steps.Where(s => s.Action == RestoreAction.Restore).Sum(s => s.Bytes);
    public bool CanApply => Blockers.Count == 0;
    public bool NothingToDo => Steps.All(s => s.Action == RestoreAction.Keep);
    public bool KnowsSteamFiles => SteamFileNames is not null;
}

/// <summary>A finished snapshot already stands in this folder; it is never overwritten.</summary>
public sealed class SnapshotExistsException(string snapshotDir)
    : IOException($"A snapshot already exists in {snapshotDir}.");
