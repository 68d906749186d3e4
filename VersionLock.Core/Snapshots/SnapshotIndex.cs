/*
 * Reads and writes snapshot.json, the header that describes one snapshot folder. Load deserializes
 * it and rebuilds the path dictionaries with case-insensitive comparers, because deserialized
 * dictionaries use the default case-sensitive comparer. Save writes to a temp file and renames it
 * over the header, so the header either keeps its old content or has the new content in full.
 * SnapshotEngine loads this header, changes it, and saves it back after each snapshot or rollback.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VersionLock.Core.Snapshots;

/// <summary>
/// The durable header of a snapshot folder: <c>snapshot.json</c>.
///
/// The restore planner never compares by file name alone: identity decides and the stamps are
/// only evidence.
/// </summary>
public sealed class SnapshotIndex
{
    /// <summary>A snapshot of v1 simply has no <c>restores</c> and no <c>restoredFiles</c>.</summary>
    public const string FileName = "snapshot.json";

    [JsonPropertyName("appId")] public string AppId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }

    /// <summary>
    /// The build the snapshot files belong to — the <i>old</i> version. The live game may already
    /// have been updated past it, so this is the source of the snapshot, not its label
    /// for the live game.
    /// </summary>
    [JsonPropertyName("buildId")] public string BuildId { get; set; }

    [JsonPropertyName("created")] public string Created { get; set; } = "";
    [JsonPropertyName("tool")]
    public string? Tool { get; set; }

    /// <summary>The current update's build (a precise lock position) or the latest build seen at
    /// partial depth. Null when the target is unknown.</summary>
    [JsonPropertyName("targetBuildId")]
    public string? TargetBuildId { get; set; }

    /// <summary>stateFlags at capture. Null when the manifest was not parseable.</summary>
    [JsonPropertyName("stateFlags")]
    public long? StateFlags { get; set; }

    /// <summary>
    /// Set by Create from its installDir argument; Check walks this folder.
    /// </summary>
    [JsonPropertyName("installDir")] public string InstallDir { get; set; } = "";
    [JsonPropertyName("fileCount")]
    public int? FileCount { get; set; }
    [JsonPropertyName("totalBytes")]
    public long? TotalBytes { get; set; }

    /// <summary>Relative path → identity as recorded.</summary>
    [JsonPropertyName("files")] public Dictionary<string, StoredIdentity> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Relative paths re-pointed at a file that was <i>under management already</i>: a
    /// linked file's live copy replaced by a rollback, so the live file no longer holds the
    /// snapshot's content. The check prefers this entry over <c>files</c>.</summary>
    [JsonPropertyName("restoredFiles")]
    public Dictionary<string, StoredIdentity>? RestoredFiles { get; set; }

    /// <summary>Relative paths that could not be linked because they were locked or were reparse
    /// points. The check does not report them as added.</summary>
    [JsonPropertyName("skipped")]
    public List<string>? Skipped { get; set; }

    /// <summary>
    /// ApplyRestore appends one entry per attempt, including attempts that stopped part-way.
    /// </summary>
    [JsonPropertyName("restores")]
    public List<RestoreRecord>? Restores { get; set; }

    /// <summary>
    /// Null when Created is empty or cannot be parsed. The attribute keeps this derived value out
    /// of the JSON.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? CreatedAt => DateTimeOffset.TryParse(Created, out var t) ? t : null;

    public static SnapshotIndex Load(string snapshotDir)
    {
        string path = Path.Combine(snapshotDir, FileName);
        // A JSON document that is the literal null makes deserialization return null, and that
        // case is turned into InvalidDataException.
        var index = JsonSerializer.Deserialize<SnapshotIndex>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"{path} is empty");
        // Paths come from a folder on disk — compare them the way Windows does.
        index.Files = new Dictionary<string, StoredIdentity>(index.Files, StringComparer.OrdinalIgnoreCase);
        if (index.RestoredFiles is not null)
        {
            index.RestoredFiles = new Dictionary<string, StoredIdentity>(index.RestoredFiles, StringComparer.OrdinalIgnoreCase);
        }
        return index;
    }

    /// <summary>
    /// Null properties are omitted, so a header that never had a rollback keeps no restores or
    /// restoredFiles keys until ApplyRestore creates them.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Written last, through a temp file and a rename, so a snapshot folder without a
    /// header is recognizably incomplete.</summary>
    public void Save(string snapshotDir)
    {
        string path = Path.Combine(snapshotDir, FileName);
        // The temp file sits next to the header. File.WriteAllText overwrites any temp file left
        // by an earlier save that was cut short.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, WriteOptions));
        File.Move(temp, path, overwrite: true);
    }
}
