/*
 * The store's verify endpoint as a test's own message handler: keys by product, each with the
 * purchase fields the store answers and a use count that counting calls raise.
 */
using System.Net;
using System.Text.Json;
using VersionLock.Core.Licensing;
using VersionLock.Core.Settings;

namespace VersionLock.Core.Tests;

/// <summary>
/// Answers every request made through its HttpClient by itself, so tests can count calls and switch
/// between sold keys, a fixed Override answer and a thrown HttpRequestException.
/// </summary>
internal sealed class FakeGumroad : HttpMessageHandler
{
    public static readonly LicenseProduct Yearly = new("vlpro-yearly-test", "Pro (yearly)");
    public static readonly LicenseProduct Once = new("vlpro-once-test", "Pro (one-time)");

    /// <summary>
    /// Maps a key to its product id and the purchase fields to echo back.
    /// </summary>
    public Dictionary<string, (string ProductId, Dictionary<string, object?> Purchase)> Keys { get; } = [];
    public Dictionary<string, int> Uses { get; } = [];
    public int Calls { get; private set; }
    /// <summary>When set, every call answers this status and body instead.</summary>
    public (HttpStatusCode Status, string Body)? Override { get; set; }
    public bool Offline { get; set; }

    public FakeGumroad Sell(string key, LicenseProduct product, params (string Name, object? Value)[] purchase)
    {
        // Selling a key again replaces its purchase and resets its use count to 0; returning this
        // allows chained calls.
        Keys[key] = (product.ProductId, purchase.ToDictionary(p => p.Name, p => p.Value));
        Uses[key] = 0;
        return this;
    }

    public LicenseService Service(SettingsStore settings, int maxActivations = 3) =>
        new(settings, Verifier(maxActivations));

    public GumroadLicenseVerifier Verifier(int maxActivations = 3, IReadOnlyList<LicenseProduct>? products = null) =>
        new(new HttpClient(this), products ?? [Yearly, Once], maxActivations, TimeProvider.System);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Calls++;
        if (Offline) throw new HttpRequestException("offline");
        if (Override is { } o) return new HttpResponseMessage(o.Status) { Content = new StringContent(o.Body) };

        // Reads the body as a form: pairs split on & and =, with + turned into a space before
        // unescaping.
        var form = (await request.Content!.ReadAsStringAsync(ct)).Split('&').Select(p => p.Split('='))
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
        var key = form["license_key"];
        // An unknown key and a product id mismatch both get the same 404 not-found answer.
        if (!Keys.TryGetValue(key, out var sale) || sale.ProductId != form["product_id"])
            return Json(HttpStatusCode.NotFound, new { success = false, message = "That license does not exist for the provided product." });
        // Only counting calls raise the count, and the reply carries the raised value, so a first
        // activation answers uses 1.
        if (form["increment_uses_count"] == "true") Uses[key]++;
        var purchase = new Dictionary<string, object?>(sale.Purchase) { ["email"] = "buyer@example.com" };
        // product_id is added only when Sell didn't set one, which lets a sale report a different
        // product.
        purchase.TryAdd("product_id", sale.ProductId);
        return Json(HttpStatusCode.OK, new { success = true, uses = Uses[key], purchase });
    }

    private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body)) };
}
