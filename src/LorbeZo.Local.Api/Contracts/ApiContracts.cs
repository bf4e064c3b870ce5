/*
 * Immutable request records for creating an offer and for changing an existing offer's title,
 * recipient or details. Each update record carries the offer version the caller expects and an
 * operation id alongside the new values.
 */
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

public sealed record NewClientInput(
    ClientKind Kind,
    string Name,
    string ContactPerson,
    string Email,
    string Phone,
    string InvestmentName,
    string InvestmentAddress);

/// <summary>
/// Client and investment fields are all nullable, so the record itself doesn't enforce choosing
/// existing ids versus new inputs.
/// </summary>
public sealed record CreateOfferRequest(
    OfferType OfferType,
    string Title,
    string? ClientId,
    string? InvestmentId,
    InvestmentInput? NewInvestment,
    NewClientInput? NewClient,
    string ContactPerson);

public sealed record UpdateOfferTitleRequest(OfferVersionDto Expected, string OperationId, string Title);

public sealed record UpdateOfferRecipientRequest(
    OfferVersionDto Expected,
    string OperationId,
    string? ClientId,
    string? InvestmentId);

public sealed record UpdateOfferDetailsRequest(
    OfferVersionDto Expected,
    string OperationId,
    OfferType OfferType,
    string Title,
    string ContactPerson,
    string InvestmentId,
    BriefDto Brief,
    string PaymentTerms,
    DateOnly? ValidUntil,
    AvailabilityDto Availability);
