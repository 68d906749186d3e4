/*
 * Checks Pro licence keys against Gumroad's verify endpoint, trying each configured product in
 * turn because a key belongs to exactly one of them. FindAsync loops over the products through
 * VerifyAsync, which posts the key, reads the JSON answer and turns it into a LicenseCheck plus
 * the key's use count. A product that doesn't know the key is marked so the loop moves on.
 * Activation first looks the key up without counting, refuses it once its uses reach the limit,
 * and only then asks again with counting on. Validation is a non-counting lookup, and deactivation
 * makes no call at all.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace VersionLock.Core.Licensing;

/// <summary>
/// Pro paid through Gumroad. One product per buying option — a monthly key never unlocks the
/// yearly one and the other way round — so every check is asked of each of Version Lock Pro's
/// products until one of them knows the key.
///
/// The endpoint takes a form post and needs no API secret, so there's nothing here to keep
/// hidden.
/// </summary>
public sealed class GumroadLicenseVerifier : ILicenseVerifier
{
    public const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";

    private readonly HttpClient _http;
    private readonly IReadOnlyList<LicenseProduct> _products;
    /// <summary>
    /// Limit on the use count the store reports for a key; the short constructor sets it to 3.
    /// </summary>
    private readonly int _maxActivations;
    /// <summary>
    /// Clock used to judge membership end dates, so a caller can pass its own time.
    /// </summary>
    private readonly TimeProvider _clock;

    public GumroadLicenseVerifier(HttpClient http, IReadOnlyList<LicenseProduct> products, int maxActivations, TimeProvider clock)
    {
        _http = http;
        _products = products;
        _maxActivations = maxActivations;
        _clock = clock;
    }

    public GumroadLicenseVerifier(HttpClient http)
        : this(http, LicenseConfig.GumroadProducts, 3, TimeProvider.System)
    {
    }

    public string StoreName => "Gumroad";

    /// <summary>No Gumroad call can hand a seat back.</summary>
    public bool CanFreeActivation => false;

    /// <summary>
    /// Products whose id is still a placeholder are skipped. If none remain, every check reports
    /// NotConfigured.
    /// </summary>
    private IEnumerable<LicenseProduct> Configured => _products.Where(p => !LicenseConfig.IsPlaceholder(p.ProductId));

    public async Task<LicenseCheck> ActivateAsync(string licenseKey, string deviceName, CancellationToken ct = default)
    {
        var found = await FindAsync(licenseKey, ct).ConfigureAwait(false);
        // Anything but a valid answer, including unreachable or not configured, is returned as it
        // is.
        if (found.Check.Outcome != LicenseOutcome.Valid || found.Product is null) return found.Check;

        // Gumroad has no way to hand a seat back, so the uses count is the only limit on how
        // many PCs one key opens.
        if (found.Uses >= _maxActivations)
            return new LicenseCheck(LicenseOutcome.Invalid,
                $"This key has already been activated {_maxActivations} times, which is its limit. Email support@versionlock.example and we'll free one up.");

        // The key is sent a second time with counting on, and the result of this call is what gets
        // returned. It can still fail, for example if the server is unreachable by then.
        return (await VerifyAsync(found.Product, licenseKey.Trim(), count: true, ct).ConfigureAwait(false)).Check;
    }

    /// <summary>
    /// Same non-counting lookup as the first step of activation, so a routine check never uses up a
    /// seat.
    /// </summary>
    public async Task<LicenseCheck> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct = default)
        => (await FindAsync(licenseKey, ct).ConfigureAwait(false)).Check;

    /// <summary>A stored key is simply forgotten on this PC. There is no Gumroad call for handing a seat back.</summary>
    public Task<LicenseCheck> DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct = default)
        => Task.FromResult(new LicenseCheck(LicenseOutcome.Valid, "The key is removed from this PC.", null, null, null, null));

    /// <summary>
    /// Which of Version Lock Pro's products, if any, the key was bought under. A refused answer is
    /// remembered and returned only when no product knows the key, so "wrong key" still tells the
    /// buyer what was refused rather than swallowing it.
    /// </summary>
    private async Task<Answer> FindAsync(string licenseKey, CancellationToken ct)
    {
        // Surrounding whitespace from pasting is dropped, and a key that is only whitespace counts
        // as empty.
        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
            return new Answer(new LicenseCheck(LicenseOutcome.Invalid, "Enter your license key."), 0, null);
        if (!Configured.Any())
            return new Answer(new LicenseCheck(LicenseOutcome.NotConfigured,
                "Pro licenses aren't on sale yet, so there's nothing to check this key against."), 0, null);

        // The first refusal that carries its own message, such as a turned-off key, is kept; blank
        // refusals only mean that this product doesn't know the key.
        Answer? refused = null;
        foreach (var product in Configured)
        {
            var answer = await VerifyAsync(product, licenseKey, count: false, ct).ConfigureAwait(false);
            // Any answer not marked NotThisProduct ends the loop, including unreachable,
            // unreadable and wrong-product answers, so later products aren't tried.
            if (!answer.NotThisProduct) return answer;
            if (answer.Check.Message.Length > 0) refused ??= answer;
        }
        return refused ?? new Answer(new LicenseCheck(LicenseOutcome.Invalid,
            "That license key wasn't found. Check it against your receipt."), 0, null);
    }

    private async Task<Answer> VerifyAsync(LicenseProduct product, string licenseKey, bool count, CancellationToken ct)
    {
        HttpResponseMessage response;
        string content;
        // Network failures and timeouts become Unreachable. A cancellation the caller asked for is
        // excluded by the filter and propagates.
        try
        {
            // Only an activation counts a use; every other check reports without counting.
            var form = new Dictionary<string, string>
            {
                ["product_id"] = product.ProductId,
                ["license_key"] = licenseKey,
                ["increment_uses_count"] = count ? "true" : "false",
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, VerifyUrl) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return new Answer(new LicenseCheck(LicenseOutcome.Unreachable,
                "Couldn't reach the license server. Check your internet connection."), 0, null);
        }

        using (response)
        {
            // Server errors and rate limiting mean the key couldn't be judged, so they give
            // Unreachable rather than Invalid. Other 4xx statuses fall through to reading the
            // body.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                return new Answer(new LicenseCheck(LicenseOutcome.Unreachable,
                    $"The license server couldn't check the key right now ({(int)response.StatusCode}). Try again soon."), 0, null);

            JsonDocument doc;
            try { doc = JsonDocument.Parse(content); }
            catch (JsonException)
            {
                return new Answer(new LicenseCheck(LicenseOutcome.Unreachable,
                    "The license server sent an answer Version Lock couldn't read. Try again soon."), 0, null);
            }
            // Takes ownership of the parsed document so it is disposed when the block ends, on
            // every return path below.
            using var parsed = doc;

            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new Answer(new LicenseCheck(LicenseOutcome.Unreachable,
                    "The license server sent an answer Version Lock couldn't read. Try again soon."), 0, null);

            // A non-success status, or a success field that isn't JSON true, counts as this
            // product not knowing the key. Only a message mentioning "disabled" gets user-facing
            // text, which lets FindAsync keep it; every other refusal has an empty message and is
            // dropped.
            if (!response.IsSuccessStatusCode || !IsTrue(root, "success"))
            {
                var message = Text(root, "message") ?? "";
                var refound = message.Contains("disabled", StringComparison.OrdinalIgnoreCase);
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    refound ? "This key was turned off, so it no longer unlocks Pro." : ""), 0, null, NotThisProduct: true);
            }

            // A default JsonElement has kind Undefined, so a missing or non-object purchase fails
            // the next check.
            var purchase = root.TryGetProperty("purchase", out var purchaseElement) && purchaseElement.ValueKind == JsonValueKind.Object
                ? purchaseElement : default;
            if (purchase.ValueKind != JsonValueKind.Object)
                return new Answer(new LicenseCheck(LicenseOutcome.Unreachable,
                    "The license server sent an answer Version Lock couldn't read. Try again soon."), 0, null);

            // The purchase has to be for Version Lock Pro itself.
            var actualProductId = Text(purchase, "product_id");
            // A missing product_id is accepted. A different one gives an Invalid answer that is
            // not marked NotThisProduct, so it stops the product loop.
            if (actualProductId is not null && actualProductId != product.ProductId)
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    "That key is for a different product, not Version Lock Pro."));

            if (IsTrue(purchase, "refunded"))
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    "This purchase was refunded, so the key no longer unlocks Pro."));
            // A dispute only blocks the key while it isn't won; a chargeback always blocks it.
            if (IsTrue(purchase, "chargebacked") || (IsTrue(purchase, "disputed") && !IsTrue(purchase, "dispute_won")))
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    "The payment for this key was disputed, so it no longer unlocks Pro."));

            // Membership products expire instead of being refunded. A failed renewal, a cancelled
            // subscription and a finished term all stop the key; each is marked by a date that
            // counts once it has passed.
            var now = _clock.GetUtcNow();
            // A failed-renewal or ended date that can't be read counts as stopped. An unreadable
            // cancellation date does not, so only a readable cancellation date that has passed
            // ends the key.
            if (Stopped(purchase, "subscription_failed_at", now, unreadableMeansStopped: true))
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    "Gumroad couldn't renew this membership, so Pro is paused. Update your card from your Gumroad receipt, then check again."));
            if (Stopped(purchase, "subscription_ended_at", now, unreadableMeansStopped: true)
                || Stopped(purchase, "subscription_cancelled_at", now, unreadableMeansStopped: false))
                return new Answer(new LicenseCheck(LicenseOutcome.Invalid,
                    "This membership has ended, so the key no longer unlocks Pro."));

            // Uses default to 0 when the field is missing or isn't an Int32, which passes the
            // activation limit.
            var uses = root.TryGetProperty("uses", out var usesElement) && usesElement.ValueKind == JsonValueKind.Number && usesElement.TryGetInt32(out var u) ? u : 0;
            return new Answer(new LicenseCheck(LicenseOutcome.Valid, $"{product.Plan} is active.",
                product.ProductId, product.Plan, Text(purchase, "email"), null), uses, product);
        }
    }

    /// <summary>Is this way of ending the membership in force right now?</summary>
    private static bool Stopped(JsonElement purchase, string name, DateTimeOffset now, bool unreadableMeansStopped)
    {
        // Absent or null means this kind of ending never happened. A date string with no offset is
        // read as UTC, and a date equal to now already counts. Any other value, such as a number
        // or text that won't parse, gives the caller's fallback.
        if (!purchase.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return false;
        if (element.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(element.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var when))
            return when <= now;
        return unreadableMeansStopped;
    }

    /// <summary>
    /// Only a JSON true counts, so the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool IsTrue(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.True;

    private static string? Text(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// Carries the check plus what only VerifyAsync knows: the use count and matched product that
    /// activation needs, and whether FindAsync should try the next product.
    /// </summary>
    private sealed record Answer(LicenseCheck Check, int Uses = 0, LicenseProduct? Product = null, bool NotThisProduct = false);
}
