/*
 * What a licence check answers, the products a key can be bought under, and the products on sale.
 */
namespace VersionLock.Core.Licensing;

public sealed record LicenseCheck(LicenseOutcome Outcome, string Message, string? ProductId = null,
    string? Plan = null, string? Email = null, string? InstanceId = null);

/// <summary>One buying option of Pro in the store.</summary>
public sealed record LicenseProduct(string ProductId, string Plan);

public static class LicenseConfig
{
    private const string PlaceholderPrefix = "PLACEHOLDER-";

    /// <summary>
    /// Pro's two buying options, yearly and once. Their ids are placeholders until the products
    /// exist in the store, and until then every check answers NotConfigured.
    /// </summary>
    public static IReadOnlyList<LicenseProduct> GumroadProducts { get; } =
    [
        new(PlaceholderPrefix + "pro-yearly", "Pro (yearly)"),
        new(PlaceholderPrefix + "pro-once", "Pro (one-time)"),
    ];

    public static bool IsPlaceholder(string productId) =>
        string.IsNullOrWhiteSpace(productId) || productId.StartsWith(PlaceholderPrefix, StringComparison.Ordinal);

    /// <summary>True once any product has a real id.</summary>
    public static bool OnSale => GumroadProducts.Any(p => !IsPlaceholder(p.ProductId));
}
