/*
 * Turns one Steam app, its optional launch-game profile, its newest snapshot and the license state
 * into what a list row shows. The constructor reads the protection and license flags, then Build
 * fills the chips, the loader detail line, the status sentence and the single primary action, all
 * once. Only IsBusy and BusyText change afterwards, and only they raise PropertyChanged.
 * PrimaryCommand and MenuCommand are assigned by whoever creates the row.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using VersionLock.Core.Games;
using VersionLock.Core.Licensing;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;
namespace VersionLock.App;
/// <summary>
/// Build picks exactly one of these as the main action for a row.
/// </summary>
public enum PrimaryKind { Snapshot, Protect, Hold, Restore, RollBack, NeedsPro, Done }
public sealed class GameRow : INotifyPropertyChanged
{
    /// <summary>
    /// Build fills these in a fixed order: build, pending update, loader version, branch, update
    /// setting, manifest lock, snapshot.
    /// </summary>
    public List<Chip> Chips { get; } = [];
    public string Status { get; private set; } = "";
    public string PrimaryText { get; private set; } = "";
    private bool _busy;
    private string? _busyText;

    /// <summary>
    /// IsProtected comes from an exact app-id match in protectedIds; the license decides both
    /// whether a protected game is active and whether another game may be protected.
    /// </summary>
    public GameRow(SteamApp app, GameInfo? game, SnapshotInfo? latest, LicenseService license, IReadOnlyList<string> protectedIds)
    {
        App = app;
        Game = game;
        Latest = latest;
        IsProtected = protectedIds.Contains(app.AppId);
        IsActive = license.IsActive(app.AppId);
        CanProtect = license.CanProtect(app.AppId);
        Build();
    }
    public SteamApp App { get; }
    public GameInfo? Game { get; }
    public string Name => App.Name;
    public SnapshotInfo? Latest { get; }
    public bool IsLaunchGame => Game is not null;
    public bool IsProtected { get; }
    public bool IsActive { get; }
    public bool CanProtect { get; }
    public Tone StatusTone { get; private set; }
    public string? Detail { get; private set; }     // subtitle under the state line (loader check)
    public Tone DetailTone { get; private set; }
    public PrimaryKind Primary { get; private set; }
    /// <summary>
    /// Games that hold by branch count as held only while a beta key is set; every other game
    /// counts as held when Steam updates it only on launch.
    /// </summary>
    public bool IsHeld => Game?.HoldsWithBranch == true
        ? !string.IsNullOrEmpty(App.BetaKey)
        : App.IsHeldUntilLaunch;
    /// <summary>
    /// Build numbers are compared numerically, so Steam at build 1200 with a snapshot of 1100
    /// counts as updated unless the row is rolled back; a non-numeric BuildId never counts.
    /// </summary>
    public bool UpdatedSinceSnapshot =>
        Latest is not null && long.TryParse(App.BuildId, out var n) && n > Latest.BuildNumber && !RolledBack;
    /// <summary>
    /// True when the last restore was recorded against the build Steam still lists and the snapshot
    /// is of a different build, for example snapshot 1100 restored while Steam says 1200.
    /// </summary>
    public bool RolledBack =>
        Latest?.LastRestore?.SteamBuildId == App.BuildId && Latest?.BuildId != App.BuildId;
    /// <summary>
    /// A rolled-back game counts as snapshotted even though Steam's build id differs from the
    /// snapshot's.
    /// </summary>
    public bool HasCurrentSnapshot => Latest?.BuildId == App.BuildId || RolledBack;
    public ICommand? PrimaryCommand { get; set; }
    public ICommand? MenuCommand { get; set; }

    /// <summary>
    /// IsIdle is derived from the same flag, so its change is raised here too.
    /// </summary>
    public bool IsBusy { get => _busy; set { _busy = value; OnChanged(); OnChanged(nameof(IsIdle)); } }
    public bool IsIdle => !_busy;
    public string? BusyText { get => _busyText; set { _busyText = value; OnChanged(); } }

    private void Build()
    {
        Chips.Add(new Chip($"Build {App.BuildId}"));
        if (App.HasPendingUpdate) Chips.Add(new Chip($"Update {App.TargetBuildId} waiting", Tone.Warn));
        // Read once and reused for both the version chip and the supported-version check below.
        var loaderVersion = Game?.ReadInstalledVersion(App.InstallDir);
        if (loaderVersion is not null) Chips.Add(new Chip($"Version {loaderVersion}", Tone.Info));
        if (Game?.HoldsWithBranch == true) Chips.Add(string.IsNullOrEmpty(App.BetaKey)
            ? new Chip("Default branch", Tone.Muted)
            : new Chip($"Branch {App.BetaKey}", Tone.Ok));
        Chips.Add(App.IsHeldUntilLaunch
            ? new Chip("Updates on launch", Tone.Ok)
            : new Chip("Updates automatic", Tone.Muted));
        if (App.ManifestReadOnly) Chips.Add(new Chip("Manifest locked", Tone.Ok));

        if (Latest is not null)
        {
            // A local month-and-day date is appended only when the snapshot has a creation time.
            var created = Latest.Created is { } at ? $", {at.ToLocalTime():MMM d}" : "";
            Chips.Add(new Chip($"Snapshot: build {Latest.BuildId}{created}", HasCurrentSnapshot ? Tone.Ok : Tone.Muted));
        }

        var loader = Game?.Loader;
        // The loader check is skipped when the install folder is missing, which leaves Detail
        // null.
        if (loader is not null && Directory.Exists(App.InstallDir))
        {
            if (!loader.IsInstalled(App.InstallDir))
            {
                Detail = $"{loader.Name} isn't installed in this game folder.";
                DetailTone = Tone.Muted;
            }
            else
            {
                var supported = loader.SupportedVersions(App.InstallDir);
                // A mismatch is reported only when the installed version is known and the loader
                // lists at least one supported version; an empty list falls through to "is
                // installed".
                if (loaderVersion is not null && supported.Count > 0 && !supported.Contains(loaderVersion))
                {
                    Detail = $"{loader.Name} is built for {string.Join(", ", supported)} but the game is {loaderVersion}, so {loader.Name} mods won't load.";
                    DetailTone = Tone.Warn;
                }
                else
                {
                    Detail = loaderVersion is not null && supported.Count > 0
                        ? $"{loader.Name} matches this game version."
                        : $"{loader.Name} is installed.";
                    DetailTone = Tone.Ok;
                }
            }
        }

        // A protected game that the license no longer covers takes precedence over every other
        // state and returns before the snapshot and hold checks.
        if (IsProtected && !IsActive)
        {
            Status = "Paused: the free plan covers one game. Pro covers every game.";
            StatusTone = Tone.Warn;
            Set(PrimaryKind.NeedsPro, "Unlock with Pro");
            return;
        }
        // Unprotected rows stop here, and CanProtect alone decides between Protect and NeedsPro.
        if (!IsProtected)
        {
            Status = App.HasPendingUpdate
                ? HasCurrentSnapshot
                    ? $"Update {App.TargetBuildId} is waiting. Build {App.BuildId} already has a snapshot. Protect the game to keep watching it."
                    : $"Update {App.TargetBuildId} is waiting. Protect this game to snapshot it before Steam updates."
                : IsLaunchGame ? "Not protected. Protect it to snapshot this build and hold updates."
                : "Not protected. Snapshots and rollback work for any Steam game.";
            StatusTone = App.HasPendingUpdate ? Tone.Warn : Tone.Muted;
            if (CanProtect) Set(PrimaryKind.Protect, "Protect");
            else Set(PrimaryKind.NeedsPro, "Protect with Pro");
            return;
        }
        // A rolled-back row sets its status but falls through, so its action becomes Hold or Done,
        // because HasCurrentSnapshot is true.
        if (RolledBack)
        {
            Status = $"Rolled back to build {Latest!.BuildId}. Steam still lists build {App.BuildId}, so keep updates held.";
            StatusTone = Tone.Info;
        }
        else if (UpdatedSinceSnapshot)
        {
            // Roll back is the only action offered here, so the snapshot and hold choices below
            // are skipped.
            Status = $"Updated from build {Latest!.BuildId} to {App.BuildId} since the snapshot. Roll back if your mods broke.";
            StatusTone = Tone.Warn;
            Set(PrimaryKind.RollBack, "Roll back");
            return;
        }
        else if (App.HasPendingUpdate)
        {
            Status = HasCurrentSnapshot
                ? $"Update {App.TargetBuildId} is waiting. Build {App.BuildId} is snapshotted, so you can roll back."
                : $"Update {App.TargetBuildId} is waiting and this build has no snapshot yet.";
            StatusTone = HasCurrentSnapshot ? Tone.Ok : Tone.Warn;
        }
        else
        {
            Status = HasCurrentSnapshot && IsHeld ? "Protected: snapshotted and held."
                   : HasCurrentSnapshot ? "Snapshotted. Hold updates so Steam doesn't update it on its own."
                   : "Protected, but this build has no snapshot yet.";
            StatusTone = HasCurrentSnapshot && IsHeld ? Tone.Ok : Tone.Muted;
        }
        // The action goes to the first missing step: snapshot, then hold; otherwise the row shows
        // the finished state.
        if (!HasCurrentSnapshot) Set(PrimaryKind.Snapshot, "Snapshot now");
        else if (!IsHeld) Set(PrimaryKind.Hold, "Hold updates");
        else Set(PrimaryKind.Done, "Protected");
    }
    private void Set(PrimaryKind kind, string text) { Primary = kind; PrimaryText = text; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters can call OnChanged() with
    /// no argument.
    /// </summary>
    private void OnChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
