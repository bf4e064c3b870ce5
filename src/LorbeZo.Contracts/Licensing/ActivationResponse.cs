namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Worker'ın aktivasyon cevabı: aktivasyon kimliği, cihaz credential'ı,
/// entitlement ve offline geçerlilik sonu.
/// </summary>
public sealed record ActivationResponse(
    string ActivationId,
    string DeviceCredential,
    string Entitlement,
    DateTimeOffset OfflineValidUntil);
