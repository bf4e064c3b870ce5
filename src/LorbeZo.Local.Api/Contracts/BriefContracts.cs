/*
 * Immutable records holding a brief, offer references, availability, quantity basis and catalog
 * price changes; quantities, percentages and prices are carried as strings, while source kind,
 * format and billing basis reuse core enums.
 */
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Agreements defaults to null, so callers may leave it out.
/// </summary>
public sealed record BriefDto(
    string Needs,
    string Deadline,
    string Constraints,
    string Budget,
    string? Agreements = null);

public sealed record OfferReferenceDto(
    string Id,
    string Name,
    SourceKind Kind,
    SourceFormat Format,
    string FileName,
    long SizeBytes,
    int Versions,
    bool Excluded);

/// <summary>
/// ConfirmedOn is nullable, so a confirmed flag can exist without a date.
/// </summary>
public sealed record AvailabilityDto(bool Confirmed, DateOnly? ConfirmedOn);

public sealed record QuantityBasisDto(
    string RequestedQuantity,
    string RequestedUnit,
    string WastePercent,
    BillingBasis BillingBasis,
    PackagingDto? Packaging,
    string Packages,
    string SalesQuantity);

public sealed record CatalogPriceChangeDto(
    string SalePriceNet,
    DateOnly? PriceDate,
    string? PriceSource);
