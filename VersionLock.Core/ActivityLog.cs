/*
 * Appends what the app did, one timestamped line each, to activity.log in the data folder.
 */
namespace VersionLock.Core;

public sealed class ActivityLog(string dataDir)
{
    private readonly object _gate = new();

    public string FilePath { get; } = Path.Combine(dataDir, "activity.log");

    public void Write(string line)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(dataDir);
            File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
    }
}
