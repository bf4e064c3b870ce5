/*
 * Carries one catalog product as a flat, immutable record for list output, with the sale price
 * held as optional text.
 */
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Record equality compares every positional value, so ParameterLabels is compared by the list's
/// own Equals, not by its items.
/// </summary>
public sealed record ProductListItemDto(
    string Id,
    ProductKind Kind,
    ItemKind ItemKind,
    string Name,
    string? Sku,
    string Category,
    string Unit,
    string UnitSymbol,
    string? PackagingLabel,
    PriceType PriceType,
    string? SalePriceNet,
    string Currency,
    string TaxCode,
    IReadOnlyList<string> ParameterLabels,
    bool Complete,
    bool Archived,
    int Version);
