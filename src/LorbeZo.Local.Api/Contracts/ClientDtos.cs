using LorbeZo.Local.Core.Clients;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Lightweight client row for lists, carrying only the number of investments.
/// </summary>
public sealed record ClientListItemDto(
    string Id,
    ClientKind Kind,
    string Name,
    string Address,
    int InvestmentCount,
    bool Archived);

/// <summary>Full client view for the detail page, including investments and offer history.</summary>
public sealed record ClientDto(
    string Id,
    ClientKind Kind,
    string Name,
    string ContactPerson,
    string TaxId,
    string Email,
    string Phone,
    string Address,
    string Notes,
    bool Archived,
    int Version,
    IReadOnlyList<InvestmentDto> Investments,
    IReadOnlyList<OfferListItemDto> Offers);

/// <summary>Create or optimistic-concurrency update payload for a client.</summary>
public sealed record ClientInput(
    ClientKind Kind,
    string Name,
    string ContactPerson,
    string TaxId,
    string Email,
    string Phone,
    string Address,
    string Notes,
    IReadOnlyList<InvestmentInput> Investments,
    int? Version);
