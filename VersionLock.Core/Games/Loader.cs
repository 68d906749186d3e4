/*
 * A game's mod loader: the exe that starts the game with it, and the files whose names say which
 * game versions the installed loader build is made for (skse64_1_5_97.dll is made for 1.5.97).
 */
namespace VersionLock.Core.Games;

public sealed class Loader
{
    public string Name { get; init; } = "";
    public string LaunchExe { get; init; } = "";
    public string Url { get; init; } = "";
    /// <summary>The pattern of the version-named files, one * standing for the version with _ between its parts.</summary>
    public string VersionFiles { get; init; } = "";

    public bool IsInstalled(string installDir) => File.Exists(Path.Combine(installDir, LaunchExe));

    public IReadOnlyList<string> SupportedVersions(string installDir)
    {
        var star = VersionFiles.IndexOf('*');
        if (star < 0 || !Directory.Exists(installDir)) return [];
        var prefix = VersionFiles[..star];
        var suffix = VersionFiles[(star + 1)..];
        return Directory.EnumerateFiles(installDir, VersionFiles)
            .Select(Path.GetFileName)
            .Select(name => name![prefix.Length..^suffix.Length].Split('_'))
            .Where(parts => parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)))
            .Select(parts => string.Join('.', parts))
            .Order(StringComparer.Ordinal)
            .ToList();
    }
}
