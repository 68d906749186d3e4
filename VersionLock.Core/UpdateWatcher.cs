/*
 * Watches the active games for a pending update and snapshots each one's installed build first,
 * then reports what happened as WatchEvents. Start creates one FileSystemWatcher per library's
 * steamapps folder and a periodic timer. Both the timer and the debounced manifest notifications
 * end in CheckNow, and an interlocked flag keeps two passes from running at once. CheckNow loads
 * the active apps and asks the pure ShouldSnapshot whether to snapshot. When it doesn't, CheckNow
 * compares build numbers to announce an update that landed after the newest snapshot. Dispose
 * stops both timers and every file watcher.
 */
using System.IO;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.Core;

/// <summary>What the background watcher noticed.</summary>
public sealed record WatchEvent(WatchEventKind Kind, SteamApp App, string Message);

/// <summary>
/// Watches Steam for updates to the active games and snapshots the installed build
/// before an update replaces it.
///
/// The check runs on a timer, and a <see cref="FileSystemWatcher"/> over the
/// appmanifest files triggers it early when Steam rewrites one of them.
/// </summary>
public sealed class UpdateWatcher : IDisposable
{
    private readonly GameProtector _protector;
    /// <summary>
    /// Called at the start of every pass, so changes to the active list take effect on the next
    /// check without restarting.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _activeIds;
    private readonly ActivityLog _log;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Keys of the form "appId:buildId"; an applied update is announced once for the life of this
    /// watcher, since nothing here removes entries.
    /// </summary>
    private readonly HashSet<string> _announced = [];
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Replaced on every manifest notification; only the newest one is left to fire.
    /// </summary>
    private System.Threading.Timer? _debounce;
    /// <summary>
    /// 0 when idle, 1 while a pass runs; read and written only through Interlocked.Exchange.
    /// </summary>
    private int _busy;

    public UpdateWatcher(GameProtector protector, Func<IReadOnlyList<string>> activeIds, ActivityLog log)
    {
        _protector = protector;
        _activeIds = activeIds;
        _log = log;
    }

    public event EventHandler<WatchEvent>? Event;

    /// <summary>When the last pass finished; <c>null</c> until the first one.</summary>
    public DateTimeOffset? LastCheck { get; private set; }

    /// <summary>
    /// Whether the files currently on disk ought to be snapshotted before they
    /// change. Pure so it can be tested without a game install.
    ///
    /// The answer is "no" when:
    /// <list type="bullet">
    /// <item><description>no update is pending;</description></item>
    /// <item><description>this build is already snapshotted;</description></item>
    /// <item><description>the newest snapshot was just restored over this build;</description></item>
    /// <item><description>the game folder is missing.</description></item>
    /// </list>
    /// </summary>
    public static bool ShouldSnapshot(SteamApp app, IReadOnlyList<SnapshotInfo> snapshots, out string reason)
    {
        if (!app.HasPendingUpdate)
        {
            reason = "no update pending";
            return false;
        }
        // Example: with BuildId "1200" and any snapshot whose BuildId is "1200", the files on disk
        // are already kept.
        if (snapshots.Any(s => s.BuildId == app.BuildId))
        {
            reason = $"build {app.BuildId} is already snapshotted";
            return false;
        }
        // The first entry is treated as the newest snapshot. If its LastRestore recorded the
        // current Steam build, the files on disk came from that snapshot, and copying them again
        // would only duplicate it.
        var newest = snapshots.FirstOrDefault();
        if (newest?.LastRestore?.SteamBuildId == app.BuildId)
        {
            reason = $"rolled back; the build {newest.BuildId} snapshot still holds these files";
            return false;
        }
        if (!Directory.Exists(app.InstallDir))
        {
            reason = "game folder is missing";
            return false;
        }
        // The reason is used by CheckNow only in the log line for a failed snapshot.
        reason = $"update {app.TargetBuildId} pending";
        return true;
    }

