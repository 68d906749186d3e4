/*
 * Checks UpdateHold's edits to an app manifest. Setting AutoUpdateBehavior rewrites just that line
 * or adds it when it is missing, leaves one backup per call, and keeps a read-only manifest
 * read-only. A file that isn't an AppState is refused with a FormatException and left untouched.
 */
using VersionLock.Core.Hold;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Tests;

public class HoldTests
{
    [Fact]
    public void SetUpdateBehaviorChangesOnlyTheSettingAndLeavesABackup()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        var before = File.ReadAllLines(app.ManifestPath);
        var backups = Path.Combine(t.Root, "backups");

        new UpdateHold().SetUpdateBehavior(app, 1, backups);

        var after = File.ReadAllLines(app.ManifestPath);
        Assert.Equal(before.Length, after.Length);
        // Same line count and exactly one differing line: the value was changed in place, not
        // appended.
        Assert.Equal(["\t\"AutoUpdateBehavior\"\t\t\"1\""], after.Except(before));
        Assert.Equal(1, SteamLibrary.ReadAppManifest(app.ManifestPath, t.Root)!.AutoUpdateBehavior);
        // The single backup holds the manifest as it was before the change.
        Assert.Equal(before, File.ReadAllLines(Assert.Single(Directory.GetFiles(backups))));

        new UpdateHold().SetUpdateBehavior(app, 0, backups);
        // A second call adds a second backup instead of overwriting the first.
        Assert.Equal(2, Directory.GetFiles(backups).Length);
    }

    [Fact]
    public void AManifestWithoutTheKeyGetsItAndAReadOnlyOneStaysReadOnly()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        // Removes the key line by exact text, so SetUpdateBehavior has to insert it.
        File.WriteAllText(app.ManifestPath, File.ReadAllText(app.ManifestPath).Replace("\t\"AutoUpdateBehavior\"\t\t\"0\"\n", ""));
        UpdateHold.SetManifestReadOnly(app, true);

        new UpdateHold().SetUpdateBehavior(app, 1, Path.Combine(t.Root, "backups"));

        var read = SteamLibrary.ReadAppManifest(app.ManifestPath, t.Root)!;
        // BuildId surviving shows the rest of the manifest is intact after the insert.
        Assert.Equal((1, true, "1000"), (read.AutoUpdateBehavior, read.ManifestReadOnly, read.BuildId));
        UpdateHold.SetManifestReadOnly(app, false);
        Assert.False(SteamLibrary.ReadAppManifest(app.ManifestPath, t.Root)!.ManifestReadOnly);
    }

    [Fact]
    public void AFileThatIsntAnAppManifestIsRefused()
    {
        using var t = new TestSteam();
        var app = t.WriteApp("100", "1000");
        File.WriteAllText(app.ManifestPath, "\"libraryfolders\" { }");

        Assert.Throws<FormatException>(() => new UpdateHold().SetUpdateBehavior(app, 1, Path.Combine(t.Root, "backups")));
        Assert.Equal("\"libraryfolders\" { }", File.ReadAllText(app.ManifestPath));
    }
}
