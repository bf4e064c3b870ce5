/*
 * Request shapes for replacing an offer's lines or adding one line by product id; both carry an
 * expected offer version and an operation id, and line quantities, prices, percents and costs
 * arrive as strings.
 */
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Api.Contracts;

public sealed record QuantityBasisInput(
    string RequestedQuantity,
    string WastePercent,
    BillingBasis BillingBasis);

/// <summary>
/// Reviewed defaults to null, so an omitted value stays distinct from an explicit false.
/// </summary>
public sealed record OfferLineInput(
    string LineId,
    string? ProductId,
    ItemKind Kind,
    string Name,
    string? Description,
    string Quantity,
    string Unit,
    string UnitPriceNet,
    string DiscountPercent,
    string? TaxCode,
    PriceType? PriceType,
    DateOnly? PriceDate,
    string? PriceSource,
    string UnitCost,
    string? CostSource,
    QuantityBasisInput Basis,
    bool? Reviewed = null);

public sealed record UpdateOfferLinesRequest(
    OfferVersionDto Expected,
    string OperationId,
    IReadOnlyList<OfferLineInput> Lines);

public sealed record AddCatalogLineRequest(
    OfferVersionDto Expected,
    string OperationId,
    string ProductId);
