/*
 * Verifies downloaded depots, plans a downgrade from them and carries it out. CheckDownload only
 * stats files against a cached manifest and never reads or hashes them. Plan merges every depot's
 * tree into one map of relative paths, checks it against the install folder and drops cleanup
 * matches the depots will lay back down, files or folders they lay files into. Apply consumes
 * that plan: it quarantines each existing target before copying, then clears the plan's cleanup
 * paths through QuarantineCleanup, and writes a JSON log through WriteLog even when it fails
 * partway.
 */
using System.IO;
using System.Text.Json;
using VersionLock.Core.Games;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Downgrade;

public static class DepotInstaller
{
    /// <summary>
    /// Is this depot actually present and whole? Steam's download folder is the plain content, no
    /// compression and no wrapper, and depot build ids are sequential, so "the right build is
    /// there" isn't a thing you can check by name. What you can check is that every file in the
    /// manifest you cached when it was downloaded is on disk at the right size. Verifying all of
    /// them is basically free: each one is a stat call, nothing is hashed or read.
    /// </summary>
    public static DepotDownload CheckDownload(SteamLibrary steam, string appId, DepotRef depot)
    {
        var root = steam.DepotDownloadDir(appId, depot.DepotId);
        // A missing folder is reported, not thrown, with zero counts and verified left null.
        if (!Directory.Exists(root))
            return new(depot, root, false, 0, 0, null, ["Not downloaded yet."]);

        // Case-insensitive keys let manifest names match files on disk whatever their casing.
        var actual = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var rel in SnapshotEngine.WalkFiles(root))
            actual[rel] = new FileInfo(Path.Combine(root, rel)).Length;
        // An empty folder still counts as present (true), but with zero files and a hint that the
        // download may still be running.
        if (actual.Count == 0)
            return new(depot, root, true, 0, 0, null, ["The folder is empty. The download may still be running."]);

