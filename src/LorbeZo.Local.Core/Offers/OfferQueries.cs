using LorbeZo.Contracts;

namespace LorbeZo.Local.Core.Offers;

/// <summary>Skrót oferty do listy — bez pozycji (<see cref="IOfferRepository.FindAsync"/> dla pełnego dokumentu).</summary>
public sealed record OfferSummary(
    string Id,
    string Number,
    string Title,
    OfferType OfferType,
    OfferStatus Status,
    bool Archived,
    string ClientId,
    string? CustomerName,
    string? InvestmentName,
    string? InvestmentAddress,
    string Currency,
    decimal NetTotal,
    decimal GrossTotal,
    DateOnly? ValidUntil,
    int Revision,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// This record only holds the filter values; it does no filtering itself.
/// </summary>
public sealed record OfferQuery
{
    /// <summary>Tekst: każde słowo musi wystąpić w numerze, tytule, nazwie klienta albo nazwie lub adresie inwestycji.</summary>
    public string? Text { get; init; }

    public OfferStatus? Status { get; init; }

    public OfferType? OfferType { get; init; }

    public string? ClientId { get; init; }

    public DateTime? ChangedSince { get; init; }

    /// <summary>
    /// It is false by default, so a query built without initializers does not ask for archived
    /// offers.
    /// </summary>
    public bool IncludeArchived { get; init; }
}
