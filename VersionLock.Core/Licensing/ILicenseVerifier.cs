/*
 * Declares what a license store must offer: activating a key under a device name, validating or
 * deactivating it by instance id, each returning a LicenseCheck, and the outcomes a check can
 * have.
 */
namespace VersionLock.Core.Licensing;

/// <summary>A store that can activate, check and release a license key for one machine.</summary>
public interface ILicenseVerifier
{
    string StoreName { get; }
    bool CanFreeActivation { get; }
    Task<LicenseCheck> ActivateAsync(string licenseKey, string deviceName, CancellationToken ct = default);
    Task<LicenseCheck> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct = default);
    Task<LicenseCheck> DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct = default);
}

public enum LicenseOutcome { Valid, Invalid, Unreachable, NotConfigured }
