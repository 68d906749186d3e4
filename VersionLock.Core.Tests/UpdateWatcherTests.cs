/*
 * Tests UpdateWatcher.CheckNow with a fake Steam library. Once a game is in the active list, a
 * pending update gets exactly one snapshot and a later build change gets exactly one UpdateApplied
 * event. A failed snapshot comes back as an event and a log line.
 */
namespace VersionLock.Core.Tests;

public class UpdateWatcherTests
{
    [Fact]
    public void SnapshotsAPendingUpdateOnceThenAnnouncesTheAppliedUpdateOnce()
    {
        using var t = new TestSteam();
        var log = new ActivityLog(Path.Combine(t.Root, "data"));
        var active = new List<string>();
        // The watcher reads the active ids through this lambda, so adding an id later affects the
        // next check.
        using var watcher = new UpdateWatcher(t.Protector, () => active, log);
        var app = t.WriteApp("100", "1000", "1100");
        TestSteam.WriteFile(app.InstallDir, "game.exe", "exe");

        // Nothing is active yet, so the pending update yields no event and no snapshot.
        Assert.Empty(watcher.CheckNow());
        Assert.False(t.Protector.HasSnapshotOf(app, "1000"));

        active.Add("100");
        var first = Assert.Single(watcher.CheckNow());
        Assert.Equal(WatchEventKind.SnapshotTaken, first.Kind);
        Assert.True(t.Protector.HasSnapshotOf(app, "1000"));
        // A repeat check on the same pending update must not snapshot again.
        Assert.Empty(watcher.CheckNow());

        t.WriteApp("100", "1100");
        Assert.Equal(WatchEventKind.UpdateApplied, Assert.Single(watcher.CheckNow()).Kind);
        Assert.Empty(watcher.CheckNow());
        Assert.NotNull(watcher.LastCheck);
    }

    [Fact]
    public void AFailedSnapshotIsReportedAndLogged()
    {
        using var t = new TestSteam();
        var log = new ActivityLog(Path.Combine(t.Root, "data"));
        using var watcher = new UpdateWatcher(t.Protector, () => ["100"], log);
        var app = t.WriteApp("100", "1000", "1100");
        TestSteam.WriteFile(app.InstallDir, "game.exe", "exe");
        // A file where the snapshot folder should go makes the snapshot fail.
        Directory.CreateDirectory(t.Store.AppDir(app));
        File.WriteAllText(t.Store.SnapshotDir(app, "1000"), "in the way");

        Assert.Equal(WatchEventKind.SnapshotFailed, Assert.Single(watcher.CheckNow()).Kind);
        // The failure also reaches the activity log under the game's name.
        Assert.Contains("Snapshot of Test Game failed", File.ReadAllText(log.FilePath));
    }
}