        var missing = new List<string>();
        // Stays null when there is no cached manifest, its filenames are encrypted or it can't be
        // read. It becomes true only when every non-directory entry matches, and false otherwise.
        var verified = (bool?)null;
        var manifest = steam.FindCachedManifest(depot.DepotId, depot.ManifestId);
        if (manifest != null)
            try
            {
                var m = DepotManifest.Load(manifest);
                if (!m.Metadata.FilenamesEncrypted)
                {
                    foreach (var f in m.Files.Where(f => !f.IsDirectory))
                    {
                        // For example, a manifest size of 1000 against 400 bytes on disk gives a
                        // wrong-size entry. Extra files on disk that the manifest doesn't list are
                        // never reported.
                        if (!actual.TryGetValue(f.NormalizedName, out var bytes)) missing.Add("Missing " + f.NormalizedName);
                        else if (bytes != (long)f.Size) missing.Add(f.NormalizedName + " is the wrong size (still downloading?)");
                    }
                    verified = missing.Count == 0;
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            { missing.Add("Couldn't read Steam's file list: " + ex.Message); }

        // The counts and byte total cover everything on disk, including files the manifest doesn't
        // list.
        return new(depot, root, true, actual.Count, actual.Values.Sum(), verified, missing);
    }

    /// <summary>
    /// Work out what restoring these depots would change: each file, and whether it replaces one that's
    /// already there. Mapped the same way a restore maps them (the depot's own subfolder is dropped,
    /// so the exe and pak land where the game expects them, in win64, not nested under the depot id).
    /// </summary>
    public static InstallPlan Plan(SteamLibrary steam, string appId, string installDir,
        IEnumerable<DepotRef> depots, IEnumerable<CleanupRule> cleanup)
    {
        // A later depot overrides an earlier one on the same relative path, ignoring case. If two
        // depots both hold Game.exe, the second depot's copy is the one planned.
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var depot in depots)
        {
            var root = steam.DepotDownloadDir(appId, depot.DepotId);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException($"Depot {depot.DepotId} hasn't been downloaded yet.");
            foreach (var rel in SnapshotEngine.WalkFiles(root))
                sources[rel] = Path.Combine(root, rel);
        }
        var plan = new InstallPlan { InstallDir = installDir };
        // Case-insensitive sorting keeps the order stable. ReplacesExisting is true only for an
        // existing file; a folder at that path counts as false.
        foreach (var (rel, src) in sources.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
            plan.Files.Add(new(src, rel, new FileInfo(src).Length, File.Exists(Path.Combine(installDir, rel))));
        // Whatever a rule names that the depots aren't about to lay back down, as a file or into a
        // folder, is scaffolding the last update brought along and the new ones won't put back. The
        // path is normalised first, so a rule written with '/' meets the depots' own separators.
        foreach (var rule in cleanup)
            plan.Cleanup.AddRange(ResolveCleanup(installDir, rule).Where(rel =>
            {
                var own = Path.GetRelativePath(installDir, Path.Combine(installDir, rel));
                return !sources.Keys.Any(s => s.Equals(own, StringComparison.OrdinalIgnoreCase)
                    || s.StartsWith(own + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }));
        // A path matched by two rules appears twice in Cleanup; the second pass finds nothing and
        // skips it.
        return plan;
    }

    /// <summary>
    /// Lay the version down. Everything already in the game folder that's about to be overwritten
    /// moves to quarantine first, kept by path, so putting the current version back is an ordinary
    /// restore rather than a redownload.
    /// </summary>
    public static void Apply(InstallPlan plan, string quarantineDir,
        IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
    {
        // Log what moved, at the same level a restore logs its version of this: by stored path, not
        // joined to the install folder, so the rollback can lay each one back under the folder it
        // came from rather than wherever the Steam library happens to be later.
        var log = new List<object>();
        // For 3 files and 2 cleanup paths, progress goes 0, 1, 2 of 5, then jumps to 5 of 5 once
        // cleanup ends.
        var total = plan.Files.Count + plan.Cleanup.Count;
        var done = 0;
        try
        {
            foreach (var f in plan.Files)
            {
                // Cancellation is checked only between files; cleanup runs unchecked. The finally
                // block still logs whatever was done.
                ct.ThrowIfCancellationRequested();
                progress?.Report(new(done++, total, f.RelativePath));
                var dest = Path.Combine(plan.InstallDir, f.RelativePath);
                // Quarantining first is required, because File.Copy with overwrite false throws
                // when the target exists.
                if (File.Exists(dest))
                    log.Add(new { action = "quarantined", file = f.RelativePath, to = SnapshotEngine.MoveToQuarantine(dest, quarantineDir, f.RelativePath) });
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // If the copy throws, the original stays in quarantine and the log records the
                // move.
                File.Copy(f.Source, dest, false);
                log.Add(new { action = "copied", file = f.RelativePath, from = f.Source });
            }
            log.AddRange(QuarantineCleanup(plan.InstallDir, plan.Cleanup, quarantineDir).Select(m => new { action = "quarantined", file = m }));
            progress?.Report(new(total, total, ""));
        }
        finally { WriteLog(quarantineDir, "downgrade-log.json", log); }
    }

    /// <summary>
    /// Resolve a cleanup rule's path glob into the concrete paths present in this install, relative
    /// and sorted. A glob with no match resolves to nothing rather than failing: the tell may not
    /// have turned up here, and removing nothing is the right default.
    /// </summary>
    public static IReadOnlyList<string> ResolveCleanup(string installDir, CleanupRule rule)
    {
        // Only the last segment is matched as a pattern; the folder part is taken as written.
        var folder = Path.GetDirectoryName(rule.Path) ?? "";
        var pattern = Path.GetFileName(rule.Path);
        var dir = Path.Combine(installDir, folder);
        if (!Directory.Exists(dir)) return [];
        // A name holding '?' but no '*' is treated as a literal name.
        if (!pattern.Contains('*'))
        {
            // A literal name is checked as itself, file or folder, with no pattern matching
            // involved.
            var own = Path.Combine(dir, pattern);
            // Returns rule.Path as written, not with the casing found on disk.
            return Directory.Exists(own) || File.Exists(own) ? [rule.Path] : [];
        }
        // Simple matching supports only '*' and '?'. Skipping no attributes includes hidden and
        // system entries, which are skipped by default. Only the top level of the folder is
        // searched.
        var options = new EnumerationOptions
        {
            MatchType = MatchType.Simple, MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = FileAttributes.None,
        };
        return Directory.EnumerateFileSystemEntries(dir, pattern, options)
            .Select(p => Path.GetRelativePath(installDir, p))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Move each named path out of the game folder into the quarantine, folders file by file. Used
    /// before a plain restore: a snapshot holds the game's files but not the scaffolding a later
    /// update brought along, and Steam's pass on the way back won't remove what it no longer knows,
    /// so version lock does. Returns what it moved, like the rest of this file's surgery.
    /// </summary>
    public static IReadOnlyList<string> QuarantineCleanup(string installDir,
        IEnumerable<string> relativePaths, string quarantineDir)
    {
        var moved = new List<string>();
        foreach (var rel in relativePaths)
        {
            var path = Path.Combine(installDir, rel);
            if (File.Exists(path))
            {
                SnapshotEngine.MoveToQuarantine(path, quarantineDir, rel);
                moved.Add(rel);
            }
            else if (Directory.Exists(path))
            {
                // ToList finishes the walk before any file moves, so the folder isn't changed
                // while it is being enumerated.
                foreach (var f in SnapshotEngine.WalkFiles(path).ToList())
                    SnapshotEngine.MoveToQuarantine(Path.Combine(path, f), quarantineDir, Path.Combine(rel, f));
                // The non-recursive delete runs only when nothing is left; an emptied subfolder
                // still counts as an entry and keeps the folder.
                if (!Directory.EnumerateFileSystemEntries(path).Any())
                    Directory.Delete(path, false);
                // Reported as moved whether or not the folder itself was deleted. A path that is
                // neither file nor folder is skipped and not returned.
                moved.Add(rel);
            }
        }
        return moved;
    }

    internal static void WriteLog(string quarantineDir, string name, List<object> log)
    {
        // An empty log writes nothing, so a run that changed nothing leaves no file. A log with
        // the same name in the same quarantine is overwritten.
        if (log.Count == 0)
            return;
        Directory.CreateDirectory(quarantineDir);
        File.WriteAllText(Path.Combine(quarantineDir, name),
            JsonSerializer.Serialize(new { at = DateTimeOffset.Now.ToString("o"), steps = log }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
