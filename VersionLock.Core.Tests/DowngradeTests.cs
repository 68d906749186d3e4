/*
 * Checks the downgrade path from catalog lookup to an applied install. The catalog supplies
 * versions with depots, DLC depots and cleanup rules, and DepotsFor picks the depots a given
 * install owns. CheckDownload judges a depot download folder against Steam's cached manifest, and
 * Plan then Apply copy the old files in while moving replaced and cleaned-up files to a quarantine
 * folder. Other tests parse binary depot manifests, match an installed app to a catalog version by
 * manifest ids or by branch, and read a loader's supported versions from its file names. Most
 * tests build their Steam folder through a TestSteam that is disposed at the end.
 */
using System.IO.Compression;
using VersionLock.Core.Downgrade;
using VersionLock.Core.Games;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Tests;

public class DowngradeTests
{
    /// <summary>
    /// Shared by several tests: depot 101 at manifest 11, one DLC depot 102 at manifest 22 with a
    /// display name, and a cleanup glob under Data that matches new_1.pak in the Apply test.
    /// </summary>
    private static readonly GameVersion Old = new()
    {
        Version = "1.0",
        Method = "depots",
        Depots = [new("101", "11")],
        DlcDepots = [new("102", "22", "The DLC")],
        Cleanup = [new("Data/new_*.pak", "Packs the update added")],
    };

    [Fact]
    public void TheCatalogFindsAGuidedGameWithEveryRoute()
    {
        var catalog = new GameCatalog();
        // Relies on the built-in catalog holding app 489830 with a loader entry.
        var skyrim = catalog.Find("489830")!;

        Assert.Equal("skse64_loader.exe", skyrim.Loader!.LaunchExe);
        // One version per route: depots, patcher, and one with no method set at all.
        Assert.Equal(["depots", "patcher", null], skyrim.Versions.Select(v => v.Method));
        Assert.NotEmpty(skyrim.Versions[0].Cleanup);
        // Some version of app 294100 lists at least one framework.
        Assert.Contains(catalog.Find("294100")!.Versions, v => v.Frameworks.Count > 0);
        // An unknown app id gives null rather than throwing.
        Assert.Null(catalog.Find("1"));
    }

    [Fact]
    public void DepotsForAddsOnlyTheDlcThisInstallHasAndMakesItsConsoleCommands()
    {
        // Install entries are (depot, manifest, size, dlcappid); the install's own manifest ids 99
        // and 98 are ignored, and the commands below use the version's 11 and 22.
        var withDlc = Old.DepotsFor([new("101", "99", 1, null), new("102", "98", 1, "5")]);
        // Without depot 102 in the install, the DLC depot is dropped and only the plain DepotRef
        // for 101 remains.
        var without = Old.DepotsFor([new("101", "99", 1, null)]);

        // The command is download_depot followed by the app id, the depot id and the manifest id.
        Assert.Equal(["download_depot 7 101 11", "download_depot 7 102 22"], withDlc.Select(d => GameVersion.ConsoleCommand("7", d)));
        Assert.Equal("The DLC", withDlc[1].Name);
        Assert.Equal([new DepotRef("101", "11")], without);
    }

