/*
 * Immutable record bundling clients, catalog products, offer summaries and string-keyed PDF blobs,
 * stamped with generating device and time.
 */
namespace LorbeZo.Local.Core.Sync;

public sealed record MobileDownstreamSnapshotDto(
    string GeneratedByDeviceName,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<ClientSyncDto> Clients,
    IReadOnlyList<ProductSyncDto> Catalog,
    IReadOnlyList<MobileOfferSummaryDto> Offers,
    IReadOnlyDictionary<string, string> ExportedPdfBlobs);
