/*
 * Positional record describing one offer line, with quantity, prices, discount and amounts all
 * carried as strings rather than numbers.
 */
namespace LorbeZo.Local.Api.Contracts;

using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;

/// <summary>
/// ReviewNote is the only parameter with a default, so callers may omit it and get null; PriceDate
/// is the other nullable value.
/// </summary>
public sealed record OfferLineDto(
    string LineId,
    string ProductId,
    ItemKind Kind,
    string Name,
    string Description,
    string Quantity,
    string Unit,
    string UnitSymbol,
    string UnitPriceNet,
    string DiscountPercent,
    string TaxCode,
    PriceType PriceType,
    DateOnly? PriceDate,
    string PriceSource,
    QuantityBasisDto Basis,
    string NetBeforeDiscount,
    string Discount,
    string Net,
    string UnitCost,
    string CostSource,
    CatalogPriceChangeDto CatalogPriceChange,
    string? ReviewNote = null);
