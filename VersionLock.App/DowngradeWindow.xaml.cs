/*
 * Builds a downgrade wizard for one game. The constructor lists the game's versions as radio
 * buttons, and checking one rebuilds the Steps panel through ShowSteps, which picks a route from
 * the version's Method string. Each route appends numbered headings, paragraphs and buttons
 * through the shared Step, Para, Btn and Buttons helpers: it starts with a saves backup at step 2
 * and ends with AfterSteps at the next free number. The depot route keeps its copy button off
 * until a download check passes, then plans the copy, asks for confirmation, snapshots the current
 * build and applies the plan on a worker thread into a quarantine folder. The _busy flag blocks
 * closing the window during that copy, and WhyNotNow rereads Steam's manifest and the process list
 * before any file in the install folder moves.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VersionLock.Core;
using VersionLock.Core.Downgrade;
using VersionLock.Core.Games;
using VersionLock.Core.Snapshots;
using VersionLock.Core.Steam;

namespace VersionLock.App;

/// <summary>
/// Wizard that takes a game back to an older version.
///
/// Steam keeps one build's files per depot, so moving back has two routes: on games the developer
/// put on a branch, switch the branch and Steam downloads that build itself. For everything else
/// the old depots are downloaded with Steam's console and this window copies them into the game folder.
///
/// The steps it shows are the ones from each game's guide; the guides stay the source of truth.
/// </summary>
public partial class DowngradeWindow : Window
{
    private readonly AppServices _services;
    private readonly GameRow _row;
    private readonly GameInfo _game;

    /// <summary>
    /// Not readonly because the branch route replaces it with a freshly read manifest, so later
    /// reads such as WhyNotNow and the install paths see the branch and build Steam reports now.
    /// </summary>
    private SteamApp _app;
    /// <summary>
    /// True only while CopyDepotsAsync is applying a plan; the Closing handler below reads it.
    /// </summary>
    private bool _busy;

    public DowngradeWindow(AppServices services, GameRow row)
    {
        InitializeComponent();
        _services = services;
        _row = row;
        _game = row.Game;
        _app = row.App;

        Heading.Text = $"Downgrade {_app.Name}";
        // Every close attempt is cancelled while _busy is set, so the window can't go away
        // mid-copy; the finally block in CopyDepotsAsync clears the flag again.
        Closing += (_, e) => e.Cancel = _busy;

        // The result is compared by reference with each entry of _game.Versions below, so the
        // "you're on this" marker appears only when MatchInstalled returns that same instance.
        var installed = _game.MatchInstalled(_app);
        var installedVersion = _game.ReadInstalledVersion(_app.InstallDir);
        // A readable installed version wins; otherwise games that hold with a branch name the
        // branch, with a null or empty BetaKey meaning Steam's default branch, and every other game
        // shows only the build id.
        Current.Text = installedVersion != null ? $"You're on version {installedVersion} (Steam build {_app.BuildId})."
            : _game.HoldsWithBranch
                ? $"You're on {(!string.IsNullOrEmpty(_app.BetaKey) ? "the Steam branch " + _app.BetaKey : "Steam's default branch")} (build {_app.BuildId})."
                : $"Steam build {_app.BuildId}.";

        RadioButton? recommended = null;
        foreach (var v in _game.Versions)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = v.Label + (ReferenceEquals(v, installed) ? "  ·  you're on this" : ""),
                FontWeight = FontWeights.SemiBold,
            });
            card.Children.Add(new TextBlock
            {
                Text = $"{v.Framework}  ·  {v.Who}",
                Style = Res<Style>("MutedText"),
                FontSize = 13,
            });

            var choice = new RadioButton { Content = card, GroupName = "version", Margin = new Thickness(0, 0, 0, 6), Tag = v };
            // Checked also fires when the constructor sets IsChecked at its end, so the first set
            // of steps comes from this handler too; each handler captures its own v.
            choice.Checked += (_, _) => ShowSteps(v);
            Versions.Children.Add(choice);

            // A recommended version is preselected only if it isn't the installed one, and the
            // last such match wins. Without one, the first radio button is checked, which needs at
            // least one version in the list.
            if (v.Recommended && !ReferenceEquals(v, installed))
            {
                recommended = choice;
            }
        }

        (recommended ?? (RadioButton)Versions.Children[0]).IsChecked = true;
    }

    private void OnGuide(object sender, RoutedEventArgs e) => AppServices.Open(_game.GuideUrl);

    private void ShowSteps(GameVersion v)
    {
        // Switching versions throws away every control from the previous route, including an
        // unpressed copy button and its captured cleanup boxes.
        Steps.Children.Clear();

        // Any Method other than the three known strings, null included, falls through to
        // LatestSteps, which has no backup step and numbers itself from 2.
        switch (v.Method)
        {
            case "depots":
                DepotSteps(v);
                break;
            case "branch":
                BranchSteps(v);
                break;
            case "patcher":
                PatcherSteps(v);
                break;
            default:
                LatestSteps();
                break;
        }
    }

    // ---------------------------------------------------------------------
    // Depot route: download the old build with Steam's console and copy it in.
    // ---------------------------------------------------------------------
    private void DepotSteps(GameVersion v)
    {
        // The same depot list feeds the console commands, the download check and the copy, so all
        // three cover exactly the same depots.
        var depots = v.DepotsFor(_app.Depots);

        BackupStep(2);

        Step("3. Download the old files with Steam's console");
        Para("Open the console, then paste each line and press Enter. Wait for Steam to say a download is done before you start the next.");

        // One console line per depot, joined with the platform newline, so the clipboard holds
        // them line by line for pasting one at a time.
        var commands = string.Join(Environment.NewLine, depots.Select(d => GameVersion.ConsoleCommand(_app.AppId, d)));
        Steps.Children.Add(CodeBox(commands));
        Steps.Children.Add(Buttons(
            Btn("Copy the commands", (_, _) => Clipboard.SetText(commands), "PrimaryButton"),
            Btn("Open Steam's console", (_, _) => AppServices.Open("steam://open/console"))
        ));

        // Only depots with a name are listed. The DLC sentence appears only when the version
        // defines DLC depots, and it switches to the "none found" wording when none of the chosen
        // depots has a name.
        var named = depots.Where(d => d.Name != null).Select(d => d.Name!).ToList();
        if (v.DlcDepots.Count > 0)
        {
            Para(named.Count > 0
                ? "Includes the DLC this install has: " + string.Join(", ", named) + "."
                : "No DLC depots were found in this install, so only the base game is listed.", muted: true);
        }

        if (v.SizeNote != null)
        {
            Para(v.SizeNote, muted: true);
        }

        if (v.PatcherNote != null)
        {
            Steps.Children.Add(Note(v.PatcherNote, "AccentSoft"));
            Steps.Children.Add(Buttons(Btn("Open the patcher page", (_, _) => AppServices.Open(v.PatcherUrl!))));
        }

        Step("4. Check the downloads");
        // The path sits under Steam's own root, not the game's library folder, which is why the
        // text says it holds even when the game is on another drive.
        Para($"Steam saves them in {Path.Combine(_services.Steam.Root, "steamapps", "content", "app_" + _app.AppId)}, even when the game is on another drive.", muted: true);

        // The check doubles as the step that unlocks the copy button.
        var results = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Created without a click handler; the handler is attached further down, once the cleanup
        // checkboxes exist. Each press of the check button sets IsEnabled to the check's result,
        // so a later failing check turns copying off again.
        var copy = Btn("Copy into the game folder", null, "PrimaryButton");
        copy.IsEnabled = false;

        Steps.Children.Add(Buttons(
            Btn("Check the downloads", (_, _) => copy.IsEnabled = CheckDownloads(depots, results))
        ));
        Steps.Children.Add(results);

        Step("5. Copy them into the game folder");
        Para("Version Lock snapshots the current build first, so you can switch back without downloading. Every game file it overwrites, and anything the guide says to remove, goes to quarantine instead of the bin.");

        var cleanup = new List<(CleanupRule Rule, CheckBox Box)>();
        // Required rules are ticked and locked, and optional ones start unticked and stay
        // editable. The count is read once while the steps are built, so the "nothing to move"
        // hint reflects the disk at that moment, not at copy time.
        foreach (var rule in v.Cleanup)
        {
            var count = DepotInstaller.ResolveCleanup(_app.InstallDir, rule).Count;
            var box = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = rule.Label + (count == 0 ? " (nothing to move right now)" : ""),
                    TextWrapping = TextWrapping.Wrap,
                },
                IsChecked = !rule.Optional,
                IsEnabled = rule.Optional,
                Margin = new Thickness(0, 6, 0, 4),
            };
            cleanup.Add((rule, box));
            Steps.Children.Add(box);
        }

        var progress = new ProgressBar { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        var status = new TextBlock { Style = Res<Style>("Body"), Margin = new Thickness(0, 6, 0, 0) };

        // The ticked boxes are read when copy is clicked, not when the handler is attached, so
        // changes to optional boxes made after the steps were built are honoured.
        copy.Click += async (_, _) => await CopyDepotsAsync(v, depots, cleanup.Where(d => d.Box.IsChecked == true).Select(d => d.Rule).ToList(), progress, status, copy);

        Steps.Children.Add(Buttons(copy));
        Steps.Children.Add(progress);
        Steps.Children.Add(status);

        AfterSteps(v, 6);
    }

    /// <summary>Fills the results list and says whether every depot's files are on disk yet.</summary>
    private bool CheckDownloads(IReadOnlyList<DepotRef> depots, StackPanel results)
    {
        // Earlier results are cleared on every press. all stays true only if every depot reports
        // Ready, so an empty depot list returns true.
        results.Children.Clear();
        var all = true;

        foreach (var depot in depots)
        {
            var check = DepotInstaller.CheckDownload(_services.Steam, _app.AppId, depot);
            var label = depot.Name != null ? $"{depot.Name} (depot {depot.DepotId})" : $"Depot {depot.DepotId}";

            string line;
            Tone tone;
            if (check.Ready)
            {
                // MatchesSteamList is nullable: only true adds the match note, while false and
                // null both get the "not cached" wording.
                line = $"✓  {label}: {check.FileCount:N0} files, {Format.Size(check.Bytes)}" +
                    (check.MatchesSteamList == true ? ", matches Steam's file list" : ", downloaded (Steam's file list isn't cached to double-check)");
                tone = Tone.Ok;
            }
            else
            {
                // At most three problems are printed; with 5 problems the line shows the first
                // three, then "and 2 more".
                line = $"✗  {label}: " + string.Join(" ", check.Problems.Take(3)) + (check.Problems.Count > 3 ? $" and {check.Problems.Count - 3} more" : "");
                tone = Tone.Warn;
                all = false;
            }

            results.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = new ToneBrush().Convert(tone, typeof(Brush), null!, null!) as Brush,
            });
        }

        return all;
    }

    private async Task CopyDepotsAsync(GameVersion v, IReadOnlyList<DepotRef> depots, List<CleanupRule> cleanup,
        ProgressBar progress, TextBlock status, Button copy)
    {
        // Checked again here because Steam or the game may have started after the downloads were
        // checked.
        var blocker = WhyNotNow();
        if (blocker != null)
        {
            MessageBox.Show(this, blocker, "Version Lock", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        InstallPlan plan;
        try
        {
            // Plan only inspects the downloaded files and the install folder. An IO or access
            // error here stops the copy before the confirmation shows, with the message left in
            // status.
            plan = DepotInstaller.Plan(_services.Steam, _app.AppId, _app.InstallDir, depots, cleanup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = ex.Message;
            return;
        }

        // Counts come from the plan, and the cleanup clause is added only when plan.Cleanup is
        // non-empty. For example, 1,200 files with 300 of them replacing existing files reads
        // "Copy 1,200 files … 300 existing files move to quarantine first."
        var ask = $"Copy {plan.Files.Count:N0} files ({Format.Size(plan.Bytes)}) into {_app.InstallDir}?\n\n" +
            $"{plan.Replacing:N0} existing files move to quarantine first" +
            (plan.Cleanup.Count > 0 ? ", plus " + Format.Count(plan.Cleanup.Count, "cleanup item", "cleanup items") : "") + ". Nothing is deleted.";
        if (MessageBox.Show(this, ask, "Version Lock", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // From here until the finally block the window refuses to close and copy stays off; only
        // the failure branch turns it back on.
        _busy = true;
        copy.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;

        try
        {
            // A safety point of the build people are about to leave, taken before anything moves.
            var protector = _services.Protector;
            // The snapshot is taken only if none exists for this build id, so a retry after a
            // failed copy doesn't take a second one. It runs on the thread pool while the bar
            // spins.
            if (!protector.HasSnapshotOf(_app, _app.BuildId))
            {
                status.Text = $"Snapshotting build {_app.BuildId} first…";
                await Task.Run(() => protector.TakeSnapshot(_app));
            }

            // Each attempt gets a new quarantine folder named after the target version; Apply
            // moves replaced files and cleanup items there.
            var quarantine = _services.Store.NewQuarantineDir(_app, $"downgrade to {v.Version}");
            progress.IsIndeterminate = false;

            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // Apply can report from a worker thread. The maximum is at least 1 so an empty plan
            // still has a valid bar. Done + 1 names the file in progress: Done 0 of 10 reads "1 of
            // 10", and Done 10 of 10 switches to "Finishing…".
            var report = new Progress<RestoreProgress>(p =>
            {
                progress.Maximum = Math.Max(1, p.Total);
                progress.Value = p.Done;
                status.Text = p.Done < p.Total ? $"{p.Done + 1:N0} of {p.Total:N0}: {p.RelativePath}" : "Finishing…";
            });

            _services.Log.Write($"Downgrade of {_app.Name} to {v.Version} started: {plan.Files.Count} files from depots {string.Join(", ", depots.Select(d => d.DepotId))}");

            await Task.Run(() => DepotInstaller.Apply(plan, quarantine, report));

            _services.Log.Write($"Downgrade of {_app.Name} to {v.Version} done. {plan.Replacing} replaced files and {plan.Cleanup.Count} cleanup items are in {quarantine}");
            status.Text = $"Done. {_app.Name} is on {v.Version} now. Follow the last steps below, then hold updates so Steam doesn't put the new version back.";
            status.Foreground = Res<Brush>("Ok");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid-operation errors are handled here. Re-enabling copy lets
            // the user retry: the snapshot is then skipped because it already exists, and a new
            // quarantine folder is made.
            _services.Log.Write($"Downgrade of {_app.Name} stopped: {ex.Message}");
            status.Text = "Stopped: " + ex.Message + " Files already moved are in quarantine. Nothing was deleted.";
            status.Foreground = Res<Brush>("Danger");
            copy.IsEnabled = true;
        }
        finally
        {
            // Runs on success, on a handled failure and on any other exception, so the window can
            // always close again afterwards.
            _busy = false;
            progress.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------------------------------------------------------------
    // Branch route: the developer still serves the build, ask Steam for it.
    // ---------------------------------------------------------------------
    private void BranchSteps(GameVersion v)
    {
        // A null or empty Branch means going back to Steam's default branch. The text then says to
        // pick None, and no copy button is shown.
        var reset = string.IsNullOrEmpty(v.Branch);

        BackupStep(2);

        Step("3. Switch the branch in Steam");
        Para($"In your Steam library, right-click {_app.Name} and choose Properties. Open Game Versions & Betas (older Steam calls it Betas), " +
            (reset ? "then pick None to go back to the latest version." : $"then pick {v.Branch} from the dropdown.") +
            " Steam downloads that build right away.");

        if (!reset)
        {
            Para("Steam never updates a branch build, so staying on it is all it takes to stop updates.", muted: true);
            Steps.Children.Add(Buttons(Btn($"Copy \"{v.Branch}\"", (_, _) => Clipboard.SetText(v.Branch!))));
        }

        var branchStatus = new TextBlock { Style = Res<Style>("Body"), Margin = new Thickness(0, 8, 0, 0) };
        void UpdateBranchStatus()
        {
            // If the manifest can't be read, the old _app is kept. Because the field itself is
            // replaced, the rest of the window then uses the new BetaKey and BuildId.
            _app = SteamLibrary.ReadAppManifest(_app.ManifestPath, _app.LibraryPath) ?? _app;
            // A null BetaKey and an empty Branch both become "", so being on the default branch
            // counts as a match for a reset version; case is ignored.
            var current = string.Equals(_app.BetaKey ?? "", v.Branch ?? "", StringComparison.OrdinalIgnoreCase);
            branchStatus.Text = $"{(current ? "✓  " : "")}Steam says this game is on {(!string.IsNullOrEmpty(_app.BetaKey) ? "the branch " + _app.BetaKey : "the default branch")}.";
            branchStatus.Foreground = Res<Brush>(current ? "Ok" : "Muted");
        }

        UpdateBranchStatus();
        Steps.Children.Add(branchStatus);
        Steps.Children.Add(Buttons(Btn("Check again", (_, _) => UpdateBranchStatus())));

        // n carries the numbering forward: each cleanup rule and the framework list take one step
        // each, and AfterSteps gets the next free number. With two rules and frameworks the steps
        // are 4, 5 and 6, and Finish up is 7.
        var n = 4;
        foreach (var rule in v.Cleanup)
        {
            Step($"{n++}. Clear out files built for the other version");
            Para($"{rule.Label}. It goes to quarantine, not the bin.");

            var status = new TextBlock { Style = Res<Style>("MutedText"), FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };
            var move = Btn("Move it to quarantine");
            // The rule is resolved again when the button is clicked, so the files moved are the
            // ones on disk at that moment, not the ones counted here.
            move.IsEnabled = DepotInstaller.ResolveCleanup(_app.InstallDir, rule).Count > 0;
            if (!move.IsEnabled)
            {
                status.Text = "Nothing there right now.";
            }

            move.Click += (_, _) =>
            {
                var blocker = WhyNotNow();
                if (blocker != null)
                {
                    MessageBox.Show(this, blocker, "Version Lock");
                    return;
                }

                // The quarantine folder is created before the move, named from the last segment of
                // the rule's path.
                var quarantine = _services.Store.NewQuarantineDir(_app, "cleanup " + Path.GetFileName(rule.Path));
                try
                {
                    // On success the button is turned off; on failure it stays enabled so the user
                    // can try again.
                    var moved = DepotInstaller.QuarantineCleanup(_app.InstallDir, DepotInstaller.ResolveCleanup(_app.InstallDir, rule), quarantine);
                    _services.Log.Write($"Moved {string.Join(", ", moved)} from {_app.Name} to {quarantine}");
                    status.Text = $"Moved to {quarantine}.";
                    move.IsEnabled = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    status.Text = "Couldn't move it: " + ex.Message;
                }
            };

            Steps.Children.Add(Buttons(move));
            Steps.Children.Add(status);
        }

        if (v.Frameworks.Count > 0)
        {
            Step($"{n++}. Install the framework builds for {v.Version}");
            Para($"The newest builds won't run on {v.Version}. These are the last releases before the next patch:");
            foreach (var fw in v.Frameworks)
            {
                var b = Btn($"{fw.Name} {fw.Version}", (_, _) => AppServices.Open(fw.Url), "LinkButton");
                b.Margin = new Thickness(0, 3, 0, 3);
                Steps.Children.Add(b);
            }
        }

        AfterSteps(v, n);
    }

    // ---------------------------------------------------------------------
    // Patcher route: the game's patcher does the work.
    // ---------------------------------------------------------------------
    private void PatcherSteps(GameVersion v)
    {
        BackupStep(2);

        Step("3. Run the patcher");
        // A missing PatcherNote leaves an empty paragraph, and the button assumes PatcherUrl is
        // set.
        Para(v.PatcherNote ?? "");
        Steps.Children.Add(Buttons(Btn("Open the patcher page", (_, _) => AppServices.Open(v.PatcherUrl!), "PrimaryButton")));

        AfterSteps(v, 4);
    }

    private void LatestSteps()
    {
        Step("2. Going back to the newest version");
        Para("Let Steam update the game: open Hold updates, untick its boxes, then start the game from Steam. If Version Lock has a snapshot of a newer build, Check or roll back gets you there without a download.");
    }

    // ---------------------------------------------------------------------
    // Shared blocks
    // ---------------------------------------------------------------------
    private void BackupStep(int number)
    {
        Step($"{number}. Back up your saves");
        Para("A save made on a newer version may not load on an older one, so copy your saves somewhere safe first.");

        // The button appears only when a saves path resolves and the folder exists; the warning
        // text shows either way.
        var saves = _game.ResolveSavesPath();
        if (saves != null && Directory.Exists(saves))
        {
            Steps.Children.Add(Buttons(Btn("Open the saves folder", (_, _) => AppServices.Open(saves))));
        }
    }

    private void AfterSteps(GameVersion v, int number)
    {
        // When there are no lines and no framework link, the whole step is skipped, and with it
        // the Hold updates button.
        if (v.After.Count == 0 && v.FrameworkUrl == null)
        {
            return;
        }

        Step($"{number}. Finish up");
        foreach (var line in v.After)
        {
            Para("•  " + line);
        }

        var buttons = new List<UIElement>();
        if (v.FrameworkUrl != null)
        {
            buttons.Add(Btn("Get " + v.Framework, (_, _) => AppServices.Open(v.FrameworkUrl!)));
        }

        // HoldWindow opens modally, owned by this window, for the same game row.
        buttons.Add(Btn("Hold updates…", (_, _) => new HoldWindow(_services, _row) { Owner = this }.ShowDialog()));
        Steps.Children.Add(Buttons(buttons.ToArray()));
    }

    private string? WhyNotNow()
    {
        // Reads the manifest from disk instead of trusting _app, falling back to the cached copy
        // if the read fails; unlike the branch check, it doesn't store the result.
        var live = SteamLibrary.ReadAppManifest(_app.ManifestPath, _app.LibraryPath) ?? _app;
        // If any bit of this mask is set in StateFlags, Steam is treated as busy with the app and
        // the step is blocked.
        if ((live.StateFlags & (SteamConstants.FlagUpdateRunning | SteamConstants.FlagDownloading | SteamConstants.FlagStaging | SteamConstants.FlagCommitting)) != 0)
        {
            return "Steam is updating this game right now. Let it finish or pause it first.";
        }

        // A process matches by the exe's file name without extension, so a process with that name
        // from any folder counts as the game running.
        var exe = Path.GetFileNameWithoutExtension(_game.Exe);
        if (Process.GetProcessesByName(exe).Length > 0)
        {
            return _app.Name + " is running. Close the game first.";
        }

        return null;
    }

    // ---------------------------------------------------------------------
    // UI
    // ---------------------------------------------------------------------
    private void Step(string title) => Steps.Children.Add(new TextBlock
    {
        Text = title,
        Style = Res<Style>("H2"),
        Margin = new Thickness(0, 22, 0, 8),
    });

    private void Para(string text, bool muted = false) => Steps.Children.Add(new TextBlock
    {
        Text = text,
        Style = Res<Style>(muted ? "MutedText" : "Body"),
        Margin = new Thickness(0, 0, 0, 6),
        FontSize = muted ? 13 : 14,
    });

    private Border Note(string text, string background) => new()
    {
        Background = Res<Brush>(background),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 8, 0, 6),
        Child = new TextBlock { Text = text, Style = Res<Style>("Body"), FontSize = 13 },
    };

    private TextBox CodeBox(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        FontFamily = Res<FontFamily>("MonoFont"),
        FontSize = 13,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        Margin = new Thickness(0, 4, 0, 8),
    };

    /// <summary>
    /// A null click lets the caller attach a handler later, as the copy button does. The right
    /// margin spaces buttons placed in one row.
    /// </summary>
    private Button Btn(string text, RoutedEventHandler? click = null, string? style = null)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        if (style != null)
        {
            b.Style = Res<Style>(style);
        }

        if (click != null)
        {
            b.Click += click;
        }

        return b;
    }

    /// <summary>
    /// Lays its arguments out left to right in one horizontal row, in the order given.
    /// </summary>
    private static StackPanel Buttons(params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var b in buttons)
        {
            row.Children.Add(b);
        }

        return row;
    }

    /// <summary>
    /// FindResource throws for a missing key and the cast throws for a wrong type, so every style,
    /// brush and font key used above must exist in the app's resources.
    /// </summary>
    private T Res<T>(string key) => (T)FindResource(key);
}
