namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Lekka odpowiedz listy ofert: elementy listy, laczna liczba ofert
/// oraz LastChangedAt, czyli czas ostatniej zmiany.
/// </summary>
public sealed record OfferListResponse(
    IReadOnlyList<OfferListItemDto> Items,
    int Total,
    DateTime? LastChangedAt);
