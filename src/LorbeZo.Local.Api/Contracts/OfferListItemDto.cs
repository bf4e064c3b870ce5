using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Lekki element listy ofert: sumy brutto/netto w walucie oferty oraz dane
/// inwestycji (jesli istnieje).
/// </summary>
public sealed record OfferListItemDto(
    string Id,
    string Number,
    string Title,
    OfferType OfferType,
    OfferStatus Status,
    bool Archived,
    string? ClientId,
    string CustomerName,
    string? InvestmentName,
    string? InvestmentAddress,
    string Currency,
    string? NetTotal,
    string? GrossTotal,
    DateOnly? ValidUntil,
    int Revision,
    DateTime UpdatedAt);
