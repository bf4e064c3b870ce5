/*
 * Immutable records carrying an offer, its internal cost lines, its file references and brand
 * settings for synchronization. OfferSyncDto nests lists of OfferCostSyncDto and OfferFileRefDto,
 * and BrandSyncDto reuses OfferFileRefDto for its assets. List properties default to empty arrays
 * when left unset.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sync;

public sealed record OfferSyncDto
{
    /// <summary>
    /// An object initializer that omits any required member (OfferId, Number, ContentHash,
    /// OfferMarkdown) is rejected at compile time.
    /// </summary>
    public required string OfferId { get; init; }

    public required string Number { get; init; }

    public string? Title { get; init; }

    public OfferType OfferType { get; init; }

    public OfferStatus Status { get; init; }

    public bool Archived { get; init; }

    public string? ClientId { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string CustomerName { get; init; } = "";

    public decimal NetTotal { get; init; }

    public decimal GrossTotal { get; init; }

    public int Revision { get; init; }

    public required string ContentHash { get; init; }

    public required string OfferMarkdown { get; init; }

    public IReadOnlyList<string> AncestorHashes { get; init; } = Array.Empty<string>();

    public DateTime CreatedAt { get; init; }

    public DateTime UpdatedAt { get; init; }

    public IReadOnlyList<OfferCostSyncDto> InternalCosts { get; init; } = Array.Empty<OfferCostSyncDto>();

    /// <summary>
    /// Metadane plików referencyjnych i PDF-ów, nie treść binarna.
    /// </summary>
    public IReadOnlyList<OfferFileRefDto> Files { get; init; } = Array.Empty<OfferFileRefDto>();
}

public sealed record OfferCostSyncDto(
    int Revision,
    string LineId,
    decimal UnitCost,
    string Source,
    DateTime CreatedAt);

/// <summary>
/// Positional record, so equality compares all four values.
/// </summary>
public sealed record OfferFileRefDto(
    string RelativePath,
    string Sha256,
    bool IsSourceReference,
    bool IsExportedPdf);

public sealed record BrandSyncDto(
    string BrandJson,
    IReadOnlyList<OfferFileRefDto> Assets);
