/*
 * Checks SteamLibrary's reading of libraryfolders.vdf and app manifests. It covers each listed
 * library with its app ids, the apps in each library with their install folders, the root alone
 * when the library file is missing, a FormatException for a broken one, and every field an app
 * manifest provides.
 */
using VersionLock.Core.Steam;

namespace VersionLock.Core.Tests;

public class SteamLibraryTests
{
    [Fact]
    public void LoadsEveryLibraryAndItsApps()
    {
        using var t = new TestSteam();
        var second = Path.Combine(t.Root, "Second Library");
        Directory.CreateDirectory(Path.Combine(second, "steamapps"));
        // Backslashes are doubled because VDF strings escape them; the file also holds a //
        // comment and both one-line and block layouts.
        File.WriteAllText(Path.Combine(t.Root, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                // the root itself
                "0" { "path" "{{t.Root.Replace("\\", "\\\\")}}" "apps" { "100" "5" } }
                "1"
                {
                    "path"  "{{second.Replace("\\", "\\\\")}}"
                    "apps" { "200" "7" }
                }
            }
            """);
        t.WriteApp("100", "1000");
        // App 200's manifest is a copy of app 100's, so its install folder is still game100, but
        // under the second library.
        File.Copy(t.ManifestPath("100"), Path.Combine(second, "steamapps", "appmanifest_200.acf"));
        // A cut-off manifest: LoadApps skips it, so only two apps load.
        File.WriteAllText(Path.Combine(t.Root, "steamapps", "appmanifest_300.acf"), "\"AppState\" { \"appid\" ");

        var libraries = t.Steam.LoadLibraries();
        Assert.Equal([t.Root, second], libraries.Select(l => l.Path));
        // AppIds come from each library's apps block in the vdf.
        Assert.Equal(["200"], libraries[1].AppIds);

        var apps = t.Steam.LoadApps();
        Assert.Equal([t.Root, second], apps.Select(a => a.LibraryPath));
        Assert.Equal(Path.Combine(second, "steamapps", "common", "game100"), apps[1].InstallDir);
    }

    [Fact]
    public void MissingLibraryFileMeansTheRootAloneAndAMalformedOneIsAFormatError()
    {
        using var t = new TestSteam();
        // With no libraryfolders.vdf, the root is the only library.
        Assert.Equal([t.Root], t.Steam.LoadLibraries().Select(l => l.Path));

        File.WriteAllText(Path.Combine(t.Root, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"0\" {");
        Assert.Throws<FormatException>(() => t.Steam.LoadLibraries());
    }

    [Fact]
    public void ReadsEveryManifestField()
    {
        using var t = new TestSteam();
        // Depot 102 gets dlcappid 150, extra adds BytesToDownload and a UserConfig block with a
        // beta key, and the name holds escaped quotes.
        t.WriteApp("100", "1000", "1100", ["101 11", "102 22 150"],
            "\t\"BytesToDownload\"\t\t\"5000\"\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"legacy\"\n\t}\n", name: "Game \\\"Quoted\\\"");
        // ManifestReadOnly is read from this file attribute.
        File.SetAttributes(t.ManifestPath("100"), FileAttributes.ReadOnly);

        var app = SteamLibrary.ReadAppManifest(t.ManifestPath("100"), t.Root)!;

        Assert.Equal("Game \"Quoted\"", app.Name);
        Assert.Equal(("1000", "1100", 4L, 0), (app.BuildId, app.TargetBuildId, app.StateFlags, app.AutoUpdateBehavior));
        // StateFlags is 4 and TargetBuildID 1100 differs from buildid 1000 in this manifest.
        Assert.True(app.HasPendingUpdate);
        Assert.Equal(5000, app.BytesToDownload);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), app.LastUpdated);
        Assert.Equal("legacy", app.BetaKey);
        Assert.True(app.ManifestReadOnly);
        Assert.Equal([new InstalledDepot("101", "11", 100, null), new InstalledDepot("102", "22", 100, "150")], app.Depots);
        // A missing manifest file gives null, not an exception.
        Assert.Null(SteamLibrary.ReadAppManifest(Path.Combine(t.Root, "nothing.acf"), t.Root));
    }
}