    [Fact]
    public void CheckDownloadTellsMissingEmptyVerifiedAndWrongSizeApart()
    {
        using var t = new TestSteam();
        var depot = Old.Depots[0];
        // No download folder at all: Present is false.
        Assert.False(DepotInstaller.CheckDownload(t.Steam, "7", depot).Present);

        var dir = t.Steam.DepotDownloadDir("7", "101");
        Directory.CreateDirectory(dir);
        // An empty folder counts as present but not ready.
        var empty = DepotInstaller.CheckDownload(t.Steam, "7", depot);
        Assert.True(empty.Present);
        Assert.False(empty.Ready);

        TestSteam.WriteFile(dir, "game.exe", "12345");
        // With files but no cached manifest, the download is ready and MatchesSteamList stays null
        // because nothing could be compared.
        var unverified = DepotInstaller.CheckDownload(t.Steam, "7", depot);
        Assert.Equal((true, null), (unverified.Ready, unverified.MatchesSteamList));

        // The cached list for depot 101 at 11 has game.exe at 5 bytes, the length of the
        // five-character file written above.
        t.CacheManifest("101", "11", ("game.exe", 5));
        var verified = DepotInstaller.CheckDownload(t.Steam, "7", depot);
        Assert.Equal((true, true, 1, 5L), (verified.Ready, verified.MatchesSteamList, verified.FileCount, verified.Bytes));

        // Rewrites the same cache entry so game.exe is expected at 9 bytes and other.dll is
        // expected too, giving one size problem and one missing file.
        t.CacheManifest("101", "11", ("game.exe", 9), ("other.dll", 1));
        var wrong = DepotInstaller.CheckDownload(t.Steam, "7", depot);
        Assert.False(wrong.Ready);
        Assert.False(wrong.MatchesSteamList);
        Assert.Equal(["game.exe is the wrong size (still downloading?)", "Missing other.dll"], wrong.Problems);
    }

