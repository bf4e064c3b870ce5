namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Cihazın aktivasyonunu bırakma isteği.
/// </summary>
public sealed record ReleaseRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId);