    /// <summary>Starts watching. Returns immediately; everything runs on the timer.</summary>
    public void Start(TimeSpan interval)
    {
        // Libraries are enumerated only here, so a library added after Start gets no file watcher.
        foreach (var library in _protector.Steam.LoadLibraries())
        {
            var dir = Path.Combine(library.Path, "steamapps");
            // FileSystemWatcher's constructor throws for a directory that doesn't exist, so such
            // libraries are skipped.
            if (!Directory.Exists(dir))
                continue;
            var watcher = new FileSystemWatcher(dir, "appmanifest_*.acf")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Any manifest change in the library triggers a full check.
            watcher.Changed += (_, _) => Poke();
            // Deletions are not subscribed, so removing a manifest triggers nothing early.
            watcher.Created += (_, _) => Poke();
            watcher.Renamed += (_, _) => Poke();
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }

        // The first pass runs two seconds after Start, then once per interval.
        _timer = new System.Threading.Timer(_ => CheckNow(), null,
            TimeSpan.FromSeconds(2), interval);
    }

    /// <summary>
    /// Delays the check for a few seconds after a notification, so that several
    /// writes in a row lead to one check.
    /// </summary>
    private void Poke()
    {
        // Disposing the previous timer cancels its pending callback. A burst of writes each less
        // than three seconds apart therefore collapses into one CheckNow, three seconds after the
        // last write.
        _debounce?.Dispose();
        _debounce = new System.Threading.Timer(_ => CheckNow(), null,
            TimeSpan.FromSeconds(3), System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Checks once and acts. Skips the pass rather than queueing it when one is
    /// already running.
    /// </summary>
    public IReadOnlyList<WatchEvent> CheckNow()
    {
        // Exchange returns the old value, so 1 means a pass from the timer, the debounce or a
        // direct call already holds the flag. This call then returns an empty list and raises
        // nothing.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return [];
        List<WatchEvent> events = [];
        try
        {
            var active = _activeIds().ToHashSet();
            // Returning here leaves LastCheck unchanged; the finally block still clears the flag.
            if (active.Count == 0)
                return events;

            foreach (var app in _protector.Steam.LoadApps().Where(a => active.Contains(a.AppId)))
            {
                var snapshots = _protector.Store.List(app);
                // A snapshot failure is recorded and the loop moves on to the next app, so one
                // locked game doesn't block the others.
                if (ShouldSnapshot(app, snapshots, out var why))
                {
                    try
                    {
                        _protector.TakeSnapshot(app);
                        events.Add(new WatchEvent(WatchEventKind.SnapshotTaken, app,
                            $"{app.Name} has an update waiting, so build {app.BuildId} was snapshotted first."));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The next pass retries; record the miss so it is not silent.
                        _log.Write($"Snapshot of {app.Name} failed ({why}): {ex.Message}");
                        events.Add(new WatchEvent(WatchEventKind.SnapshotFailed, app,
                            $"Couldn't snapshot {app.Name}: {ex.Message}"));
                    }
                    // An app handled by the snapshot branch skips the update-applied check in this
                    // pass.
                    continue;
                }

                // Example: BuildId "1250" against a newest BuildNumber of 1200 reports an update.
                // A BuildId that doesn't parse as a number never does.
                if (snapshots.FirstOrDefault() is { } newest
                    && long.TryParse(app.BuildId, out var current)
                    && current > newest.BuildNumber)
                {
                    // The restore check runs first, so a build the user rolled back to is never
                    // added to _announced. Add returns false on a repeat key, which limits the
                    // message to one per build.
                    if (newest.LastRestore?.SteamBuildId != app.BuildId
                        && _announced.Add(app.AppId + ":" + app.BuildId))
                    {
                        events.Add(new WatchEvent(WatchEventKind.UpdateApplied, app,
                            $"{app.Name} updated to build {app.BuildId}. If your mods broke, roll back to build {newest.BuildId}."));
                    }
                }
            }
            // Set only when the pass finishes without a caught error.
            LastCheck = DateTimeOffset.Now;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Events collected before the failure are kept and still raised below.
            _log.Write("Watcher pass failed: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so that a thrown exception can't leave every later pass skipped.
            Interlocked.Exchange(ref _busy, 0);
        }

        // Raised after the flag is cleared, so a handler that calls CheckNow starts a real pass.
        // Handlers run on the calling thread, a timer thread when the pass came from a timer.
        foreach (var e in events)
            Event?.Invoke(this, e);
        return events;
    }

    public void Dispose()
    {
        // Timer.Dispose without a wait handle doesn't wait for a callback that is already running.
        _timer?.Dispose();
        _debounce?.Dispose();
        foreach (var w in _watchers)
            w.Dispose();
        _watchers.Clear();
    }
}
