namespace VersionLock.Core.Snapshots;

/// <summary>One snapshot row on the Versions screen. Built by the caller from what it
/// found on disk; carries no file list — that lives in snapshot.json, on demand.</summary>
/// <param name="Dir">Full path to the snapshot folder.</param>
public sealed record SnapshotInfo(
    string Dir,
    string AppId,
    string BuildId,
    DateTimeOffset? Created,
    int? FileCount,
    RestoreRecord? LastRestore)
{
    /// <summary>The build number as a comparable number; 0 when the snapshot has none (a manual
    /// snapshot whose folder name has no build part).</summary>
    public long BuildNumber => long.TryParse(BuildId, out var n) ? n : 0L;
}
