/*
 * Checks snapshots and rollback through GameProtector and SnapshotEngine. A snapshot of one build
 * is taken, the install changes, and PlanRollback sorts each changed file into Restore, Quarantine
 * or Keep before ApplyRollback carries out the plan. Steam's cached depot manifest for the new
 * build decides which added files belong to Steam; without it, every added file is quarantined.
 * Other tests cover in-place edits and damaged snapshot copies that block a restore, a second
 * snapshot of one build, and a folder that changed after the plan was made.
 */
using VersionLock.Core.Snapshots;

namespace VersionLock.Core.Tests;

public class SnapshotTests
{
    [Fact]
    public void RollbackPutsTheSnapshotBackQuarantinesSteamsNewFileAndKeepsAMod()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000", depots: ["101 11"]);
        TestSteam.WriteFile(app.InstallDir, "game.exe", "old exe");
        TestSteam.WriteFile(app.InstallDir, "data/level.pak", "old pak");
        // The snapshot is keyed by the app's build id, 1000 here.
        var shot = t.Protector.TakeSnapshot(app);
        Assert.Equal(2, shot.FileCount);
        Assert.True(t.Protector.HasSnapshotOf(app, "1000"));

        // The update: Steam writes a new exe, adds a file of its own; the user adds a mod.
        File.Delete(Path.Combine(app.InstallDir, "game.exe"));
        // Deleting first makes a new file rather than writing through the old one, which the Check
        // test shows would block a restore.
        TestSteam.WriteFile(app.InstallDir, "game.exe", "new exe!");
        TestSteam.WriteFile(app.InstallDir, "new.dll", "steam's");
        TestSteam.WriteFile(app.InstallDir, "mymod.esp", "mod");
        // Rewriting the manifest moves the app to build 1100 with depot 101 at manifest 12.
        app = t.WriteApp("100", "1100", depots: ["101 12"]);
        // Steam's list for the new build names game.exe and new.dll, so new.dll is quarantined,
        // while mymod.esp, which isn't listed, is kept.
        t.CacheManifest("101", "12", ("game.exe", 8), ("new.dll", 7));

        var plan = t.Protector.PlanRollback(app, t.Store.Latest(app)!);
        Assert.True(plan.CanApply);
        Assert.True(plan.KnowsSteamFiles);
        // data/level.pak is unchanged, so it gets no step; the steps are sorted by action so they
        // can be compared.
        Assert.Equal([(RestoreAction.Restore, "game.exe"), (RestoreAction.Quarantine, "new.dll"), (RestoreAction.Keep, "mymod.esp")],
            plan.Steps.Select(s => (s.Action, s.RelativePath)).OrderBy(s => s.Action));
        // Only game.exe comes back from the snapshot, and "old exe" is 7 bytes.
        Assert.Equal(7, plan.BytesToCopy);

        var record = t.Protector.ApplyRollback(app, plan, null, CancellationToken.None);

        Assert.True(record.Completed);
        Assert.Equal("1100", record.SteamBuildId);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(app.InstallDir, "game.exe")));
        Assert.Equal("old pak", File.ReadAllText(Path.Combine(app.InstallDir, "data/level.pak")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(app.InstallDir, "mymod.esp")));
        Assert.False(File.Exists(Path.Combine(app.InstallDir, "new.dll")));
        // The exe Steam wrote and the new.dll file both end up under the quarantine's files
        // folder.
        Assert.Equal("new exe!", File.ReadAllText(Path.Combine(record.QuarantineDir!, "files", "game.exe")));
        Assert.True(File.Exists(Path.Combine(record.QuarantineDir!, "files", "new.dll")));
        // The rollback is recorded on the snapshot together with Steam's build at the time.
        Assert.Equal("1100", t.Store.Latest(app)!.LastRestore!.SteamBuildId);

        // After the rollback the folder matches the snapshot again: nothing but the mod is left.
        Assert.True(t.Protector.PlanRollback(app, t.Store.Latest(app)!).NothingToDo);
    }

    [Fact]
    public void PlanWithoutSteamsFileListQuarantinesEveryAddedFile()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000", depots: ["101 11"]);
        TestSteam.WriteFile(app.InstallDir, "game.exe", "exe");
        t.Protector.TakeSnapshot(app);
        TestSteam.WriteFile(app.InstallDir, "mymod.esp", "mod");

        var plan = t.Protector.PlanRollback(app, t.Store.Latest(app)!);

        Assert.False(plan.KnowsSteamFiles);
        // With no cached manifest the mod is the only added file, and it is quarantined too.
        Assert.Equal(RestoreAction.Quarantine, Assert.Single(plan.Steps).Action);
    }

    [Fact]
    public void CheckBlocksFilesEditedInPlaceAndDamagedSnapshotCopies()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        TestSteam.WriteFile(app.InstallDir, "settings.ini", "a=1");
        TestSteam.WriteFile(app.InstallDir, "game.exe", "old exe");
        t.Protector.TakeSnapshot(app);
        var dir = t.Store.SnapshotDir(app, "1000");

        // Written through the same file: the snapshot's link changed with it.
        File.AppendAllText(Path.Combine(app.InstallDir, "settings.ini"), "\nb=2");
        // Replaced by a new file, but the snapshot's own copy is gone.
        File.Delete(Path.Combine(app.InstallDir, "game.exe"));
        TestSteam.WriteFile(app.InstallDir, "game.exe", "new exe");
        File.Delete(Path.Combine(dir, "files", "game.exe"));

        var check = SnapshotEngine.Check(dir);
        // settings.ini changed through the linked file, game.exe's snapshot copy is gone, and
        // neither case counts as replaced.
        Assert.Equal(["settings.ini"], check.EditedInPlace);
        Assert.Equal(["game.exe"], check.Damaged);
        Assert.Empty(check.Replaced);

        var plan = SnapshotEngine.PlanRestore(dir, null);
        Assert.False(plan.CanApply);
        Assert.Equal(2, plan.Blockers.Count);
        // Both findings block, and ApplyRestore throws on a plan that has blockers.
        Assert.Throws<InvalidOperationException>(() => SnapshotEngine.ApplyRestore(plan, Path.Combine(t.Root, "q"), "1000"));
    }

    [Fact]
    public void ASecondSnapshotOfOneBuildIsRefused()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        TestSteam.WriteFile(app.InstallDir, "game.exe", "exe");
        t.Protector.TakeSnapshot(app);

        var ex = Assert.Throws<SnapshotExistsException>(() => t.Protector.TakeSnapshot(app));
        // SnapshotExistsException derives from IOException, so handlers for IO errors also catch
        // it.
        Assert.IsAssignableFrom<IOException>(ex);
    }

    [Fact]
    public void ApplyRefusesWhenTheFolderChangedSincePreview()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        TestSteam.WriteFile(app.InstallDir, "game.exe", "exe");
        t.Protector.TakeSnapshot(app);
        File.Delete(Path.Combine(app.InstallDir, "game.exe"));
        var plan = t.Protector.PlanRollback(app, t.Store.Latest(app)!);
        // A file added after the plan was made makes ApplyRollback throw, and game.exe stays
        // unrestored.
        TestSteam.WriteFile(app.InstallDir, "extra.txt", "x");

        Assert.Throws<InvalidOperationException>(() => t.Protector.ApplyRollback(app, plan, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(app.InstallDir, "game.exe")));
    }
}
