/*
 * Parses a Steam depot manifest into its file list and metadata. Parse first unwraps a zipped
 * manifest from its first archive entry. It then walks length-prefixed sections, sending payload
 * sections to ParseFile and metadata to ParseMetadata. ParseFile hands each nested chunk message
 * to ParseChunk, and all three read fields through Protobuf.Read. Files accumulate across every
 * payload section.
 */
using System.IO.Compression;

namespace VersionLock.Core.Steam;

/// <summary>A chunk of a file in a depot manifest.</summary>
public sealed record ManifestChunk(string Sha, ulong Offset, uint Size);

/// <summary>
/// File record inside a depot manifest. <see cref="Sha"/> is the content SHA as
/// lowercase hex.
/// </summary>
public sealed record ManifestFile(
    string Name, ulong Size, uint Flags, string Sha, IReadOnlyList<ManifestChunk> Chunks)
{
    public const uint FlagExecutable = 0x20;
    public const uint FlagDirectory = 0x40;

    /// <summary>
    /// Example: Flags 0x60 holds both named bits, so the entry counts as a directory and as
    /// executable.
    /// </summary>
    public bool IsDirectory => (Flags & FlagDirectory) != 0;

    /// <summary>
    /// Example: "bin/game.dll" becomes "bin\game.dll".
    /// </summary>
    public string NormalizedName => Name.Replace('/', '\\');
}

public sealed record ManifestMetadata(
    uint DepotId, ulong ManifestId, DateTimeOffset Created, bool FilenamesEncrypted, ulong SizeOriginal);

/// <summary>
/// Steam depot manifest parser.
///
/// Reads the sectioned binary format, optionally zipped, with protobuf payload and
/// metadata sections.
/// </summary>
public sealed class DepotManifest
{
    public List<ManifestFile> Files { get; } = [];
    /// <summary>
    /// Stays at zero ids and the Unix epoch when the data has no metadata section.
    /// </summary>
    public ManifestMetadata Metadata { get; private set; } = new(0, 0, DateTimeOffset.UnixEpoch, false, 0);

    private const uint MagicPayload = 0x71F617D0;
    private const uint MagicMetadata = 0x1F4812BE;
    private const uint MagicSignature = 0x1B81B817;
    private const uint MagicEnd = 0x32C415AB;

    public static DepotManifest Load(string path) => Parse(File.ReadAllBytes(path));

    public static DepotManifest Parse(byte[] data)
    {
        // A manifest may arrive zipped; the first entry holds it.
        if (data.Length > 2 && data[0] == 0x50 && data[1] == 0x4B)
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            // Only the first entry is read, and any others are ignored; an archive with no entries
            // throws.
            using var s = (zip.Entries.FirstOrDefault() ?? throw new InvalidDataException("Empty zipped manifest")).Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            data = ms.ToArray();
        }

        var manifest = new DepotManifest();
        int i = 0;
        // Each header is a 4-byte magic and a 4-byte length in host byte order. One to three
        // trailing bytes end the loop without error.
        while (i + 4 <= data.Length)
        {
            var magic = BitConverter.ToUInt32(data, i);
            // Checked before the 8-byte bound, so an end marker with no length after it still
            // parses.
            if (magic == MagicEnd)
                break;
            if (i + 8 > data.Length)
                throw new InvalidDataException("Manifest ends mid-section");
            // checked turns a length above int.MaxValue into an OverflowException instead of a
            // negative length.
            var len = checked((int)BitConverter.ToUInt32(data, i + 4));
            // Example: at i = 0 with len = 100, the data must hold at least 108 bytes.
            if (i + 8 + len > data.Length)
                throw new InvalidDataException("Manifest section runs past the end");
            // A view over data, not a copy; the section parsers read straight from the buffer.
            var body = new ReadOnlyMemory<byte>(data, i + 8, len);

            switch (magic)
            {
                case MagicSignature:
                    // The signature is not checked.
                    break;
                case MagicMetadata:
                    // A later metadata section replaces an earlier one.
                    manifest.Metadata = ParseMetadata(body);
                    break;
                case MagicPayload:
                    // Only field 1 holds file records; other payload fields are ignored.
                    foreach (var field in Protobuf.Read(body))
                        if (field.Field == 1)
                            manifest.Files.Add(ParseFile(field.Bytes));
                    break;
                default:
                    // Any unrecognised section aborts the whole parse.
                    throw new InvalidDataException($"Unknown manifest section 0x{magic:x8} at {i}");
            }
            // Example: a section at 0 with length 100 puts the next header at 108.
            i += 8 + len;
        }
        return manifest;
    }

    private static ManifestFile ParseFile(ReadOnlyMemory<byte> buf)
    {
        var name = "";
        var sha = "";
        ulong size = 0;
        uint flags = 0;
        var chunks = new List<ManifestChunk>();
        // Scalar fields keep their last value, and chunks accumulate in order. Absent fields keep
        // the defaults of "" or 0, and unknown field numbers are skipped.
        foreach (var f in Protobuf.Read(buf))
        {
            switch (f.Field)
            {
                case 1: name = System.Text.Encoding.UTF8.GetString(f.Bytes.Span); break;
                case 2: size = f.Varint; break;
                // The cast keeps only the low 32 bits of the varint.
                case 3: flags = (uint)f.Varint; break;
                // Lowercase hex, to match the form documented on ManifestFile.Sha.
                case 5: sha = Convert.ToHexString(f.Bytes.Span).ToLowerInvariant(); break;
                case 6: chunks.Add(ParseChunk(f.Bytes)); break;
            }
        }
        return new ManifestFile(name, size, flags, sha, chunks);
    }

    private static ManifestChunk ParseChunk(ReadOnlyMemory<byte> buf)
    {
        var sha = "";
        ulong offset = 0;
        uint size = 0;
        foreach (var f in Protobuf.Read(buf))
        {
            switch (f.Field)
            {
                case 1: sha = Convert.ToHexString(f.Bytes.Span).ToLowerInvariant(); break;
                case 3: offset = f.Varint; break;
                // Truncated to 32 bits like the file flags.
                case 4: size = (uint)f.Varint; break;
            }
        }
        return new ManifestChunk(sha, offset, size);
    }

    private static ManifestMetadata ParseMetadata(ReadOnlyMemory<byte> buf)
    {
        uint depot = 0;
        ulong manifestId = 0, sizeOriginal = 0;
        long created = 0;
        bool encrypted = false;
        foreach (var f in Protobuf.Read(buf))
        {
            switch (f.Field)
            {
                case 1: depot = (uint)f.Varint; break;
                case 2: manifestId = f.Varint; break;
                // Seconds since the Unix epoch; FromUnixTimeSeconds below throws
                // ArgumentOutOfRangeException for a value outside DateTimeOffset's range.
                case 3: created = (long)f.Varint; break;
                // Any nonzero varint means the file names are encrypted.
                case 4: encrypted = f.Varint != 0; break;
                case 5: sizeOriginal = f.Varint; break;
            }
        }
        return new ManifestMetadata(depot, manifestId, DateTimeOffset.FromUnixTimeSeconds(created), encrypted, sizeOriginal);
    }
}
