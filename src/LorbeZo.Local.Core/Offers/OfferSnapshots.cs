using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Name defaults to an empty string rather than null, so callers can read it without a null check;
/// every other field stays null until set.
/// </summary>
public sealed record PartySnapshot
{
    public string Name { get; init; } = "";
    public string? ContactPerson { get; init; }
    public string? TaxId { get; init; }
    public string? Address { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
}

public sealed record InvestmentSnapshot
{
    public string Name { get; init; } = "";
    public string? Address { get; init; }
}

public sealed record SellerSnapshot
{
    public string CompanyName { get; init; } = "";
    public string? CompanyAddress { get; init; }
    public string? CompanyTaxId { get; init; }
    public string? PersonName { get; init; }
    public string? PersonRole { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
}

/// <summary>
/// As a record, two items with the same member values compare equal, so LineId alone does not tell
/// two items apart in equality checks.
/// </summary>
public sealed record OfferItem
{
    public required string LineId { get; init; }
    public string? ProductId { get; init; }
    public ItemKind Kind { get; init; }
    public required string NameSnapshot { get; init; }
    public string? DescriptionSnapshot { get; init; }
    public required decimal Quantity { get; init; }
    public required string Unit { get; init; }
    public required decimal UnitPriceNet { get; init; }
    public decimal DiscountRate { get; init; }
    /// <summary>
    /// Items created without an explicit TaxCode get "23"; any other code must be set when the item
    /// is built.
    /// </summary>
    public string TaxCode { get; init; } = "23";
    public PriceType PriceType { get; init; }
    public DateOnly? PriceDate { get; init; }
    public string? PriceSource { get; init; }

    // How the persisted Quantity was derived from what the seller asked for.
    public QuantityBasis? QuantityBasis { get; init; }

    public string? ReviewNote { get; init; }
}

// What the seller asked for, as distinct from the quantity shown on the document.
//
//   RequestedQuantity - what the seller ordered
//   WasteRate         - 0.05 = order five percent over
//   Packaging         - packaging the ordered quantity comes in
//   BillingBasis      - what the ordered quantity is billed in
public sealed record QuantityBasis(
    decimal RequestedQuantity,
    string RequestedUnit,
    decimal WasteRate,
    Packaging? Packaging,
    BillingBasis BillingBasis);
