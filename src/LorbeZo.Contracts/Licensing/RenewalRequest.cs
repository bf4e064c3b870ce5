namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Uygulamanın entitlement yenileme talebi.
/// </summary>
public sealed record RenewalRequest(
    string ActivationId,
    string DeviceCredential,
    string AppVersion,
    string InstallationId);
