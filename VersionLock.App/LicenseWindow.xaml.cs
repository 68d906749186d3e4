/*
 * Shows the license state and lets the user buy, activate, recheck or remove a key. Each handler
 * awaits one call on the shared license service, shows its result, then calls Update so the text
 * and visible rows match the new state. The constructor sets the price text once from the sale
 * flag. Update re-reads the license and settings on every call, so it must run after anything that
 * changes them. Activate and Check now are disabled while their call is pending, so a second click
 * cannot start an overlapping one.
 */
using System;
using System.Windows;
using VersionLock.Core.Licensing;

namespace VersionLock.App;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Shared services holding the license, settings and log. Every handler reads and changes
    /// license state through this object.
    /// </summary>
    private readonly AppServices _services;

    public LicenseWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;

        if (LicenseConfig.OnSale)
        {
            PriceLine.Text = "Pro is $12 a year, or $29 once.";
        }
        else
        {
            PriceLine.Text = "Pro isn't on sale yet. It will be $12 a year, or $29 once. " +
                             "Leave your email on our site and we'll tell you when it opens.";
            BuyButton.Content = "Tell me when it opens";
        }

        // Runs after the price text is set so the window opens already showing the current plan
        // and the right rows.
        Update();
    }

    /// <summary>
    /// Rebuilds all plan-dependent text and visibility from the current license and settings. Pro
    /// hides the buy box and key entry. The free plan shows the buy box and shows the key row only
    /// when sales are open or a key is stored. The problem line and manage row are set apart from
    /// the plan.
    /// </summary>
    private void Update()
    {
        var license = _services.License;
        var settings = _services.Settings.Current;

        if (license.IsPro)
        {
            // Optional parts are appended only when present: the email as ", bought by …", and the
            // last verification time converted to local time in month, day, year form.
            PlanLine.Text = $"Pro is active: {license.PlanName}" +
                            (settings.LicenseEmail is not null ? $", bought by {settings.LicenseEmail}" : "") +
                            (settings.LicenseVerifiedAt is DateTimeOffset verified ? $". Last confirmed {verified.ToLocalTime():MMM d, yyyy}." : ".");
            BuyBox.Visibility = Visibility.Collapsed;
            KeyLabel.Visibility = Visibility.Collapsed;
            KeyRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            PlanLine.Text = "You're on the free plan.";
            BuyBox.Visibility = Visibility.Visible;

            // Only show the key box when there is somewhere to buy a key (on sale) or one is already set.
            var showKeyBox = LicenseConfig.OnSale || settings.LicenseKey is not null;
            KeyLabel.Visibility = showKeyBox ? Visibility.Visible : Visibility.Collapsed;
            KeyRow.Visibility = showKeyBox ? Visibility.Visible : Visibility.Collapsed;
        }

        ProblemLine.Text = license.Problem;
        ProblemLine.Visibility = license.Problem is not null ? Visibility.Visible : Visibility.Collapsed;

        // "Check now" only applies once a key has been entered on this PC.
        ManageRow.Visibility = settings.LicenseKey is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowResult(LicenseCheck result)
    {
        ResultText.Text = result.Message;
        // A Valid outcome picks the Ok brush and every other outcome picks Warn. FindResource
        // throws if the chosen key cannot be found.
        ResultText.Foreground = (System.Windows.Media.Brush)FindResource(result.Outcome == LicenseOutcome.Valid ? "Ok" : "Warn");
        ResultText.Visibility = Visibility.Visible;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        try
        {
            // The key text is passed exactly as typed, with no trimming or empty check here.
            var result = await _services.License.ActivateAsync(KeyBox.Text);
            if (result.Outcome == LicenseOutcome.Valid)
            {
                _services.Log.Write("Pro activated: " + result.Plan);
            }
            ShowResult(result);
            // Update runs after the result is shown, so a successful activation at once hides the
            // key row and buy box.
            Update();
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        try
        {
            // A null result shows no message, but Update still runs to reflect any state the
            // recheck changed.
            var result = await _services.License.RecheckAsync(true);
            if (result is not null)
            {
                ShowResult(result);
            }
            Update();
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        // The wording depends on whether the verifier can free this PC's activation, so the prompt
        // says whether removing the key gives an activation back.
        var sure = _services.License.Verifier.CanFreeActivation
            ? "Remove the license key from this PC? That frees this PC's activation so you can use the key on another one. " +
              "You can enter it again any time."
            : "Remove the license key from this PC? You can enter it here again any time without using another activation. " +
              "A new PC does use one, and each key allows 3. If you run out, email support@versionlock.example.";

        // Anything but OK, including closing the dialog, returns before the key is touched.
        if (System.Windows.MessageBox.Show(this, sure, "Version Lock", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        var result = await _services.License.RemoveKeyAsync();

        // Removal is always logged. The store's message is added only for a non-null result whose
        // outcome isn't Valid.
        _services.Log.Write("License key removed" + (result is { Outcome: not LicenseOutcome.Valid } ? " (store said: " + result.Message + ")" : ""));
        // Any earlier result is hidden first. Only an Unreachable outcome shows it again, with the
        // message replaced and the outcome kept.
        ResultText.Visibility = Visibility.Collapsed;

        if (result is { Outcome: LicenseOutcome.Unreachable })
        {
            ShowResult(result with { Message = "Key removed from this PC. The store couldn't be reached, so this PC may still count as one of the key's activations. If you hit the limit, contact support." });
        }

        Update();
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        // Before launch there is nothing to buy yet, so this takes the visitor to the waitlist on the
        // website instead, where they can leave an email. After launch it opens the product page.
        AppServices.Open(LicenseConfig.OnSale ? "https://versionlock.example/steam-game-downgrader" : "https://versionlock.example/steam-game-downgrader#waitlist");
    }
}
