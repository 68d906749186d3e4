/*
 * Holds the target folder, the files to lay down and the cleanup paths to clear. Its totals are
 * recomputed on every read, so they always match the lists' current contents.
 */
namespace VersionLock.Core.Downgrade;

/// <summary>
/// What's about to change, laid out flat for the confirm dialog's diff view. Two lists because
/// they mean different things: <see cref="Files"/> are concrete paths you can diff between
/// versions (the exe, the assets archive), <see cref="Cleanup"/> is Steam's scaffolding. Keeping
/// them apart stops the "+N other files" summary from hiding a real change inside a crowd of
/// returned-to-stock depot files.
/// </summary>
public sealed class InstallPlan
{
    public required string InstallDir { get; init; }
    public List<InstallFile> Files { get; } = [];
    public List<string> Cleanup { get; } = [];
    public long Bytes => Files.Sum(f => f.Bytes);
    /// <summary>
    /// Counts files that already existed when the plan was built, not at apply time.
    /// </summary>
    public int Replacing => Files.Count(f => f.ReplacesExisting);
}
