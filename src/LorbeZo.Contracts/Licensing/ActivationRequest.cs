namespace LorbeZo.Contracts.Licensing;

/// <summary>Worker'a giden aktivasyon çağrısı.</summary>
public sealed record ActivationRequest(
    string Email,
    string LicenseKey,
    string AppVersion,
    string InstallationId,
    string? DeviceName = null,
    string? OsVersion = null);
