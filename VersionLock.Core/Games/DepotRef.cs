/*
 * The catalog's pointers into Steam's depots and the files a guide says to clear out.
 */
namespace VersionLock.Core.Games;

/// <summary>One depot at one manifest. Name is set for DLC depots and null for the base game's.</summary>
public sealed record DepotRef(string DepotId, string ManifestId, string? Name = null);

/// <summary>A path (its last segment may hold * and ?) that goes to quarantine on the way to a version.</summary>
public sealed record CleanupRule(string Path, string Label, bool Optional = false);
