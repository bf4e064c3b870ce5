/*
 * Records that define the JSON shapes for catalog products and investments, pairing each
 * positional property with an explicit JSON key through System.Text.Json attributes. The product
 * shape nests its own packaging, AI-hint and parameter types.
 */
using System.Text.Json.Serialization;
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Each positional parameter becomes an init-only property bound to its attribute's key. Sale and
/// purchase prices are strings, so under default serializer options a JSON number there fails to
/// bind. Version is nullable, so a body that omits it binds with null.
/// </summary>
public sealed record ProductInput(
    [property: JsonPropertyName("kind")] ProductKind Kind,
    [property: JsonPropertyName("itemKind")] ItemKind ItemKind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("sku")] string? Sku,
    [property: JsonPropertyName("ean")] string? Ean,
    [property: JsonPropertyName("manufacturer")] string? Manufacturer,
    [property: JsonPropertyName("supplierCode")] string? SupplierCode,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("variant")] string? Variant,
    [property: JsonPropertyName("unit")] string? Unit,
    [property: JsonPropertyName("clientDescription")] string? ClientDescription,
    [property: JsonPropertyName("tags")] string? Tags,
    [property: JsonPropertyName("priceType")] PriceType PriceType,
    [property: JsonPropertyName("salePriceNet")] string? SalePriceNet,
    [property: JsonPropertyName("purchasePriceNet")] string? PurchasePriceNet,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("taxCode")] string? TaxCode,
    [property: JsonPropertyName("priceDate")] DateOnly? PriceDate,
    [property: JsonPropertyName("priceSource")] string? PriceSource,
    [property: JsonPropertyName("packaging")] PackagingDto Packaging,
    [property: JsonPropertyName("aiHints")] AiHintsDto AiHints,
    [property: JsonPropertyName("parameters")] IReadOnlyList<ProductParameterDto> Parameters,
    [property: JsonPropertyName("version")] int? Version);

/// <summary>
/// Unlike InvestmentInput, this record carries an Id.
/// </summary>
public sealed record InvestmentDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string? Address,
    [property: JsonPropertyName("notes")] string? Notes);

/// <summary>
/// Holds the same fields as InvestmentDto minus Id. Address and Notes may be null.
/// </summary>
public sealed record InvestmentInput(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string? Address,
    [property: JsonPropertyName("notes")] string? Notes);
