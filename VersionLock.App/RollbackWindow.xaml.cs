/*
 * Shows a rollback preview for one game's latest snapshot, then carries it out. Once the window
 * appears, the plan is built on a worker thread, and ShowPlan fills in the stats, the step list
 * and one outcome: a blocked message, a nothing-to-do note, or the notes that enable Roll back.
 * OnApply checks the game's live state again, runs ApplyRollback on a worker thread while a
 * Progress callback updates the bar, and then reports the result. _plan is written only by
 * LoadPlanAsync and read by OnApply, while _running keeps the window open during the apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VersionLock.Core;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.App;

public partial class RollbackWindow : Window
{
    private readonly AppServices _services;
    private readonly GameRow _row;
    /// <summary>
    /// Taken once from row.Latest, so the heading, plan and messages all name the same build even
    /// if row.Latest later changes.
    /// </summary>
    private readonly SnapshotInfo _snapshot;
    /// <summary>
    /// Null until LoadPlanAsync succeeds, and OnApply does nothing while it is null.
    /// </summary>
    private RestorePlan? _plan;
    /// <summary>
    /// Filled from the apply record and stays null until a rollback completes.
    /// </summary>
    private string? _quarantineDir;
    /// <summary>
    /// Set only while OnApply's work runs, and the Closing handler cancels every close attempt
    /// while it is true.
    /// </summary>
    private bool _running;

    public RollbackWindow(AppServices services, GameRow row)
    {
        InitializeComponent();
        _services = services;
        _row = row;
        _snapshot = row.Latest;

        Heading.Text = $"Roll back {row.Name} to build {_snapshot.BuildId}";

        // Planning starts on Loaded, so the window is already showing its loading text while the
        // snapshot is read.
        Loaded += async (_, _) => await LoadPlanAsync();
        Closing += (_, e) => e.Cancel = _running;
    }

    private async Task LoadPlanAsync()
    {
        try
        {
            // PlanRollback runs on the thread pool so the window stays responsive, and the await
            // resumes on the UI thread that the control updates below need.
            _plan = await Task.Run(() => _services.Protector.PlanRollback(_row.App, _snapshot));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Only read and parse failures are caught, and they replace the loading text. ShowPlan
            // never runs, so Roll back stays disabled.
            LoadingText.Text = "Couldn't read the snapshot: " + ex.Message;
            return;
        }

        LoadingText.Visibility = Visibility.Collapsed;
        ShowPlan(_plan);
    }

    private void ShowPlan(RestorePlan plan)
    {
        // Clearing first keeps the stat cards from doubling if ShowPlan runs again.
        Stats.Children.Clear();

        var restore = plan.Count(RestoreAction.Restore);
        var quarantine = plan.Count(RestoreAction.Quarantine);
        var keep = plan.Count(RestoreAction.Keep);
        // Only this card changes with the count: 1 gives "file to restore", while 0 or 2 give
        // "files to restore".
        AddStat($"{restore:N0}", restore == 1 ? "file to restore" : "files to restore", $"{Format.Size(plan.BytesToCopy)} to copy", "Accent");
        AddStat($"{quarantine:N0}", "to quarantine", "moved aside, never deleted", "Warn");
        AddStat($"{keep:N0}", "kept as they are", "mods and settings", "Ok");

        var accent = (Brush)FindResource("Accent");
        var warn = (Brush)FindResource("Warn");
        var muted = (Brush)FindResource("Muted");
        // Ordering by the enum value groups the steps by action in RestoreAction's declaration
        // order. Any action other than Restore or Quarantine is shown as Keep.
        StepList.ItemsSource = plan.Steps.OrderBy(s => s.Action).Select(s => s.Action switch
        {
            RestoreAction.Restore => new StepView("Restore", accent, s.RelativePath, $"{s.Why} · {Format.Size(s.Bytes)}"),
            RestoreAction.Quarantine => new StepView("Quarantine", warn, s.RelativePath, s.Why),
            _ => new StepView("Keep", muted, s.RelativePath, s.Why),
        }).ToList();

        // A blocked plan returns before the notes and never enables Roll back. The guide button
        // appears only when the row has a Game.
        if (!plan.CanApply)
        {
            BlockedBox.Visibility = Visibility.Visible;
            BlockedText.Text = "This rollback can't be done safely, so Version Lock won't try. "
                + string.Join(" ", plan.Blockers);
            GuideButton.Visibility = _row.Game != null ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // A plan with no work shows its note and also leaves Roll back disabled.
        if (plan.NothingToDo)
        {
            NoteBox.Visibility = Visibility.Visible;
            NoteText.Text = "The game folder already matches the build " + _snapshot.BuildId + " snapshot. There's nothing to roll back.";
            return;
        }

        var notes = new List<string>
        {
            "Files taken out of the game folder go to a quarantine folder in " + _services.Store.AppDir(_row.App) + ", never the bin.",
            "Steam will still list build " + _row.App.BuildId + ". Keep updates held so it doesn't update the game again.",
        };
        // Without the cached file list, added files can't be told apart, so this extra note says
        // they all go to quarantine.
        if (!plan.KnowsSteamFiles)
        {
            notes.Add("Steam's file list for this build isn't cached, so every file added since the snapshot goes to quarantine, including mods added since then. You can move them back from there.");
        }
        NoteBox.Visibility = Visibility.Visible;
        NoteText.Text = string.Join("\n\n", notes);
        // The only place Roll back is enabled, reached only when the plan can apply and has work
        // to do.
        ApplyButton.IsEnabled = true;
    }

    /// <summary>
    /// Builds one stat card: the number in the given brush, a bold label and a muted line, inside a
    /// rounded Surface border. FindResource throws if brushKey names no resource.
    /// </summary>
    private void AddStat(string number, string label, string sub, string brushKey)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = number,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource(brushKey),
        });
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = sub,
            Style = (Style)FindResource("MutedText"),
            FontSize = 12,
        });

        Stats.Children.Add(new Border
        {
            Child = panel,
            Background = (Brush)FindResource("Surface"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 10, 8),
            MinWidth = 180,
        });
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        if (_plan == null) return;

        // Checked again at click time, because the game may have started or begun updating since
        // the plan was shown.
        var blocked = WhyNotNow();
        if (blocked != null)
        {
            MessageBox.Show(this, blocked, "Version Lock", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabling both buttons stops a second apply or a close while files are moving.
        _running = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;

        // A Progress created on the UI thread posts each report back to it, so this callback can
        // touch controls while ApplyRollback runs on the pool.
        var progress = new Progress<RestoreProgress>(p =>
        {
            // Math.Max keeps the bar's maximum at 1 or more when Total is 0.
            Progress.Maximum = Math.Max(1, p.Total);
            Progress.Value = p.Done;
            // Done counts finished items, so the item in progress is Done + 1: Done 4 of Total 10
            // shows "5 of 10: path", and Done equal to Total shows "Finishing…".
            ProgressText.Text = p.Done < p.Total
                ? $"{p.Done + 1:N0} of {p.Total:N0}: {p.RelativePath}"
                : "Finishing…";
        });

        try
        {
            var record = await Task.Run(() =>
                _services.Protector.ApplyRollback(_row.App, _plan, progress, CancellationToken.None));

            _quarantineDir = record.QuarantineDir;
            SubHeading.Text = $"Done. {_row.Name} is back on build {_snapshot.BuildId}.";
            ProgressText.Text = $"{record.Restored:N0} restored, {record.Quarantined:N0} moved to quarantine, {record.Kept:N0} kept.";
            CancelButton.Content = "Close";
            // The quarantine button appears only when the record names a directory that exists.
            QuarantineButton.Visibility = _quarantineDir != null && Directory.Exists(_quarantineDir)
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation failures land here. The window stays open and
            // shows the message in the danger colour.
            SubHeading.Text = "The rollback stopped partway.";
            ProgressText.Text = ex.Message + " What was done is saved, so you can preview and try again. Nothing was deleted.";
            ProgressText.TextWrapping = TextWrapping.Wrap;
            ProgressText.Foreground = (Brush)FindResource("Danger");
            CancelButton.Content = "Close";
        }
        finally
        {
            // Runs after success or failure, so the window can always be closed afterwards.
            _running = false;
            CancelButton.IsEnabled = true;
        }
    }

    private string? WhyNotNow()
    {
        // Reads the manifest from disk again for current state, and falls back to the cached App
        // when the read returns null.
        var current = SteamLibrary.ReadAppManifest(_row.App.ManifestPath, _row.App.LibraryPath) ?? _row.App;
        // Refuses if any bit of this mask is set in StateFlags.
        if ((current.StateFlags & (SteamConstants.FlagUpdateRunning | SteamConstants.FlagDownloading | SteamConstants.FlagStaging | SteamConstants.FlagCommitting)) != 0) return "Steam is updating this game right now. Pause the download in Steam, or let it finish, then roll back.";
        // Matches running processes by executable name without its extension, so any process with
        // that name counts.
        if (_row.Game != null && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_row.Game.Exe)).Length != 0) return $"{_row.Name} is running. Close the game first.";
        return null;
    }

    private void OnGuide(object sender, RoutedEventArgs e)
    {
        // The guide takes this window's owner, if it has one, and is shown modally after this
        // window closes. Owned by this window, it would close along with it.
        var guide = new DowngradeWindow(_services, _row) { Owner = Owner };
        Close();
        guide.ShowDialog();
    }

    private void OnOpenQuarantine(object sender, RoutedEventArgs e)
    {
        if (_quarantineDir != null) AppServices.Open(_quarantineDir);
    }

    /// <summary>
    /// One row of the step list, carrying the fields the item template binds.
    /// </summary>
    public sealed record StepView(string Label, Brush Brush, string Path, string Why);
}
