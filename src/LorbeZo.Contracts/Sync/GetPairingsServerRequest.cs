namespace LorbeZo.Contracts.Sync;

/// <summary>
/// Request sent by a device to read its pairings overview. The caller
/// identifies itself with ActivationId + DeviceCredential.
/// </summary>
public sealed record GetPairingsServerRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId);
