/*
 * What a file is (its identity: the volume and file number, shared by every hard link of it) and
 * what it looks like (its stamp: size and last write time). FileIdentity is read from disk;
 * StoredIdentity is its JSON form in snapshot.json, with every number kept as a string.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace VersionLock.Core.Snapshots;

public sealed class StoredIdentity
{
    [JsonPropertyName("volume")] public string Volume { get; set; } = "";
    [JsonPropertyName("fileId")] public string FileId { get; set; } = "";
    [JsonPropertyName("size")] public string Size { get; set; } = "";
    /// <summary>Last write time, UTC ticks.</summary>
    [JsonPropertyName("lastWrite")] public string LastWrite { get; set; } = "";
}

public readonly record struct FileIdentity(ulong Volume, ulong FileId, long Size, long LastWriteTicks)
{
    public static FileIdentity Read(string path)
    {
        var (volume, fileId) = NativeMethods.ReadFileId(path);
        var info = new FileInfo(path);
        return new FileIdentity(volume, fileId, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    public StoredIdentity ToStored() => new()
    {
        Volume = Volume.ToString(CultureInfo.InvariantCulture),
        FileId = FileId.ToString(CultureInfo.InvariantCulture),
        Size = Size.ToString(CultureInfo.InvariantCulture),
        LastWrite = LastWriteTicks.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>The same file on disk, whatever its content now.</summary>
    public bool IsSameFile(StoredIdentity stored)
    {
        var mine = ToStored();
        return stored.Volume == mine.Volume && stored.FileId == mine.FileId;
    }

    public bool HasSameStamp(StoredIdentity stored)
    {
        var mine = ToStored();
        return stored.Size == mine.Size && stored.LastWrite == mine.LastWrite;
    }

    public bool Matches(StoredIdentity stored) => IsSameFile(stored) && HasSameStamp(stored);
}
