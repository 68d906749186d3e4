/*
 * Dialog that applies up to three update holds to one game: Steam's launch-only update setting, a
 * read-only app manifest and, for games with a loader, a desktop shortcut to the loader's exe. The
 * constructor presets the boxes from the row. UpdateState keeps Apply disabled while a setting
 * change needs Steam closed, and a one-second timer re-checks after the Close Steam button asks
 * Steam to exit. OnApply performs only the steps whose wanted state differs from the current one,
 * then logs what it did.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using VersionLock.Core;
using VersionLock.Core.Hold;
using VersionLock.Core.Steam;
namespace VersionLock.App;
public partial class HoldWindow : Window
{
    private readonly AppServices _services;
    private readonly GameRow _row;
    private readonly SteamApp _app;
    private readonly string? _shortcutPath;
    private readonly string? _launchExe;
    private readonly DispatcherTimer _steamPoll = new() { Interval = TimeSpan.FromSeconds(1) };

    public HoldWindow(AppServices services, GameRow row)
    {
        InitializeComponent();
        _services = services;
        _row = row;
        _app = row.App;
        Heading.Text = $"Hold updates for {_app.Name}";
        ReadOnlyTitle.Text = $"Lock appmanifest_{_app.AppId}.acf read-only";

        // On a first hold every safeguard starts ticked; once the game is held, the boxes mirror
        // what is already in place.
        var firstHold = !row.IsHeld;
        LaunchOnly.IsChecked = firstHold || _app.IsHeldUntilLaunch;
        ReadOnly.IsChecked = firstHold || _app.ManifestReadOnly;

        var loader = row.Game?.Loader;
        if (loader is not null)
        {
            // Both paths are set only for games with a loader, and OnApply skips the shortcut
            // while either is null.
            _launchExe = Path.Combine(_app.InstallDir, loader.LaunchExe);
            // Characters a file name can't hold (the colon in many game names) are dropped.
            _shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                string.Concat($"{_app.Name} ({loader.Name}).lnk".Split(Path.GetInvalidFileNameChars())));
            // Direct means the loader's launch exe path ends with the game's own exe name, so the
            // title says the game starts itself rather than going through the loader.
            var direct = loader.LaunchExe.EndsWith(row.Game!.Exe, StringComparison.OrdinalIgnoreCase);
            ShortcutTitle.Text = direct
                ? $"Desktop shortcut that starts {_app.Name} directly ({loader.Name} loads with it)"
                : $"Desktop shortcut that starts {_app.Name} through {loader.Name}";
            // An existing shortcut shows ticked but disabled, and a missing launch exe disables
            // the box, so OnApply can create a shortcut only in the remaining case.
            if (File.Exists(_shortcutPath))
            {
                Shortcut.IsChecked = true; Shortcut.IsEnabled = false;
                ShortcutNote.Text = "Already on your desktop.";
            }
            else if (!File.Exists(_launchExe))
            {
                Shortcut.IsChecked = false; Shortcut.IsEnabled = false;
                ShortcutNote.Text = $"Install {loader.Name} first ({loader.Url}), then come back for the shortcut.";
            }
            else
            {
                Shortcut.IsChecked = firstHold;
                ShortcutNote.Text = $"Starts {loader.LaunchExe}, so Steam's Play button never gets a chance to update.";
            }
            LaunchTip.Text = $"Start the game with the {loader.Name} shortcut or your mod manager, never Steam's Play button. Don't run Verify integrity of game files either: it puts the newest version back.";
        }
        else
        {
            Shortcut.Visibility = Visibility.Collapsed;
            LaunchTip.Text = "Steam updates a game held this way when you press Play. Start it from your mod manager or its own exe instead. Don't run Verify integrity of game files: it puts the newest version back.";
        }

        if (row.Game?.HoldsWithBranch == true)
        {
            BranchNote.Visibility = Visibility.Visible;
            BranchText.Text = !string.IsNullOrEmpty(_app.BetaKey)
                ? $"{_app.Name} is on the Steam branch {_app.BetaKey}. Steam never updates a branch build, so it's already held. These steps add a second safety net."
                : $"{_app.Name} holds best on one of its old Steam branches, because Steam never updates a branch build. The downgrade guide shows which branch matches your mods.";
        }

        // The timer only starts from OnCloseSteam; this first call sets Apply and the Steam notice
        // for the preset boxes.
        _steamPoll.Tick += (_, _) => UpdateState();
        UpdateState();
        // Polling stops once the window closes, so the timer no longer calls into it.
        Closed += (_, _) => _steamPoll.Stop();
    }

    /// <summary>
    /// A checked LaunchOnly box maps to 1 and an unchecked one to 0; an unknown current behavior
    /// counts as 0.
    /// </summary>
    private int WantedBehavior => LaunchOnly.IsChecked == true ? SteamConstants.UpdateOnLaunch : SteamConstants.AlwaysUpdate;
    private bool BehaviorChanges => WantedBehavior != (_app.AutoUpdateBehavior ?? SteamConstants.AlwaysUpdate);

    private void UpdateState()
    {
        // Steam blocks Apply only when the update setting would actually change; manifest and
        // shortcut changes don't need Steam closed.
        var steamBlocks = BehaviorChanges && SteamLibrary.IsSteamRunning();
        SteamRunning.Visibility = steamBlocks ? Visibility.Visible : Visibility.Collapsed;
        ApplyButton.IsEnabled = !steamBlocks;
        // Once nothing blocks, a running poll stops and its waiting note is cleared.
        if (!steamBlocks && _steamPoll.IsEnabled)
        {
            _steamPoll.Stop();
            WaitingText.Text = "";
        }
    }
    private void OnChanged(object? sender, RoutedEventArgs e) => UpdateState();

    private void OnCloseSteam(object s, RoutedEventArgs e)
    {
        // Asks Steam to exit through its URL handler, then polls each second until UpdateState no
        // longer sees it running.
        AppServices.Open("steam://exit");
        WaitingText.Text = "Waiting for Steam to close…";
        _steamPoll.Start();
    }

    private void OnDowngrade(object s, RoutedEventArgs e)
    {
        // The downgrade dialog takes this window's owner, if it has one, before this one closes,
        // and then shows modally. Owned by this window, it would close along with it.
        var w = new DowngradeWindow(_services, _row) { Owner = Owner };
        Close();
        w.ShowDialog();
    }

    private void OnApply(object s, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var done = new List<string>();
        try
        {
            // Steps run in order, each only when needed, and done collects the finished ones for
            // the log.
            if (BehaviorChanges)
            {
                _services.Hold.SetUpdateBehavior(_app, WantedBehavior, _services.Store.ManifestBackupDir(_app));
                done.Add("update setting: " + SteamConstants.DescribeAutoUpdate(WantedBehavior));
            }
            var readOnly = ReadOnly.IsChecked == true;
            // Compares against the file's read-only attribute on disk now, not the state read when
            // the row was built.
            if (readOnly != File.GetAttributes(_app.ManifestPath).HasFlag(FileAttributes.ReadOnly))
            {
                UpdateHold.SetManifestReadOnly(_app, readOnly);
                done.Add(readOnly ? "manifest locked read-only" : "manifest unlocked");
            }
            // A shortcut is created only when the box is enabled and ticked, both loader paths are
            // set, and no shortcut file exists yet.
            if (Shortcut.IsEnabled && Shortcut.IsChecked == true
                && _shortcutPath is not null && _launchExe is not null && !File.Exists(_shortcutPath))
            {
                // The final argument is the game's own exe inside the install folder.
                VersionLock.Core.Hold.Shortcut.Create(_shortcutPath, _launchExe, _app.InstallDir,
                    $"Starts {_app.Name} without Steam's Play button (Version Lock)",
                    Path.Combine(_app.InstallDir, _row.Game!.Exe));
                done.Add("shortcut " + Path.GetFileName(_shortcutPath));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or COMException)
        {
            // Only the listed exception types are caught. The window stays open and shows the
            // message, and the log records the steps that finished before the failure, which are
            // not undone.
            ErrorText.Text = "Couldn't finish: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            if (done.Count > 0)
                _services.Log.Write($"Hold for {_app.Name}, partly done: {string.Join(", ", done)}. Stopped: {ex.Message}");
            return;
        }
        if (done.Count > 0)
            _services.Log.Write($"Hold for {_app.Name}: {string.Join(", ", done)}");
        // Setting DialogResult closes the dialog and reports success to the caller's ShowDialog.
        DialogResult = true;
    }
}
