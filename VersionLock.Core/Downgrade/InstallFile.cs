namespace VersionLock.Core.Downgrade;

/// <summary>One file heading into the game folder. Source is a real file on disk (a depot you've
/// already downloaded), not bytes in memory, so nothing here has to hold the payload or parse it.</summary>
public sealed record InstallFile(string Source, string RelativePath, long Bytes, bool ReplacesExisting);
