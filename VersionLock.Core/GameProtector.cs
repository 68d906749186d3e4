/*
 * Joins Steam's view of a game with the snapshot store: takes a snapshot of the installed build,
 * plans a rollback with Steam's own file list (from the depot manifests Steam cached for the
 * installed depots) and carries it out into a new quarantine folder.
 */
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.Core;

public sealed class GameProtector(SteamLibrary steam, SnapshotStore store)
{
    public SteamLibrary Steam { get; } = steam;
    public SnapshotStore Store { get; } = store;

    /// <summary>Snapshots the build the game is on now into its build's folder.</summary>
    public SnapshotIndex TakeSnapshot(SteamApp app, IProgress<int>? progress = null)
    {
        var header = new SnapshotIndex
        {
            AppId = app.AppId,
            Name = app.Name,
            BuildId = app.BuildId,
            TargetBuildId = app.TargetBuildId,
            StateFlags = app.StateFlags,
        };
        return SnapshotEngine.Create(app.InstallDir, Store.SnapshotDir(app, app.BuildId), header, progress);
    }

    public bool HasSnapshotOf(SteamApp app, string buildId) =>
        File.Exists(Path.Combine(Store.SnapshotDir(app, buildId), SnapshotIndex.FileName));

    public RestorePlan PlanRollback(SteamApp app, SnapshotInfo snapshot) =>
        SnapshotEngine.PlanRestore(snapshot.Dir, SteamFileNames(app));

    /// <summary>Records the build Steam lists now, read again from the manifest.</summary>
    public RestoreRecord ApplyRollback(SteamApp app, RestorePlan plan, IProgress<RestoreProgress>? progress, CancellationToken ct)
    {
        var steamBuildId = (SteamLibrary.ReadAppManifest(app.ManifestPath, app.LibraryPath) ?? app).BuildId;
        var quarantine = Store.NewQuarantineDir(app, "rollback to " + plan.SnapshotBuildId);
        return SnapshotEngine.ApplyRestore(plan, quarantine, steamBuildId, progress, ct);
    }

    /// <summary>
    /// The file names of the installed depots' cached manifests; null when the app lists no depot,
    /// or any manifest is missing, unreadable or has encrypted names.
    /// </summary>
    private HashSet<string>? SteamFileNames(SteamApp app)
    {
        if (app.Depots.Count == 0) return null;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var depot in app.Depots)
        {
            if (Steam.FindCachedManifest(depot.DepotId, depot.ManifestId) is not { } path) return null;
            try
            {
                var manifest = DepotManifest.Load(path);
                if (manifest.Metadata.FilenamesEncrypted) return null;
                names.UnionWith(manifest.Files.Where(f => !f.IsDirectory).Select(f => f.NormalizedName));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OverflowException)
            {
                return null;
            }
        }
        return names;
    }
}
