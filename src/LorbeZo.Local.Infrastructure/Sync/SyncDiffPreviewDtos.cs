namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Podgląd (preview) paczki przed zatwierdzeniem: listuje różnice per moduł + flaga brandu.
/// Bez audytu, bez zapisu, bez decyzji.
/// </summary>
public sealed record SyncDiffPreviewDto(
    string EnvelopeId,
    Guid PairingId,
    string SenderDeviceName,
    DateTimeOffset CreatedAt,
    IReadOnlyList<SyncProductDiffDto> Products,
    IReadOnlyList<SyncClientDiffDto> Clients,
    IReadOnlyList<SyncOfferDiffDto> Offers,
    IReadOnlyList<SyncMobileDraftDiffDto> MobileFieldDrafts,
    bool HasBrandUpdate);

/// <summary>
/// Selekcja per moduł przy Apply — pozwala operatorowi zaaplikować tylko część zmian (np. produkty, ale oferty niech poczekają).
/// </summary>
public sealed record SyncApplySelectionDto(
    IReadOnlyList<string>? SelectedProductIds = null,
    IReadOnlyList<string>? SelectedClientIds = null,
    IReadOnlyList<string>? SelectedOfferIds = null,
    bool ApplyBrand = true,
    bool ApplyMobileDrafts = true);

/// <summary>Wynik Apply per moduł.</summary>
public sealed record SyncPackageSummaryDto(
    int ProductsCreated,
    int ProductsUpdated,
    int ClientsCreated,
    int ClientsUpdated,
    int OffersCreated,
    int OffersUpdated,
    int MobileDraftsCreated,
    bool BrandUpdated);
