/*
 * Reads what Steam keeps on disk under its root folder: the library folders listed in
 * steamapps/libraryfolders.vdf, the app manifests (appmanifest_*.acf) in each library, the depot
 * downloads of Steam's console and the depot manifests it caches. Nothing here writes.
 */
using System.Diagnostics;
using System.Globalization;

namespace VersionLock.Core.Steam;

public sealed class SteamLibrary
{
    /// <param name="root">Steam's own folder, the one holding steam.exe.</param>
    public SteamLibrary(string root) => Root = root;

    public string Root { get; }

    /// <summary>
    /// Every library folder Steam knows, the root first. Without libraryfolders.vdf the root is the
    /// only one; a file that won't parse is a FormatException.
    /// </summary>
    public IReadOnlyList<SteamLibraryFolder> LoadLibraries()
    {
        var file = Path.Combine(Root, "steamapps", "libraryfolders.vdf");
        var libraries = new List<SteamLibraryFolder>();
        if (File.Exists(file))
        {
            var folders = VdfReader.Parse(File.ReadAllText(file)).Values.OfType<VdfObject>().FirstOrDefault()
                ?? throw new FormatException($"{file} has no library list.");
            // Entries are numbered "0", "1", …; older files hold a bare path, newer ones a block.
            foreach (var (key, value) in folders)
            {
                if (!key.All(char.IsAsciiDigit)) continue;
                if (value is string path)
                    libraries.Add(new SteamLibraryFolder(path, []));
                else if (value is VdfObject block && block.Text("path") is { } blockPath)
                    libraries.Add(new SteamLibraryFolder(blockPath, block.Block("apps")?.Keys.ToList() ?? []));
            }
        }
        if (!libraries.Any(l => SamePath(l.Path, Root)))
            libraries.Insert(0, new SteamLibraryFolder(Root, []));
        return libraries;
    }

    /// <summary>Every installed app of every library, as its manifest describes it.</summary>
    public IReadOnlyList<SteamApp> LoadApps()
    {
        var apps = new List<SteamApp>();
        foreach (var library in LoadLibraries())
        {
            var steamapps = Path.Combine(library.Path, "steamapps");
            if (!Directory.Exists(steamapps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
                if (ReadAppManifest(manifest, library.Path) is { } app) apps.Add(app);
        }
        return apps;
    }

    /// <summary>Null for a manifest that can't be read or isn't an app manifest.</summary>
    public static SteamApp? ReadAppManifest(string manifestPath, string libraryPath)
    {
        try
        {
            var state = VdfReader.Parse(File.ReadAllText(manifestPath)).Block("AppState");
            if (state?.Text("appid") is not { } appId || state.Text("installdir") is not { } installDir) return null;
            var depots = state.Block("InstalledDepots")?
                .Where(d => d.Value is VdfObject)
                .Select(d => (Id: d.Key, Block: (VdfObject)d.Value))
                .Select(d => new InstalledDepot(d.Id, d.Block.Text("manifest") ?? "", Number(d.Block.Text("size")), d.Block.Text("dlcappid")))
                .ToList();
            var lastUpdated = Number(state.Text("LastUpdated"));
            var betaKey = state.Block("UserConfig")?.Text("BetaKey");
            return new SteamApp
            {
                AppId = appId,
                Name = state.Text("name") ?? appId,
                LibraryPath = libraryPath,
                ManifestPath = manifestPath,
                InstallDir = Path.Combine(libraryPath, "steamapps", "common", installDir),
                BuildId = state.Text("buildid") ?? "0",
                TargetBuildId = state.Text("TargetBuildID"),
                StateFlags = Number(state.Text("StateFlags")),
                AutoUpdateBehavior = int.TryParse(state.Text("AutoUpdateBehavior"), out var behavior) ? behavior : null,
                BytesToDownload = Number(state.Text("BytesToDownload")),
                BytesToStage = Number(state.Text("BytesToStage")),
                LastUpdated = lastUpdated > 0 ? DateTimeOffset.FromUnixTimeSeconds(lastUpdated) : null,
                // Steam's default branch has no key, or an empty one.
                BetaKey = string.IsNullOrEmpty(betaKey) ? null : betaKey,
                ManifestReadOnly = File.GetAttributes(manifestPath).HasFlag(FileAttributes.ReadOnly),
                Depots = depots ?? [],
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Where Steam's console puts a depot it downloads.</summary>
    public string DepotDownloadDir(string appId, string depotId) =>
        Path.Combine(Root, "steamapps", "content", "app_" + appId, "depot_" + depotId);

    /// <summary>The depot manifest Steam cached when it installed that build, or null.</summary>
    public string? FindCachedManifest(string depotId, string manifestId)
    {
        var path = Path.Combine(Root, "depotcache", $"{depotId}_{manifestId}.manifest");
        return File.Exists(path) ? path : null;
    }

    /// <summary>True while a process named steam runs.</summary>
    public static bool IsSteamRunning()
    {
        var processes = Process.GetProcessesByName("steam");
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    private static long Number(string? text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
