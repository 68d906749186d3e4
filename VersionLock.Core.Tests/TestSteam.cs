/*
 * A Steam folder laid out in a temp directory for one test: app manifests, game files, depot
 * downloads and cached depot manifests in Steam's binary format.
 */
using System.Text;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Tests;

/// <summary>
/// Each instance owns a fresh temp folder; its SteamLibrary, SnapshotStore and GameProtector all
/// work inside it, and Dispose deletes the whole tree.
/// </summary>
internal sealed class TestSteam : IDisposable
{
    public TestSteam()
    {
        Root = Path.Combine(Path.GetTempPath(), "vl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "steamapps", "common"));
        Steam = new SteamLibrary(Root);
        Store = new SnapshotStore(Path.Combine(Root, "snapshots"));
        Protector = new GameProtector(Steam, Store);
    }

    public string Root { get; }
    public SteamLibrary Steam { get; }
    public SnapshotStore Store { get; }
    public GameProtector Protector { get; }

    public string ManifestPath(string appId) => Path.Combine(Root, "steamapps", $"appmanifest_{appId}.acf");

    /// <summary>Writes appmanifest_{appId}.acf; depots are "id manifest [dlcappid]" entries.</summary>
    public SteamApp WriteApp(string appId, string buildId, string? targetBuildId = null, string[]? depots = null,
        string extra = "", string name = "Test Game")
    {
        // Each depot string splits on spaces, so "102 22 150" gives depot 102, manifest 22 and
        // dlcappid 150; every depot gets size 100.
        var depotBlocks = string.Concat((depots ?? []).Select(d => d.Split(' ')).Select(d =>
            $"\t\t\"{d[0]}\"\n\t\t{{\n\t\t\t\"manifest\"\t\t\"{d[1]}\"\n\t\t\t\"size\"\t\t\"100\"\n" +
            (d.Length > 2 ? $"\t\t\t\"dlcappid\"\t\t\"{d[2]}\"\n" : "") + "\t\t}\n"));
        // The exact tabs matter because a hold test removes the AutoUpdateBehavior line by
        // matching its text; extra lands just before InstalledDepots.
        File.WriteAllText(ManifestPath(appId),
            "\"AppState\"\n{\n" +
            $"\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"4\"\n" +
            $"\t\"installdir\"\t\t\"game{appId}\"\n\t\"LastUpdated\"\t\t\"1700000000\"\n" +
            $"\t\"buildid\"\t\t\"{buildId}\"\n\t\"TargetBuildID\"\t\t\"{targetBuildId ?? "0"}\"\n" +
            $"\t\"AutoUpdateBehavior\"\t\t\"0\"\n{extra}" +
            $"\t\"InstalledDepots\"\n\t{{\n{depotBlocks}\t}}\n}}\n");
        // Reads the file back through SteamLibrary so tests get the same SteamApp the code under
        // test sees, then creates its install folder.
        var app = SteamLibrary.ReadAppManifest(ManifestPath(appId), Root)!;
        Directory.CreateDirectory(app.InstallDir);
        return app;
    }

    public static void WriteFile(string dir, string relativePath, string content)
    {
        var path = Path.Combine(dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>Writes depotcache/{depot}_{manifest}.manifest listing the given files.</summary>
    public string CacheManifest(string depotId, string manifestId, params (string Name, long Size)[] files)
    {
        var path = Path.Combine(Root, "depotcache", $"{depotId}_{manifestId}.manifest");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // depotId has to be numeric or ulong.Parse throws; the manifest id goes only into the file
        // name.
        File.WriteAllBytes(path, ManifestBytes(ulong.Parse(depotId), files));
        return path;
    }

    /// <summary>
    /// Each file is a nested message with field 1 the name, field 2 the size and field 5 twenty
    /// zero bytes; the file section, the metadata section and a closing tag follow in that order.
    /// </summary>
    public static byte[] ManifestBytes(ulong depotId, (string Name, long Size)[] files, bool encrypted = false)
    {
        var payload = new MemoryStream();
        foreach (var (name, size) in files)
        {
            var file = new MemoryStream();
            Bytes(file, 1, Encoding.UTF8.GetBytes(name));
            Varint(file, 2, (ulong)size);
            Bytes(file, 5, new byte[20]);
            Bytes(payload, 1, file.ToArray());
        }
        var metadata = new MemoryStream();
        Varint(metadata, 1, depotId);
        // The manifest id is always 42, whatever CacheManifest put in the file name.
        Varint(metadata, 2, 42);
        Varint(metadata, 3, 1700000000);
        Varint(metadata, 4, encrypted ? 1UL : 0UL);

        var data = new MemoryStream();
        Section(data, 0x71F617D0, payload.ToArray());
        Section(data, 0x1F4812BE, metadata.ToArray());
        // BitConverter uses the machine's byte order, which is little-endian on x86 and ARM.
        data.Write(BitConverter.GetBytes(0x32C415ABu));
        return data.ToArray();
    }

    public static void Section(Stream s, uint magic, byte[] body)
    {
        // The header is the 4-byte tag, then the 4-byte body length: 8 bytes before the body.
        s.Write(BitConverter.GetBytes(magic));
        s.Write(BitConverter.GetBytes((uint)body.Length));
        s.Write(body);
    }

    private static void Varint(Stream s, int field, ulong value)
    {
        // The protobuf key is the field number shifted left by 3, with wire type 0 for a varint.
        RawVarint(s, (ulong)field << 3);
        RawVarint(s, value);
    }

    private static void Bytes(Stream s, int field, byte[] value)
    {
        // Wire type 2 marks a length-prefixed value.
        RawVarint(s, ((ulong)field << 3) | 2);
        RawVarint(s, (ulong)value.Length);
        s.Write(value);
    }

    private static void RawVarint(Stream s, ulong v)
    {
        // Writes 7 bits per byte, low bits first, with the high bit set on all but the last byte:
        // 300 becomes 0xAC 0x02.
        for (; v >= 0x80; v >>= 7) s.WriteByte((byte)(v | 0x80));
        s.WriteByte((byte)v);
    }

    public void Dispose()
    {
        // Read-only attributes are cleared first, because tests set them and Directory.Delete
        // fails on read-only files on Windows.
        foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }
}
