/*
 * Immutable records that hold an offer's header, customer, investment, seller, priced lines,
 * totals and blocks, with every value set through the constructor.
 */
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// ValidUntil and PaymentTerms are its only nullable members.
/// </summary>
public sealed record PublicOffer(
    string Number,
    string Title,
    OfferType OfferType,
    string Currency,
    DateOnly IssueDate,
    DateOnly? ValidUntil,
    PartySnapshot Customer,
    InvestmentSnapshot Investment,
    PublicSeller Seller,
    string? PaymentTerms,
    IReadOnlyList<PublicOfferLine> Lines,
    PublicTotals Totals,
    IReadOnlyList<PublicBlock> Blocks);

/// <summary>
/// Tax ID, role, email and phone are optional.
/// </summary>
public sealed record PublicSeller(
    string CompanyName,
    string CompanyAddress,
    string? CompanyTaxId,
    string PersonName,
    string? PersonRole,
    string? Email,
    string? Phone);

/// <summary>
/// DiscountRate, Discount and Net are stored as given; nothing here computes one from another.
/// </summary>
public sealed record PublicOfferLine(
    int Position,
    ItemKind Kind,
    string Name,
    string? Description,
    decimal Quantity,
    string Unit,
    decimal UnitPriceNet,
    PriceType PriceType,
    decimal DiscountRate,
    decimal Discount,
    string? TaxLabel,
    decimal Net);
