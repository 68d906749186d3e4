/*
 * The licence as the app sees it: the free plan covers one protected game, Pro covers all of them.
 * Pro is the entitlement saved in settings after a valid check, so it holds across a restart
 * without a call; the store is asked again at most once a day, or when the user asks. A key this
 * PC activated before is recorded by its hash, so entering it again takes no further seat.
 */
using System.Security.Cryptography;
using System.Text;
using VersionLock.Core.Settings;

namespace VersionLock.Core.Licensing;

public sealed class LicenseService(SettingsStore settings, ILicenseVerifier verifier)
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(1);

    public ILicenseVerifier Verifier { get; } = verifier;

    public bool IsPro => settings.Current is { LicensePlan: not null, LicenseProductId: not null };

    public string PlanName => settings.Current.LicensePlan ?? "Free plan";

    /// <summary>Why the last check refused the stored key; null when it didn't.</summary>
    public string? Problem => settings.Current.LicenseProblem;

    /// <summary>Every protected game with Pro; on the free plan only the first one.</summary>
    public IReadOnlyList<string> ActiveProtectedIds()
    {
        var ids = settings.Current.ProtectedAppIds;
        return IsPro ? ids.ToList() : ids.Take(1).ToList();
    }

    public bool IsActive(string appId) => ActiveProtectedIds().Contains(appId);

    /// <summary>Pro, or the free plan's one place is empty or already this game's.</summary>
    public bool CanProtect(string appId)
    {
        var ids = settings.Current.ProtectedAppIds;
        return IsPro || ids.Count == 0 || ids[0] == appId;
    }

    /// <summary>
    /// A key this PC activated before is only validated; any other is activated under this PC's
    /// name. Only a valid answer changes the settings.
    /// </summary>
    public async Task<LicenseCheck> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var key = licenseKey.Trim();
        var hash = Hash(key);
        var result = settings.Current.ActivatedKeyHashes.Contains(hash)
            ? await Verifier.ValidateAsync(key, settings.Current.LicenseInstanceId ?? "", ct).ConfigureAwait(false)
            : await Verifier.ActivateAsync(key, Environment.MachineName, ct).ConfigureAwait(false);
        if (result.Outcome != LicenseOutcome.Valid) return result;

        settings.Update(s =>
        {
            s.LicenseKey = key;
            Entitle(s, result);
            s.LicenseInstanceId = result.InstanceId;
            if (!s.ActivatedKeyHashes.Contains(hash)) s.ActivatedKeyHashes.Add(hash);
        });
        return result;
    }

    /// <summary>
    /// Asks the store about the stored key: null when there is none, or, unless forced, while the
    /// last check is under a day old. Invalid drops Pro but keeps the key; a store that can't be
    /// reached or isn't set up leaves Pro as it was.
    /// </summary>
    public async Task<LicenseCheck?> RecheckAsync(bool force, CancellationToken ct = default)
    {
        var current = settings.Current;
        if (current.LicenseKey is not { } key) return null;
        if (!force && current.LicenseCheckedAt is { } last && DateTimeOffset.Now - last < RecheckInterval) return null;

        var result = await Verifier.ValidateAsync(key, current.LicenseInstanceId ?? "", ct).ConfigureAwait(false);
        settings.Update(s =>
        {
            s.LicenseCheckedAt = DateTimeOffset.Now;
            if (result.Outcome == LicenseOutcome.Valid)
            {
                Entitle(s, result);
            }
            else if (result.Outcome == LicenseOutcome.Invalid)
            {
                ClearEntitlement(s);
                s.LicenseProblem = result.Message;
            }
        });
        return result;
    }

    public Task<LicenseCheck?> CheckOnStartAsync(CancellationToken ct) => RecheckAsync(false, ct);

    /// <summary>Forgets the key on this PC. The hashes stay, so entering it again costs no seat.</summary>
    public async Task<LicenseCheck?> RemoveKeyAsync()
    {
        var current = settings.Current;
        if (current.LicenseKey is not { } key) return null;
        var result = await Verifier.DeactivateAsync(key, current.LicenseInstanceId ?? "").ConfigureAwait(false);
        settings.Update(s =>
        {
            s.LicenseKey = null;
            ClearEntitlement(s);
            s.LicenseProblem = null;
        });
        return result;
    }

    private static void Entitle(AppSettings s, LicenseCheck valid)
    {
        s.LicensePlan = valid.Plan;
        s.LicenseProductId = valid.ProductId;
        s.LicenseEmail = valid.Email;
        s.LicenseVerifiedAt = s.LicenseCheckedAt = DateTimeOffset.Now;
        s.LicenseProblem = null;
    }

    private static void ClearEntitlement(AppSettings s)
    {
        s.LicensePlan = null;
        s.LicenseProductId = null;
        s.LicenseEmail = null;
        s.LicenseInstanceId = null;
        s.LicenseVerifiedAt = null;
    }

    private static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
}
