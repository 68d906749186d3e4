/*
 * Holds the user's settings and persists them as indented JSON in settings.json under a data
 * folder. SettingsStore loads once in its constructor, and every later change goes through Update.
 * Update applies the change in memory, writes a temp file, moves it over the real file and then
 * raises Changed after releasing its lock. A settings file that fails to parse is copied aside as
 * settings.json.damaged, and defaults are used in memory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VersionLock.Core.Settings;

public sealed class AppSettings
{
    public List<string> ProtectedAppIds { get; set; } = new();

    /// <summary>Hashes of each Pro key this PC has already activated.</summary>
    public List<string> ActivatedKeyHashes { get; set; } = new();

    /// <summary>The license key this PC was unlocked with, so Pro still unlocks after every restart.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>The confirmed entitlement, so a restart doesn't leave Pro locked while it checks again.</summary>
    public string? LicenseInstanceId { get; set; }
    public string? LicenseProductId { get; set; }
    public string? LicensePlan { get; set; }
    public string? LicenseEmail { get; set; }
    public DateTimeOffset? LicenseVerifiedAt { get; set; }

    /// <summary>When the app last asked about this PC's entitlement.</summary>
    public DateTimeOffset? LicenseCheckedAt { get; set; }

    /// <summary>Why the last check failed.</summary>
    public string? LicenseProblem { get; set; }

    public bool SeenTrayTip { get; set; }
}

public sealed class SettingsStore
{
    /// <summary>
    /// Null properties are left out of the file, so an unset licence field is absent rather than
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly object _gate = new();

    public SettingsStore(string dataDir)
    {
        DataDir = dataDir;
        Current = Load();
    }

    public static string DefaultDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VersionLock");

    public string DataDir { get; }
    public string FilePath => Path.Combine(DataDir, "settings.json");

    public AppSettings Current { get; private set; }
    public event EventHandler? Changed;

    /// <summary>
    /// Current is changed in place before the write, so the change is already visible in memory
    /// even if the write after it throws. Writing a temp file and then moving it over means
    /// settings.json is replaced whole rather than rewritten part way.
    /// </summary>
    public void Update(Action<AppSettings> change)
    {
        lock (_gate)
        {
            change(Current);
            Directory.CreateDirectory(DataDir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        // Raised after the lock is released, so a handler that calls Update, on any thread,
        // doesn't wait on this call.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // The damaged copy overwrites any earlier one. IO errors while reading aren't caught
            // here and reach the constructor.
            File.Copy(FilePath, FilePath + ".damaged", overwrite: true);
        }
        return new AppSettings();
    }
}
