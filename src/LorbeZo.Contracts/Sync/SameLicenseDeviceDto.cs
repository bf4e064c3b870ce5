namespace LorbeZo.Contracts.Sync;

/// <summary>
/// One other device holding an activation under the same license as the
/// caller.
/// </summary>
public sealed record SameLicenseDeviceDto(
    string ActivationId,
    string InstallationId,
    string DeviceName,
    DevicePlatform Platform,
    DevicePublicKeysDto PublicKeys,
    DateTime LastSeenAt);
