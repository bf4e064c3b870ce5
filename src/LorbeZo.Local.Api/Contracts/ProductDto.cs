/*
 * Carries one catalog product's full state to API callers as a positional record, with prices as
 * nullable strings and nested packaging, AI-hint, parameter and completeness shapes.
 */
namespace LorbeZo.Local.Api.Contracts;

using LorbeZo.Local.Core.Catalog;

/// <summary>
/// Record equality compares every field, but Parameters compares by list reference, not by its
/// contents.
/// </summary>
public sealed record ProductDto(
    string Id,
    ProductKind Kind,
    ItemKind ItemKind,
    string Name,
    string? Sku,
    string? Ean,
    string? Manufacturer,
    string? SupplierCode,
    string? Category,
    string? Variant,
    string Unit,
    string? ClientDescription,
    string? Tags,
    PriceType PriceType,
    string? SalePriceNet,
    string? PurchasePriceNet,
    string Currency,
    string? TaxCode,
    DateOnly? PriceDate,
    string? PriceSource,
    PackagingDto? Packaging,
    AiHintsDto? AiHints,
    IReadOnlyList<ProductParameterDto> Parameters,
    bool Archived,
    CompletenessDto Completeness,
    int Version,
    DateTime UpdatedAt);
