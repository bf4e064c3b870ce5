/*
 * Immutable positional records that carry one offer's full detail: its customer, investment,
 * seller, lines, groups, totals and content blocks. The offer's template information sits in a
 * separate record held by the Template property.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Record equality compares each property. The list properties use their runtime type's Equals,
/// which for List&lt;T&gt; means reference equality.
/// </summary>
public sealed record OfferDetailDto(
    string Id,
    string Number,
    string Title,
    OfferType OfferType,
    OfferStatus Status,
    bool Archived,
    string Currency,
    DateOnly? ValidUntil,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    OfferVersionDto Version,
    string? ClientId,
    string? InvestmentId,
    PartyDto Customer,
    InvestmentSnapshotDto Investment,
    SellerDto Seller,
    BriefDto Brief,
    IReadOnlyList<OfferReferenceDto> References,
    string PaymentTerms,
    AvailabilityDto Availability,
    IReadOnlyList<OfferLineDto> Lines,
    IReadOnlyList<OfferGroupDto> Groups,
    TotalsDto Totals,
    ProfitabilityDto Profitability,
    IReadOnlyList<OfferBlockDto> Blocks,
    int RevisionCount,
    OfferTemplateInfoDto Template,
    DateTime? SentAt,
    string? Folder);

/// <summary>
/// None of its members is declared nullable, unlike ClientId or Folder on the offer.
/// </summary>
public sealed record OfferTemplateInfoDto(
    string Id,
    string Name,
    int BrandVersion,
    bool Frozen);
