/*
 * Snapshots a game folder by hard-linking each file into a snapshot folder, compares the live
 * folder with that record, turns the comparison into a rollback plan and carries the plan out.
 * Create walks the folder with WalkFiles, links each file and saves the SnapshotIndex header last.
 * Check loads that header and sorts every recorded and live path into buckets. PlanRestore turns
 * the buckets into blockers and steps. ApplyRestore plans again and refuses if anything differs,
 * then moves live files into a quarantine folder and copies snapshot files back. The header on
 * disk is shared state: ApplyRestore appends a RestoreRecord and the identities of restored files
 * to it, and Check prefers those identities on later runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VersionLock.Core.Snapshots;

/// <summary>
/// The header of the restore record — the one fact in snapshot.json not derivable from the files
/// on disk.
/// </summary>
public sealed class RestoreRecord
{
    /// <summary>
    /// Set by ApplyRestore as a round-trip ("o") timestamp string.
    /// </summary>
    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("steamBuildId")]
    public string? SteamBuildId { get; set; }
    /// <summary>
    /// Restored counts copied-back Restore steps. Quarantined counts only Quarantine steps whose
    /// live file was moved, so a Restore step that also moved a file does not raise it. Kept is the
    /// number of Keep steps and is set before any file is touched.
    /// </summary>
    [JsonPropertyName("restored")] public int Restored { get; set; }
    [JsonPropertyName("quarantined")] public int Quarantined { get; set; }
    [JsonPropertyName("kept")] public int Kept { get; set; }
    [JsonPropertyName("quarantineDir")]
    public string? QuarantineDir { get; set; }
    /// <summary>
    /// Set to true only after every step has run. Cancellation or an exception leaves it false, and
    /// the finally block in ApplyRestore saves it that way.
    /// </summary>
    [JsonPropertyName("completed")] public bool Completed { get; set; }
}

/// <summary>
/// The snapshot format. One durable JSON header plus one file per recorded file,
/// placed as a hard link of the file it records — so 200 live files become 200 directory entries
/// that cost no data, and the "fast copy" is a link operation.
///
/// A snapshot is the *old* version: it is described by the build it came from even when the live
/// game has since been updated past that build. That is why the header carries its
/// own source BuildId rather than reading the live manifest.
/// </summary>
public static class SnapshotEngine
{
    public const string FilesFolder = "files";
    public const string Tool = "Version Lock 0.1.0";

    /// <summary>
    /// Records <paramref name="installDir"/> into <paramref name="snapshotDir"/>.
    /// <paramref name="header"/> supplies the buildId / app / flags / target; everything else is
    /// derived from what was actually linked.
    /// </summary>
    public static SnapshotIndex Create(string installDir, string snapshotDir, SnapshotIndex header,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // This test comes first, so a finished snapshot is never renamed or overwritten; only
        // header-less folders reach the rename below.
        if (File.Exists(Path.Combine(snapshotDir, SnapshotIndex.FileName)))
        {
            throw new SnapshotExistsException(snapshotDir);
        }
        if (!Directory.Exists(installDir))
        {
            throw new DirectoryNotFoundException($"Game folder not found: {installDir}");
        }
        if (Directory.Exists(snapshotDir))
        {
            // A header-less folder can only be debris from an interrupted snapshot — no
            // hand-made folder holds hard links. Never deleted.
            Directory.Move(snapshotDir, $"{snapshotDir}.incomplete-{DateTime.Now:yyyyMMdd-HHmmss}");
        }

        string filesDir = Path.Combine(snapshotDir, FilesFolder);
        Directory.CreateDirectory(filesDir);

        var skipped = new List<string>();
        // The case-insensitive key matches how Load rebuilds Files, so paths that differ only in
        // case become one entry.
        var identities = new Dictionary<string, StoredIdentity>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        int done = 0;

        // WalkFiles is lazy, so linking is interleaved with enumeration. The walk adds reparse
        // points to skipped itself, and the catch below adds locked files, so both kinds end up in
        // the header's Skipped list.
        foreach (string rel in WalkFiles(installDir, skipped))
        {
            ct.ThrowIfCancellationRequested();
            string snapPath = Path.Combine(filesDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(snapPath)!);
            try
            {
                // The first catch tests only whether any link has succeeded yet, so any
                // IOException before the first success propagates and leaves the header-less
                // folder behind, which the next Create renames aside.
                NativeMethods.CreateHardLink(snapPath, Path.Combine(installDir, rel));
            }
            catch (IOException) when (identities.Count == 0)
            {
                // Not even one link: the folders are on different volumes. Say so, instead of
                // producing a snapshot that cost a full extra copy of the game.
                throw;
            }
            catch (IOException)
            {
                skipped.Add(rel); // locked right now; present on recapture
                continue;
            }

            // Identity and size are read through the new link. Only linked files add to totalBytes
            // and advance progress; skipped files never do.
            FileIdentity id = FileIdentity.Read(snapPath);
            identities[rel] = id.ToStored();
            totalBytes += id.Size;
            progress?.Report(++done);
        }

        // The header is filled after the walk, so FileCount and TotalBytes describe what was
        // actually linked. Save comes last, which is what marks the folder as complete.
        header.InstallDir = installDir;
        header.Created = DateTimeOffset.Now.ToString("o");
        header.Tool = Tool;
        header.Files = identities;
        header.FileCount = identities.Count;
        header.TotalBytes = totalBytes;
        // An empty list becomes null so the header omits the key.
        header.Skipped = skipped.Count > 0 ? skipped : null;
        header.Save(snapshotDir);
        return header;
    }

    // ---------------------------------------------------------------------
    // Integrity check — Steam's own algorithm
    // ---------------------------------------------------------------------

    public static CheckResult Check(string snapshotDir) => Check(SnapshotIndex.Load(snapshotDir), snapshotDir);

    /// <summary>
    /// Every recorded path lands in exactly one bucket. For example, a file that is still live, has
    /// the same identity as expected and has a different stamp goes to EditedInPlace if it has no
    /// RestoredFiles entry, and to Replaced if it has one. Live paths that are not recorded and not
    /// skipped go to Added.
    /// </summary>
    public static CheckResult Check(SnapshotIndex index, string snapshotDir)
    {
        var result = new CheckResult();
        // The skipped set is used only to keep those paths out of Added.
        var skipped = new HashSet<string>(index.Skipped ?? new(), StringComparer.OrdinalIgnoreCase);
        // The live walk passes no list, so reparse points in the game folder are silently left
        // out: they are neither compared nor reported as added.
        var live = new HashSet<string>(WalkFiles(index.InstallDir, skipped: null), StringComparer.OrdinalIgnoreCase);

        foreach (var (rel, recorded) in index.Files)
        {
            if (!live.Contains(rel))
            {
                result.Removed.Add(rel);
                continue;
            }

            var liveIdentity = FileIdentity.Read(Path.Combine(index.InstallDir, rel));

            // The file as a previous Version Lock restore left it wins over the recording, so a
            // Steam repair cannot bury the quarantined version under a second quarantine.
            // The original recording is the fallback for every older snapshot.
            StoredIdentity? restored = null;
            bool wasRestored = index.RestoredFiles is not null
                && index.RestoredFiles.TryGetValue(rel, out restored);
            var expected = wasRestored ? restored! : recorded;

            // Identity is the contract; the stamp is only evidence. A swapped-in file that happens
            // to share the stamp is still different content.
            if (!liveIdentity.IsSameFile(expected))
            {
                result.Replaced.Add(rel);
            }
            else if (!liveIdentity.HasSameStamp(expected))
            {
                if (wasRestored) result.Replaced.Add(rel);   // a repair put different content back
                else result.EditedInPlace.Add(rel);     // nothing to restore from
            }
            else
            {
                result.Unchanged.Add(rel);
            }
        }

        foreach (string rel in live)
        {
            if (!index.Files.ContainsKey(rel) && !skipped.Contains(rel))
            {
                result.Added.Add(rel);
            }
        }

        // A restorable file whose snapshot copy has itself gone (AV deletion, a hand edit, a copy
        // that was cut short) is neither unchanged nor something this copy can put back, so it is
        // reported as damaged instead.
        foreach (var bucket in new[] { result.Replaced, result.Removed })
        {
            // The loop walks backwards so that RemoveAt never shifts an entry that has not been
            // visited yet.
            for (int i = bucket.Count - 1; i >= 0; i--)
            {
                string rel = bucket[i];
                // The copy is compared with the original recording, not with a RestoredFiles
                // entry, because the snapshot copy is meant to hold the recorded version.
                // Unchanged, EditedInPlace and Added entries are not checked here.
                if (!SnapshotCopyIsIntact(snapshotDir, rel, index.Files[rel]))
                {
                    result.Damaged.Add(rel);
                    bucket.RemoveAt(i);
                }
            }
        }

        // Sorting gives a stable order. PlanRestore emits steps in bucket order, and SameSteps
        // compares steps pairwise, so a deterministic order is what lets a recomputed plan match
        // the previewed one.
        foreach (var list in new[] { result.Unchanged, result.Replaced, result.EditedInPlace, result.Added, result.Removed, result.Damaged })
        {
            list.Sort(StringComparer.OrdinalIgnoreCase);
        }
        return result;
    }

    /// <summary>True when the snapshot copy of <paramref name="rel"/> is still there and still is
    /// the file that was recorded — so putting it back cannot copy garbage over the game.</summary>
    private static bool SnapshotCopyIsIntact(string snapshotDir, string rel, StoredIdentity original)
    {
        string path = Path.Combine(snapshotDir, FilesFolder, rel);
        if (!File.Exists(path)) return false;
        try
        {
            // An unreadable copy (IOException) counts as damaged, the same as a missing one.
            return FileIdentity.Read(path).Matches(original);
        }
        catch (IOException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Planning — computed once, then previewed and applied
    // ---------------------------------------------------------------------

    /// <param name="steamFileNames">
    /// The file names of the latest Steam manifest, at the same filter level the snapshot was
    /// taken with. Added files in this set warrant quarantine; everything else is kept as a likely
    /// mod or a settings file. Null means "the live manifest is unreadable" — every added file is
    /// quarantined then.
    /// </param>
    public static RestorePlan PlanRestore(string snapshotDir, ISet<string>? steamFileNames)
    {
        // The header is loaded once and passed to Check, so the plan and the check see the same
        // recording.
        SnapshotIndex index = SnapshotIndex.Load(snapshotDir);
        CheckResult check = Check(index, snapshotDir);
        var plan = new RestorePlan
        {
            SnapshotDir = snapshotDir,
            InstallDir = index.InstallDir,
            SnapshotBuildId = index.BuildId,
            Check = check,
            SteamFileNames = steamFileNames,
        };

        if (check.EditedInPlace.Count > 0)
        {
            // Each blocker message names at most five files through Preview.
            plan.Blockers.Add($"{check.EditedInPlace.Count} file(s) were changed in place, so the snapshot changed with them " +
                              $"and no longer holds the old version: {Preview(check.EditedInPlace)}");
        }
        if (check.Damaged.Count > 0)
        {
            plan.Blockers.Add($"{check.Damaged.Count} file(s) are missing or changed inside the snapshot itself: {Preview(check.Damaged)}");
        }

        // Restore steps take their size from the recording. Replaced files come before Removed
        // files, and each group is sorted.
        foreach (string rel in check.Replaced)
            plan.Steps.Add(new RestoreStep(RestoreAction.Restore, rel, SizeOf(index.Files[rel]), "changed since the snapshot"));
        foreach (string rel in check.Removed)
            plan.Steps.Add(new RestoreStep(RestoreAction.Restore, rel, SizeOf(index.Files[rel]), "removed since the snapshot"));

        foreach (string rel in check.Added)
        {
            // With a null set, every added file is quarantined. With a set, for example
            // "bin/new.dll" in the set becomes Quarantine "added by the update", while
            // "mods/x.pak" not in the set becomes Keep. Contains uses the set's own comparer.
            if (steamFileNames is null)
            {
                plan.Steps.Add(new RestoreStep(RestoreAction.Quarantine, rel, SizeOnDisk(index.InstallDir, rel), "added since the snapshot"));
            }
            else if (steamFileNames.Contains(rel))
            {
                plan.Steps.Add(new RestoreStep(RestoreAction.Quarantine, rel, SizeOnDisk(index.InstallDir, rel), "added by the update"));
            }
            else
            {
                plan.Steps.Add(new RestoreStep(RestoreAction.Keep, rel, SizeOnDisk(index.InstallDir, rel), "not a Steam file, likely a mod or a settings file"));
            }
        }

        return plan;
    }

    /// <param name="quarantineDir">An empty folder, chosen by the caller, never equal to or inside
    /// the game folder.</param>
    public static RestoreRecord ApplyRestore(RestorePlan plan, string quarantineDir, string? steamBuildId,
        IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
    {
        // Rejects a plan that was already blocked, reusing its blocker messages as the error text.
        if (!plan.CanApply)
        {
            throw new InvalidOperationException(string.Join(" ", plan.Blockers));
        }

        // Recomputed rather than replayed — a file may have changed since the preview, and the
        // game folder has to be what the snapshot says it was, not what the plan says.
        RestorePlan fresh = PlanRestore(plan.SnapshotDir, plan.SteamFileNames);
        // SameSteps compares only action and path; a change in size or reason alone does not stop
        // the rollback.
        if (!fresh.CanApply || !SameSteps(fresh, plan))
        {
            throw new InvalidOperationException("The game folder changed since the preview. Preview the rollback again.");
        }

        // The header is reloaded from disk, and missing RestoredFiles and Restores collections are
        // created, so snapshots without restore data can be written to.
        SnapshotIndex index = SnapshotIndex.Load(plan.SnapshotDir);
        index.RestoredFiles ??= new(StringComparer.OrdinalIgnoreCase);
        index.Restores ??= [];
        var record = new RestoreRecord
        {
            At = DateTimeOffset.Now.ToString("o"),
            SteamBuildId = steamBuildId,
            QuarantineDir = quarantineDir,
        };
        // The record is added before any file is touched, so the finally block saves it even when
        // the rollback stops part-way.
        index.Restores.Add(record);

        var log = new List<object>();
        // Keep steps are dropped here; the progress totals count only steps that touch files.
        var steps = plan.Steps.Where(s => s.Action != RestoreAction.Keep).ToList();
        record.Kept = plan.Steps.Count - steps.Count;

        try
        {
            for (int i = 0; i < steps.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                RestoreStep step = steps[i];
                string livePath = Path.Combine(plan.InstallDir, step.RelativePath);
                progress?.Report(new RestoreProgress(i, steps.Count, step.RelativePath));

                // Every replaced version is quarantined, never deleted.
                if (File.Exists(livePath))
                {
                    string destination = MoveToQuarantine(livePath, quarantineDir, step.RelativePath);
                    log.Add(new { action = "quarantined", file = step.RelativePath, to = destination });
                    if (step.Action == RestoreAction.Quarantine) record.Quarantined++;
                }

                if (step.Action == RestoreAction.Restore)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(livePath)!);
                    File.Copy(Path.Combine(plan.SnapshotDir, FilesFolder, step.RelativePath), livePath, overwrite: false);
                    // File.Copy makes a new file rather than a link, so the new file's identity is
                    // stored in RestoredFiles, which the next Check compares against in place of
                    // the recording.
                    index.RestoredFiles![step.RelativePath] = FileIdentity.Read(livePath).ToStored();
                    log.Add(new { action = "restored", file = step.RelativePath });
                    record.Restored++;
                }
            }
            record.Completed = true;
            progress?.Report(new RestoreProgress(steps.Count, steps.Count, ""));
        }
        finally
        {
            // The journal is written even when the rollback stopped — what was done stays visible.
            index.Save(plan.SnapshotDir);
            // No log is written when nothing was moved or copied. File.WriteAllText overwrites any
            // earlier rollback-log.json in the same quarantine folder.
            if (log.Count > 0)
            {
                Directory.CreateDirectory(quarantineDir);
                File.WriteAllText(Path.Combine(quarantineDir, "rollback-log.json"), JsonSerializer.Serialize(
                    new { snapshot = plan.SnapshotDir, snapshotBuildId = plan.SnapshotBuildId,
                          steamBuildId, record.At, record.Completed, steps = log },
                    new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        return record;
    }

    /// <summary>Moves a live file into the quarantine, subfolders preserved.</summary>
    public static string MoveToQuarantine(string livePath, string quarantineDir, string relativePath)
    {
        // Files go under quarantineDir/files/relativePath. Because overwrite is false, a file
        // already at that spot makes File.Move throw, which ends ApplyRestore through its finally
        // block.
        string destination = Path.Combine(quarantineDir, FilesFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(livePath, destination, overwrite: false);
        return destination;
    }

    // ---------------------------------------------------------------------
    // File walking
    // ---------------------------------------------------------------------

    /// <summary>
    /// Every file under <paramref name="root"/>, relative, depth-first. Neither the snapshot nor
    /// the check ever follows a reparse point — that refusal is the product's safety boundary.
    /// <paramref name="skipped"/> collects what the walk left behind.
    /// </summary>
    public static IEnumerable<string> WalkFiles(string root, List<string>? skipped = null)
    {
        // Enumeration is one level at a time, with an explicit stack, so every entry's reparse
        // attribute is tested before the walk descends into it. Popping the stack
        // last-in-first-out is what makes the order depth-first.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,      // hidden / system files still count
            IgnoreInaccessible = false,       // an unreadable entry throws rather than vanishing
            ReturnSpecialDirectories = false,
        };

        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos("*", options))
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // Reparse points are reported by relative path, whether they are files or
                    // directories, and their contents are never listed.
                    skipped?.Add(Path.GetRelativePath(root, entry.FullName));
                    continue;
                }
                if (entry is DirectoryInfo dir)
                {
                    pending.Push(dir.FullName);
                    continue;
                }
                // Being an iterator, the walk does nothing until it is enumerated, so an
                // unreadable directory throws in the caller's loop.
                yield return Path.GetRelativePath(root, entry.FullName);
            }
        }
    }

    // ---------------------------------------------------------------------

    private static bool SameSteps(RestorePlan a, RestorePlan b) =>
        a.Steps.Count == b.Steps.Count
        && a.Steps.Zip(b.Steps).All(p => p.First.Action == p.Second.Action
            && string.Equals(p.First.RelativePath, p.Second.RelativePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// StoredIdentity keeps the size as a string; a value that cannot be parsed counts as 0.
    /// </summary>
    private static long SizeOf(StoredIdentity id) => long.TryParse(id.Size, out long s) ? s : 0;

    private static long SizeOnDisk(string installDir, string rel)
    {
        // A file that is missing or unreadable counts as 0, because FileNotFoundException derives
        // from IOException.
        try { return new FileInfo(Path.Combine(installDir, rel)).Length; }
        catch (IOException) { return 0; }
    }

    /// <summary>
    /// For example, seven files give the first five names followed by " and 2 more".
    /// </summary>
    private static string Preview(List<string> files) =>
        string.Join(", ", files.Take(5)) + (files.Count > 5 ? $" and {files.Count - 5} more" : "");
}
