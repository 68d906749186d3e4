/*
 * Exercises licensing from the settings file through LicenseService to GumroadLicenseVerifier,
 * with FakeGumroad answering the store's verify calls. It covers the free plan's one active game,
 * an activation that survives a new SettingsStore on the same folder, a repeat activation that
 * takes no extra seat, and rechecks that drop Pro on a refund but keep it when the store can't be
 * reached. It also covers the verifier's verdict for each kind of purchase, store errors, the
 * activation limit, LicenseConfig's product list and a settings file that can't be parsed.
 */
using System.Net;
using VersionLock.Core.Licensing;
using VersionLock.Core.Settings;

namespace VersionLock.Core.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vl-license-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// KEY-1 is sold as the yearly product for every test.
    /// </summary>
    private readonly FakeGumroad _store = new FakeGumroad().Sell("KEY-1", FakeGumroad.Yearly);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task TheFreePlanCoversOneGameAndAnActivatedKeyCoversAllAcrossARestart()
    {
        var settings = new SettingsStore(_dir);
        var license = _store.Service(settings);
        settings.Update(s => s.ProtectedAppIds.AddRange(["10", "20"]));

        Assert.False(license.IsPro);
        // On the free plan only the first protected id is active, and no further game can be
        // protected.
        Assert.Equal(["10"], license.ActiveProtectedIds());
        Assert.True(license.IsActive("10"));
        Assert.False(license.IsActive("20"));
        Assert.True(license.CanProtect("10"));
        Assert.False(license.CanProtect("30"));

        // Surrounding spaces are trimmed; otherwise the fake store wouldn't find KEY-1.
        var result = await license.ActivateAsync("  KEY-1 ");
        Assert.Equal(LicenseOutcome.Valid, result.Outcome);
        Assert.Equal(1, _store.Uses["KEY-1"]);

        // A new SettingsStore on the same folder reads back the saved key and check time.
        var restarted = _store.Service(new SettingsStore(_dir));
        Assert.True(restarted.IsPro);
        Assert.Equal("Pro (yearly)", restarted.PlanName);
        Assert.Equal(["10", "20"], restarted.ActiveProtectedIds());
        Assert.True(restarted.CanProtect("30"));
        // Checked just now: a recheck without force makes no call.
        var calls = _store.Calls;
        // Null means no check was made.
        Assert.Null(await restarted.CheckOnStartAsync(CancellationToken.None));
        Assert.Equal(calls, _store.Calls);
    }

    [Fact]
    public async Task TheSameKeyAgainTakesNoSeatAndAnInvalidKeyChangesNothing()
    {
        var settings = new SettingsStore(_dir);
        var license = _store.Service(settings);
        Assert.Equal(LicenseOutcome.Invalid, (await license.ActivateAsync("NOPE")).Outcome);
        // A refused key is never saved.
        Assert.Null(settings.Current.LicenseKey);

        await license.ActivateAsync("KEY-1");
        // Removing the key drops Pro and clears the saved key.
        await license.RemoveKeyAsync();
        Assert.False(license.IsPro);
        Assert.Null(settings.Current.LicenseKey);

        Assert.Equal(LicenseOutcome.Valid, (await license.ActivateAsync("KEY-1")).Outcome);
        // The count is still 1, so the second activation didn't ask the store to count a use.
        Assert.Equal(1, _store.Uses["KEY-1"]);
        Assert.True(license.IsPro);
    }

    [Fact]
    public async Task ARecheckThatFindsTheKeyRefundedRevokesProAndAnUnreachableStoreKeepsIt()
    {
        var settings = new SettingsStore(_dir);
        var license = _store.Service(settings);
        await license.ActivateAsync("KEY-1");

        _store.Offline = true;
        // RecheckAsync(true) forces a call; the offline store gives Unreachable, and Pro stays.
        Assert.Equal(LicenseOutcome.Unreachable, (await license.RecheckAsync(true))!.Outcome);
        Assert.True(license.IsPro);

        _store.Offline = false;
        // Selling the key again replaces its purchase with a refunded one.
        _store.Sell("KEY-1", FakeGumroad.Yearly, ("refunded", true));
        // Backdating the last check by two days makes CheckOnStartAsync call the store.
        settings.Update(s => s.LicenseCheckedAt = DateTimeOffset.Now.AddDays(-2));
        var result = await license.CheckOnStartAsync(CancellationToken.None);

        Assert.Equal(LicenseOutcome.Invalid, result!.Outcome);
        Assert.False(license.IsPro);
        Assert.Equal(result.Message, license.Problem);
        // The refused key stays saved, and its message is kept in Problem until the key is
        // removed.
        Assert.Equal("KEY-1", settings.Current.LicenseKey);

        Assert.NotNull(await license.RemoveKeyAsync());
        Assert.Null(license.Problem);
        // Removing or rechecking with no saved key returns null.
        Assert.Null(await license.RemoveKeyAsync());
        Assert.Null(await license.RecheckAsync(true));
    }

    [Fact]
    public async Task TheVerifierJudgesEachKindOfPurchase()
    {
        // Round-trip timestamps one day back and thirty days ahead, for ended and still-running
        // subscriptions.
        var past = DateTimeOffset.UtcNow.AddDays(-1).ToString("o");
        var future = DateTimeOffset.UtcNow.AddDays(30).ToString("o");
        // One sale per verdict; OTHER's purchase reports a product id other than the one the
        // request asked for.
        _store.Sell("OFF", FakeGumroad.Yearly)
            .Sell("ONCE", FakeGumroad.Once)
            .Sell("REFUND", FakeGumroad.Once, ("refunded", true))
            .Sell("DISPUTE", FakeGumroad.Once, ("disputed", true))
            .Sell("WON", FakeGumroad.Once, ("disputed", true), ("dispute_won", true))
            .Sell("ENDED", FakeGumroad.Yearly, ("subscription_ended_at", past))
            .Sell("ENDING", FakeGumroad.Yearly, ("subscription_cancelled_at", future))
            .Sell("UNPAID", FakeGumroad.Yearly, ("subscription_failed_at", past))
            .Sell("OTHER", FakeGumroad.Yearly, ("product_id", "someone-elses"));
        // OFF is removed again, so the store answers not found.
        _store.Keys.Remove("OFF");
        var verifier = _store.Verifier();

        async Task<LicenseCheck> Check(string key) => await verifier.ValidateAsync(key, "");
        async Task<string> Refused(string key)
        {
            var result = await Check(key);
            Assert.Equal(LicenseOutcome.Invalid, result.Outcome);
            return result.Message;
        }

        Assert.Contains("wasn't found", await Refused("OFF"));
        var once = await Check("ONCE");
        Assert.Equal(("Pro (one-time)", "vlpro-once-test", "buyer@example.com"), (once.Plan, once.ProductId, once.Email));
        Assert.Contains("refunded", await Refused("REFUND"));
        Assert.Contains("disputed", await Refused("DISPUTE"));
        // A dispute the seller won is accepted.
        Assert.Equal(LicenseOutcome.Valid, (await Check("WON")).Outcome);
        Assert.Contains("has ended", await Refused("ENDED"));
        // A cancellation dated in the future still leaves the key valid.
        Assert.Equal(LicenseOutcome.Valid, (await Check("ENDING")).Outcome);
        Assert.Contains("couldn't renew", await Refused("UNPAID"));
        Assert.Contains("different product", await Refused("OTHER"));
    }

    [Fact]
    public async Task ATurnedOffKeyKeepsItsMessage()
    {
        // The store's disabled-key answer is turned into the app's own message.
        _store.Override = (HttpStatusCode.NotFound, """{"success":false,"message":"This license key has been disabled."}""");
        var result = await _store.Verifier().ValidateAsync("KEY-1", "");
        Assert.Equal((LicenseOutcome.Invalid, "This key was turned off, so it no longer unlocks Pro."), (result.Outcome, result.Message));
    }

    [Fact]
    public async Task ActivationStopsAtTheLimit()
    {
        var verifier = _store.Verifier(maxActivations: 2);
        Assert.Equal(LicenseOutcome.Valid, (await verifier.ActivateAsync("KEY-1", "pc1")).Outcome);
        Assert.Equal(LicenseOutcome.Valid, (await verifier.ActivateAsync("KEY-1", "pc2")).Outcome);
        // With a limit of 2 the third activation is refused, and the count staying at 2 shows it
        // took no seat.
        var third = await verifier.ActivateAsync("KEY-1", "pc3");
        Assert.Equal(LicenseOutcome.Invalid, third.Outcome);
        Assert.Contains("limit", third.Message);
        Assert.Equal(2, _store.Uses["KEY-1"]);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.TooManyRequests, "{}")]
    [InlineData(HttpStatusCode.OK, "<html>not json</html>")]
    [InlineData(HttpStatusCode.OK, """{"success":true}""")]
    public async Task ServerErrorsAndUnreadableAnswersAreUnreachable(HttpStatusCode status, string body)
    {
        // A server error, rate limiting, a body that isn't JSON and a success with no purchase
        // data all count as Unreachable rather than Invalid.
        _store.Override = (status, body);
        Assert.Equal(LicenseOutcome.Unreachable, (await _store.Verifier().ValidateAsync("KEY-1", "")).Outcome);
    }

    [Fact]
    public async Task PlaceholderProductsAnswerNotConfiguredWithoutACall()
    {
        // With LicenseConfig's product list the verifier answers NotConfigured without calling the
        // store, and OnSale is false.
        var verifier = _store.Verifier(products: LicenseConfig.GumroadProducts);
        Assert.Equal(LicenseOutcome.NotConfigured, (await verifier.ActivateAsync("KEY-1", "pc")).Outcome);
        Assert.Equal(0, _store.Calls);
        Assert.False(LicenseConfig.OnSale);
    }

    [Fact]
    public void ADamagedSettingsFileIsSetAsideAndDefaultsAreUsed()
    {
        Directory.CreateDirectory(_dir);
        // Truncated JSON: the store moves it aside as settings.json.damaged and starts from
        // default settings.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ \"ProtectedAppIds\": [ ");

        var settings = new SettingsStore(_dir);

        Assert.Empty(settings.Current.ProtectedAppIds);
        Assert.Equal("{ \"ProtectedAppIds\": [ ", File.ReadAllText(Path.Combine(_dir, "settings.json.damaged")));
    }
}