    [Fact]
    public void ApplyQuarantinesReplacedFilesAndTheCleanupAndLogsIt()
    {
        using var t = new TestSteam();
        // The install has depot 101 at manifest 12, so DepotsFor yields the version's depot 101 at
        // 11.
        var app = t.WriteApp("7", "2000", depots: ["101 12"]);
        TestSteam.WriteFile(app.InstallDir, "game.exe", "new exe");
        TestSteam.WriteFile(app.InstallDir, "Data/new_1.pak", "pack");
        TestSteam.WriteFile(app.InstallDir, "Data/keep.esp", "mod");
        TestSteam.WriteFile(t.Steam.DepotDownloadDir("7", "101"), "game.exe", "old");
        TestSteam.WriteFile(t.Steam.DepotDownloadDir("7", "101"), "old.dll", "lib");
        // A folder that a rule names and the depot lays files into stays.
        TestSteam.WriteFile(app.InstallDir, "Scripts/main.pex", "new script");
        TestSteam.WriteFile(t.Steam.DepotDownloadDir("7", "101"), "Scripts/main.pex", "script");

        // The cleanup rules are the version's Data/new_* glob plus a rule naming the Scripts
        // folder, which the depot also writes into.
        var plan = DepotInstaller.Plan(t.Steam, "7", app.InstallDir, Old.DepotsFor(app.Depots), [.. Old.Cleanup, new("Scripts", "Scripts")]);
        // Three depot files (game.exe, old.dll, Scripts/main.pex), two of which replace existing
        // files, with 3 + 3 + 6 = 12 bytes to copy.
        Assert.Equal((3, 2, 12L), (plan.Files.Count, plan.Replacing, plan.Bytes));
        // keep.esp doesn't match the glob, and the cleaned path comes back built with the
        // platform's separator.
        Assert.Equal([Path.Combine("Data", "new_1.pak")], plan.Cleanup);

        var quarantine = t.Store.NewQuarantineDir(app, "downgrade to 1.0");
        // The quarantine folder gets a files subfolder that mirrors the install layout, plus a
        // downgrade-log.json naming what was moved.
        DepotInstaller.Apply(plan, quarantine);

        Assert.Equal("old", File.ReadAllText(Path.Combine(app.InstallDir, "game.exe")));
        Assert.Equal("lib", File.ReadAllText(Path.Combine(app.InstallDir, "old.dll")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(app.InstallDir, "Data", "keep.esp")));
        Assert.Equal("script", File.ReadAllText(Path.Combine(app.InstallDir, "Scripts", "main.pex")));
        Assert.False(File.Exists(Path.Combine(app.InstallDir, "Data", "new_1.pak")));
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(quarantine, "files", "game.exe")));
        Assert.True(File.Exists(Path.Combine(quarantine, "files", "Data", "new_1.pak")));
        Assert.Contains("new_1.pak", File.ReadAllText(Path.Combine(quarantine, "downgrade-log.json")));
    }

    [Fact]
    public void PlanRefusesADepotThatIsntDownloaded()
    {
        using var t = new TestSteam();
        // Plan needs each depot's download folder; none exists here, so it throws
        // DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => DepotInstaller.Plan(t.Steam, "7", t.Root, Old.Depots, []));
    }

    [Fact]
    public void DepotManifestReadsZippedDataAndRefusesUnknownOrCutSections()
    {
        // A one-file manifest with the encrypted-filenames flag set, wrapped as the only entry of
        // a zip, so Parse has to unpack it first.
        var bytes = TestSteam.ManifestBytes(101, [("bin/game.dll", 3)], encrypted: true);
        var zipped = new MemoryStream();
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = zip.CreateEntry("z").Open())
            entry.Write(bytes);

        var manifest = DepotManifest.Parse(zipped.ToArray());
        // The stored name used a forward slash; NormalizedName gives backslashes.
        Assert.Equal(@"bin\game.dll", manifest.Files.Single().NormalizedName);
        // Manifest id 42 is the fixed value TestSteam writes into the metadata section.
        Assert.Equal((101u, 42UL, true), (manifest.Metadata.DepotId, manifest.Metadata.ManifestId, manifest.Metadata.FilenamesEncrypted));

        var unknown = new MemoryStream();
        // A section under a tag the parser doesn't know is refused.
        TestSteam.Section(unknown, 0xDEADBEEF, [1, 2]);
        Assert.Throws<InvalidDataException>(() => DepotManifest.Parse(unknown.ToArray()));
        // A section header is a 4-byte tag plus a 4-byte length, so cutting at 6 ends inside the
        // first header and cutting at 12 ends inside the first body.
        Assert.Throws<InvalidDataException>(() => DepotManifest.Parse(bytes[..6]));
        Assert.Throws<InvalidDataException>(() => DepotManifest.Parse(bytes[..12]));
    }

    [Fact]
    public void MatchInstalledByDepotManifestsOrByBranch()
    {
        // newest has no depots, so only Old can match by manifest ids.
        var newest = new GameVersion { Version = "2.0" };
        var game = new GameInfo { Versions = [Old, newest] };
        var app = new SteamApp
        {
            AppId = "7", Name = "G", LibraryPath = "", ManifestPath = "", InstallDir = "", BuildId = "1",
            Depots = [new("101", "11", 1, null)],
        };
        // Depot 101 at manifest 11 matches Old; the same depot at 12 matches no version.
        Assert.Same(Old, game.MatchInstalled(app));
        Assert.Null(game.MatchInstalled(app with { Depots = [new("101", "12", 1, null)] }));

        var legacy = new GameVersion { Method = "branch", Branch = "legacy" };
        var latest = new GameVersion { Method = "branch", Branch = "" };
        // With HoldsWithBranch the beta key decides: Legacy matches legacy regardless of case, no
        // key matches the empty branch, and an unlisted key matches nothing.
        var branchGame = new GameInfo { HoldsWithBranch = true, Versions = [legacy, latest] };
        Assert.Same(legacy, branchGame.MatchInstalled(app with { BetaKey = "Legacy" }));
        Assert.Same(latest, branchGame.MatchInstalled(app));
        Assert.Null(branchGame.MatchInstalled(app with { BetaKey = "beta" }));
    }

    [Fact]
    public void TheLoaderReadsTheVersionsItsFilesAreMadeFor()
    {
        using var t = new TestSteam();
        // t.Root serves as the game folder for the loader's file checks.
        var loader = new GameCatalog().Find("489830")!.Loader!;
        Assert.False(loader.IsInstalled(t.Root));
        // Two of the DLL names carry underscore-separated versions; the steam_loader DLL carries
        // none and is not counted.
        foreach (var f in new[] { "skse64_loader.exe", "skse64_1_6_640.dll", "skse64_steam_loader.dll", "skse64_1_5_97.dll" })
            TestSteam.WriteFile(t.Root, f, "");

        Assert.True(loader.IsInstalled(t.Root));
        // Underscores in the file names become dots in the versions.
        Assert.Equal(["1.5.97", "1.6.640"], loader.SupportedVersions(t.Root));
    }
}
