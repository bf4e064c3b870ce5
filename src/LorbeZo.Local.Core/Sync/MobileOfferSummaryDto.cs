using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sync;

/// <summary>
/// Sync DTO describing one offer row in the mobile list view.
/// </summary>
public sealed record MobileOfferSummaryDto(
    string OfferId,
    string Number,
    string Title,
    OfferType OfferType,
    OfferStatus Status,
    string ClientId,
    string CustomerName,
    string InvestmentName,
    decimal NetTotal,
    decimal GrossTotal,
    string Currency,
    DateOnly? ValidUntil,
    DateTime UpdatedAt,
    string LatestPdfBlobSha256);
