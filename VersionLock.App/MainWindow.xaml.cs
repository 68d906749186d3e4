/*
 * Builds the tray app's only window. Refresh reads the license, Steam's installed apps, the
 * snapshot store and the saved protected ids, turns them into a new list of GameRow objects, and
 * raises change notices so the bindings redraw. Row buttons and menu items go through OnPrimary or
 * small helpers, which change settings, take snapshots on a background task or open modal dialogs.
 * Each of these paths ends in another Refresh, so the list matches the new state. Closing only
 * hides the window unless PrepareToQuit has run or a screenshot option is set, and AfterStartup
 * must be called after construction to start the periodic checks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using VersionLock.Core;
using VersionLock.Core.Licensing;
using VersionLock.Core.Snapshots;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VersionLock.App;

/// <summary>
/// The whole app is one window and its dialogs. There are no pages behind it; a list, a way to start
/// watching a game, and the way out.
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Shared services: settings, license, Steam reader, snapshot store, catalog, watcher and log.
    /// Every action here reads and writes through this object.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Set only by PrepareToQuit. Once it is true, OnClosing lets the close go through instead of
    /// hiding the window.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// Cleared and refilled on every Refresh, so rows are replaced rather than edited. A row held
    /// from before a Refresh is stale, which is why ProtectAsync looks its row up again.
    /// </summary>
    public ObservableCollection<GameRow> Rows { get; } = [];

    /// <summary>
    /// These setters raise nothing themselves. Refresh assigns them all and then raises
    /// PropertyChanged for each at its end.
    /// </summary>
    public string PlanText { get; private set; } = "";
    public Brush PlanBackground { get; private set; } = Brushes.Transparent;
    public Brush PlanForeground { get; private set; } = Brushes.White;
    public string LicenseButtonText { get; private set; } = "";
    public string WatchText { get; private set; } = "";
    /// <summary>
    /// Starts as the license's problem text, if any, and is overwritten when Steam is missing or
    /// its library can't be read.
    /// </summary>
    public string? Notice { get; private set; }
    public string? EmptyText { get; private set; }
    public string VersionText => "v" + AppServices.DisplayVersion;

    /// <summary>A newer build of this app, when there is one.</summary>
    public AppRelease? NewRelease { get; private set; }

    public string? NewReleaseText => NewRelease is null ? null : "Version " + NewRelease.Version.ToString(3) + " is out";

    public MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // Makes this window the binding source for its own XAML.
        DataContext = this;

        // Read through SafeStartsWithWindows, so an access or IO failure shows the box unchecked
        // instead of breaking construction.
        StartupBox.IsChecked = SafeStartsWithWindows();
        Refresh();
    }

    /// <summary>Raised when a balloon is worth showing; the code-behind owns the tray icon.</summary>
    public event EventHandler<TrayTipArgs>? TrayTip;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Checks the license and looks for a newer build, then does both again every six hours.</summary>
    public async void AfterStartup()
    {
        // The first check uses CheckOnStartAsync, while later timer ticks use RecheckAsync(false,
        // …). The build check runs only after the license check finishes.
        await CheckLicenseAsync(_services.License.CheckOnStartAsync);
        await CheckForNewBuildAsync();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        // Each tick repeats both checks, in the same order as at startup.
        timer.Tick += async (_, _) =>
        {
            await CheckLicenseAsync(ct => _services.License.RecheckAsync(false, ct));
            await CheckForNewBuildAsync();
        };
        timer.Start();
    }

    private async Task CheckForNewBuildAsync()
    {
        // After one newer release is found, later calls do nothing for the rest of the session.
        // The screenshot option skips the network call entirely.
        if (NewRelease is not null || _services.Options.Screenshot is not null) return;

        var release = await AppUpdateCheck.FindNewerAsync(_services.Http, AppServices.Build);
        // Assigned even when null. The early return then leaves the bindings untouched.
        NewRelease = release;
        if (NewRelease is null) return;

        _services.Log.Write("Version " + NewRelease.Version.ToString(3) + " is out: " + NewRelease.PageUrl);
        OnChanged(nameof(NewRelease));
        OnChanged(nameof(NewReleaseText));
    }

    private void OnNewRelease(object sender, RoutedEventArgs e)
    {
        if (NewRelease is not null) AppServices.Open(NewRelease.PageUrl);
    }

    private async Task CheckLicenseAsync(Func<CancellationToken, Task<LicenseCheck>> check)
    {
        // The checks are never cancelled. A null result skips both the log line and the redraw.
        var result = await check(CancellationToken.None);
        if (result?.Outcome == LicenseOutcome.Invalid)
            _services.Log.Write("License no longer valid: " + result.Message);

        // Redraws so the plan badge, buttons and rows reflect whatever the check changed.
        if (result is not null) Refresh();
    }

    public void ShowFromTray()
    {
        Show();
        // A minimized window would stay minimized after Show, so it is restored before being
        // activated.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Redraws because state may have changed while the window was hidden.
        Refresh();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // A screenshot closes the window to leave; the real window is only ever hidden.
        if (_quitting || _services.Options.Screenshot is not null) return;

        // Cancelling keeps the window alive, so ShowFromTray can bring it back later.
        e.Cancel = true;
        Hide();

        // The flag is saved before the event is raised, so the tip appears at most once across
        // runs.
        if (!_services.Settings.Current.SeenTrayTip)
        {
            _services.Settings.Update(s => s.SeenTrayTip = true);
            TrayTip?.Invoke(this, new TrayTipArgs(
                "Still watching",
                "Version Lock keeps watching your games from the tray. Right-click the lock icon to quit.",
                false));
        }
    }

    private void OnPrimary(GameRow row)
    {
        // Any other Primary value does nothing. The Protect and Snapshot tasks are started without
        // being awaited.
        switch (row.Primary)
        {
            case PrimaryKind.Protect: _ = ProtectAsync(row); break;
            case PrimaryKind.NeedsPro: OpenLicense(); break;
            case PrimaryKind.Snapshot: _ = SnapshotAsync(row); break;
            case PrimaryKind.RollBack: OpenRollback(row); break;
            case PrimaryKind.Hold: OpenHold(row); break;
        }
    }

    private void ShowMenu(GameRow row, Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Read once, so every item's enabled state reflects the row as it was when the menu was
        // built.
        var active = row.IsActive;

        if (!row.IsProtected) Item("Protect this game", () => OnPrimary(row), enabled: row.CanProtect);
        // Disabled only when the row is active and already has a snapshot of its current build. An
        // inactive row goes through EnsureActive first.
        Item("Take a snapshot now", () => { if (EnsureActive(row)) _ = SnapshotAsync(row); }, enabled: !(row.HasCurrentSnapshot && active));
        Item("Check or roll back…", () => { if (EnsureActive(row)) OpenRollback(row); }, enabled: row.Latest is not null);
        Item("Hold updates…", () => { if (EnsureActive(row)) OpenHold(row); });
        if (row.Game is not null) Item("Downgrade guide…", () => { if (EnsureActive(row)) OpenDowngrade(row); });

        menu.Items.Add(new Separator());
        // Folder items are disabled when the folder doesn't exist on disk.
        Item("Open game folder", () => AppServices.Open(row.App.InstallDir), Directory.Exists(row.App.InstallDir));
        // Computed once, so the enabled test and the opened path use the same folder.
        var snapDir = _services.Store.AppDir(row.App);
        Item("Open snapshots folder", () => AppServices.Open(snapDir), Directory.Exists(snapDir));
        if (row.Game is not null)
            Item("Read the guide online", () => AppServices.Open(row.Game.GuideUrl));

        if (row.IsProtected)
        {
            menu.Items.Add(new Separator());
            Item("Stop protecting", () => Unprotect(row));
        }

        menu.IsOpen = true;

        // Local helper that appends to the menu built above; items are enabled unless told
        // otherwise.
        void Item(string text, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = text, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Doing things to a game that nothing is watching yet is confusing (you would hold updates, or
    /// snapshot, and then watch that tracking do nothing). Ask once, in one place, and carry on.
    /// </summary>
    private bool EnsureActive(GameRow row)
    {
        if (row.IsActive) return true;

        // A row that is protected but not active, or that can't be protected, can only be changed
        // through the license. So the license dialog opens and the requested action is dropped.
        if (row.IsProtected || !row.CanProtect)
        {
            OpenLicense();
            return false;
        }

        if (MessageBox.Show(this, "Protect " + row.Name + " first? The free plan covers one game.",
                "Version Lock", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return false;

        // No Refresh here. The list is redrawn by whichever action follows, when that action ends
        // in one.
        _services.Settings.Update(s => s.ProtectedAppIds.Add(row.App.AppId));
        _services.Log.Write($"Protecting {row.Name} ({row.App.AppId})");
        return true;
    }

    /// <summary>
    /// The guided first run. Three steps, always the same three, so starting to watch a game never
    /// depends on someone reading help text: protect it, then snapshot the version it is on now, then
    /// hold updates. Each step is a button on the game's row; this names the order.
    /// </summary>
    private async Task ProtectAsync(GameRow row)
    {
        // Returning early leaves settings untouched when the plan has no room for another game.
        if (!row.CanProtect) { OpenLicense(); return; }

        _services.Settings.Update(s =>
        {
            // The Contains check keeps a repeated click from adding the id twice.
            if (!s.ProtectedAppIds.Contains(row.App.AppId)) s.ProtectedAppIds.Add(row.App.AppId);
        });
        _services.Log.Write($"Protecting {row.Name} ({row.App.AppId})");

        // Snapshots only when the current build has none yet. A failed snapshot stops the guide
        // here, leaving the game protected but with no hold step.
        if (!row.HasCurrentSnapshot && !await SnapshotAsync(row)) return;

        Refresh();
        // Refresh replaced every row, so the new row is found by app id. The old object's IsHeld
        // could be stale.
        var fresh = Rows.FirstOrDefault(r => r.App.AppId == row.App.AppId);
        if (fresh is not null && !fresh.IsHeld) OpenHold(fresh);
    }

    private async Task<bool> SnapshotAsync(GameRow row)
    {
        // With no protector, this returns false without showing any message.
        if (_services.Protector is null) return false;
        if (!Directory.Exists(row.App.InstallDir))
        {
            MessageBox.Show(this, "The game folder is missing:\n" + row.App.InstallDir, "Version Lock");
            return false;
        }

        row.IsBusy = true;
        // Busy state lives on the row object. The finally block clears it whether the snapshot
        // worked or not.
        row.BusyText = "Linking the game's files into a snapshot. This uses no extra disk space.";

        // The Progress is created on the UI thread, so its reports update BusyText there while
        // TakeSnapshot runs on a pool thread. For example, a report of 12345 shows as "Linked
        // 12,345 files…" under a culture that uses comma separators.
        var progress = new ThrottledProgress(new Progress<int>(n => row.BusyText = $"Linked {n:N0} files…"), 500);

        try
        {
            // Task.Run keeps the file work off the UI thread; the await returns here to finish on
            // it.
            var shot = await Task.Run(() => _services.Protector.TakeSnapshot(row.App, progress));
            TrayTip?.Invoke(this, new TrayTipArgs("Snapshot taken", row.Name + " build " + shot.BuildId
                + " is saved. You can roll back to it any time.", false));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become a logged warning and a false result.
            _services.Log.Write("Snapshot of " + row.Name + " failed: " + ex.Message);
            MessageBox.Show(this, "Couldn't snapshot " + row.Name + ".\n\n" + ex.Message, "Version Lock",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            row.IsBusy = false;
            // Redraws on both success and failure, which discards this row object.
            Refresh();
        }
    }

    private void Unprotect(GameRow row)
    {
        var result = MessageBox.Show(this,
            $"Stop protecting {row.Name}?\n\n" +
            $"Version Lock stops watching it. Its snapshots stay on disk in {_services.Store.AppDir(row.App)}, " +
            "and Steam's update setting stays as it is.",
            "Version Lock", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;

        // Only the id is removed. The snapshot folder and Steam's setting are left alone.
        _services.Settings.Update(s => s.ProtectedAppIds.Remove(row.App.AppId));
        _services.Log.Write($"Stopped protecting {row.Name} ({row.App.AppId})");
        Refresh();
    }

    private void OpenHold(GameRow row)
    {
        ShowDialogAndRefresh(new HoldWindow(_services, row));
    }

    private void OpenRollback(GameRow row)
    {
        // Nothing to roll back to, so the rollback window is never opened without a snapshot.
        if (row.Latest is null)
        {
            // No snapshot yet: point at what is possible (the guides can still get an older build).
            MessageBox.Show(this, "There's no snapshot of " + row.Name + " yet, so there's nothing to roll back to."
                + (row.Game is not null ? " The downgrade guide can still get you an older version." : ""), "Version Lock");
            return;
        }
        ShowDialogAndRefresh(new RollbackWindow(_services, row));
    }

    private void OpenDowngrade(GameRow row)
    {
        ShowDialogAndRefresh(new DowngradeWindow(_services, row));
    }

    private void OpenLicense()
    {
        ShowDialogAndRefresh(new LicenseWindow(_services));
    }

    private void ShowDialogAndRefresh(Window dialog)
    {
        // Owned by this window, so the dialog stays above it. ShowDialog blocks until it closes,
        // and Refresh then picks up whatever the dialog changed.
        dialog.Owner = this;
        dialog.ShowDialog();
        Refresh();
    }

    /// <summary>Opens a named dialog for the screenshot pass only; the row is the one with the given app id, or else the first one.</summary>
    public Window? OpenDialogForScreenshot(string name, string appId)
    {
        // Falls back to the first row. With no rows at all, every row-based dialog becomes null.
        var row = Rows.FirstOrDefault(r => r.App.AppId == appId) ?? Rows.FirstOrDefault();
        // Builds the window but doesn't show it. Unknown names give null, and "rollback" also
        // needs the row to have a snapshot.
        return name switch
        {
            "license" => new LicenseWindow(_services),
            "hold" => row is null ? null : new HoldWindow(_services, row),
            "rollback" => row is null || row.Latest is null ? null : new RollbackWindow(_services, row),
            "downgrade" => row is null ? null : new DowngradeWindow(_services, row),
            _ => null,
        };
    }

    private void OnLicense(object sender, RoutedEventArgs e) => OpenLicense();

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        Refresh();
        // Redraws first, then runs the watcher check on a pool thread without waiting. With no
        // watcher, nothing runs.
        _ = Task.Run(() => _services.Watcher?.CheckNow());
    }

    private void OnGuides(object sender, RoutedEventArgs e)
        => AppServices.Open("https://guides.example/docs/downgrade/how-to-downgrade-skyrim");

    private void OnActivityLog(object sender, RoutedEventArgs e)
    {
        // Writes a first line so the file exists before it is opened.
        if (!File.Exists(_services.Log.FilePath))
            _services.Log.Write("Activity log started");
        AppServices.Open(_services.Log.FilePath);
    }

    private void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        // The setter can throw an access, IO or security error, which is shown instead of
        // crashing.
        try { _services.StartsWithWindows = StartupBox.IsChecked == true; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            MessageBox.Show(this, "Couldn't change the startup setting: " + ex.Message, "Version Lock");
        }
        // Read back after the attempt, so the box shows the real setting whether the write worked
        // or not.
        StartupBox.IsChecked = SafeStartsWithWindows();
    }

    private bool SafeStartsWithWindows()
    {
        // Any read failure counts as "doesn't start with Windows".
        try { return _services.StartsWithWindows; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        { return false; }
    }

    /// <summary>
    /// Must be called before closing for the close to actually happen; otherwise OnClosing only
    /// hides the window.
    /// </summary>
    public void PrepareToQuit() => _quitting = true;

    /// <summary>
    /// App ids that Refresh drops from the list, whatever their protection state.
    /// </summary>
    private static readonly HashSet<string> HiddenApps = ["228980", "1070560", "1391110", "1628350", "1493710"];

    /// <summary>Redrawing is synchronous, so it can run on every open of the window.</summary>
    public void Refresh()
    {
        var license = _services.License;
        PlanText = license.IsPro ? license.PlanName : "Free plan: 1 game";
        PlanBackground = (Brush)FindResource(license.IsPro ? "OkSoft" : "Raised");
        PlanForeground = (Brush)FindResource(license.IsPro ? "Ok" : "Muted");
        LicenseButtonText = license.IsPro ? "License" : "Get Pro";

        // Rows are cleared before Steam is read, so a read failure leaves an empty list plus a
        // notice.
        Rows.Clear();
        Notice = license.Problem;
        EmptyText = null;

        if (_services.Steam is null)
        {
            Notice = "Steam wasn't found on this PC. Version Lock reads Steam's own files, so Steam needs to be installed.";
        }
        else
        {
            IReadOnlyList<Core.Steam.SteamApp> apps;
            // IO, access and format errors become an empty list. Because Rows then stays empty,
            // EmptyText is set as well as Notice.
            try { apps = _services.Steam.LoadApps(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                apps = [];
                Notice = "Couldn't read Steam's library: " + ex.Message;
            }

            var protectedIds = _services.Settings.Current.ProtectedAppIds;
            // Protected games come first, then rows whose IsLaunchGame is true, then the rest by
            // name ignoring case. So a protected "zeta" sorts above an unprotected "Alpha".
            var games = apps
                .Where(a => !HiddenApps.Contains(a.AppId))
                .Select(a => new GameRow(a, _services.Catalog.Find(a.AppId), _services.Store.Latest(a), license, protectedIds))
                .OrderByDescending(r => r.IsProtected).ThenByDescending(r => r.IsLaunchGame).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var row in games)
            {
                // Each command captures its own row. The menu command casts its parameter to
                // Button, so the binding must pass the button the menu anchors to.
                row.PrimaryCommand = new RelayCommand(_ => OnPrimary(row));
                row.MenuCommand = new RelayCommand(p => ShowMenu(row, (Button)p));
                Rows.Add(row);
            }

            if (Rows.Count == 0) EmptyText = "No installed Steam games found.";
        }

        // Counts the license's active protected ids, not the saved list. The last check time is
        // shown as hours and minutes in 24-hour form.
        var watching = license.ActiveProtectedIds().Count;
        WatchText = _services.Watcher is null
            ? "Not watching for updates."
            : watching == 0
                ? "Protect a game and Version Lock snapshots it before Steam updates it."
                : "Watching " + Format.Count(watching, "game", "games")
                  + " for updates" + (_services.Watcher.LastCheck is { } last ? $", last checked {last:HH:mm}." : ".");

        // Rows needs no notice here, because the observable collection raises its own.
        OnChanged(nameof(PlanText));
        OnChanged(nameof(PlanBackground));
        OnChanged(nameof(PlanForeground));
        OnChanged(nameof(LicenseButtonText));
        OnChanged(nameof(Notice));
        OnChanged(nameof(EmptyText));
        OnChanged(nameof(WatchText));
    }

    /// <summary>
    /// CallerMemberName fills in the name when none is given; every caller here passes nameof
    /// explicitly.
    /// </summary>
    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The display tones of the main window's chips and lines.</summary>
public enum Tone
{
    Muted,
    Ok,
    Info,
    Warn,
}
