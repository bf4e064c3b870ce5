namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Renewal cevabı: süreli entitlement.
/// </summary>
public sealed record RenewalResponse(
    string Entitlement,
    DateTimeOffset OfflineValidUntil);
