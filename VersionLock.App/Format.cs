/*
 * Numbers as the windows write them: sizes in bytes, KB, MB and GB, and counted nouns.
 */
namespace VersionLock.App;

public static class Format
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>For example 512 gives "512 bytes" and 1,572,864 gives "1.5 MB".</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return $"{bytes:N0} bytes";
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.#} {Units[unit]}";
    }

    /// <summary>For example 1 gives "1 game" and 3 gives "3 games".</summary>
    public static string Count(int n, string one, string many) => $"{n:N0} {(n == 1 ? one : many)}";
}
