/*
 * Defines the immutable records that carry a product through sync: catalog identity, pricing,
 * packaging, archival state and a version number, together with its parameters and two alias
 * records that point an alias id or a code at a product id.
 */
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Core.Sync;

public sealed record ProductSyncDto
{
    public required string Id { get; init; }
    public ProductKind Kind { get; init; }
    public ItemKind ItemKind { get; init; }
    public required string Name { get; init; }
    public string? Sku { get; init; }
    public string? Ean { get; init; }
    public string? Manufacturer { get; init; }
    public string? SupplierCode { get; init; }
    public string? Category { get; init; }
    public string? Variant { get; init; }
    /// <summary>
    /// These defaults apply only when an initializer omits the property; an explicit null still
    /// overrides them, so readers must handle null here, in Currency and in TaxCode.
    /// </summary>
    public string? Unit { get; init; } = "szt";
    public string? ClientDescription { get; init; }
    public string? Tags { get; init; }
    public PriceType PriceType { get; init; }
    public decimal? SalePriceNet { get; init; }
    public decimal? PurchasePriceNet { get; init; }
    public string? Currency { get; init; } = "PLN";
    public string? TaxCode { get; init; } = "23";
    public DateOnly? PriceDate { get; init; }
    public string? PriceSource { get; init; }
    public ProductPackaging? Packaging { get; init; }
    public ProductAiHints? AiHints { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null; record equality compares this list by reference,
    /// not by its contents.
    /// </summary>
    public IReadOnlyList<ProductParameterSyncDto> Parameters { get; init; } = Array.Empty<ProductParameterSyncDto>();
    public bool Archived { get; init; }
    public DateTime? ArchivedAt { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public int Version { get; init; }
}

public sealed record ProductParameterSyncDto(string Name, string? Value, string? Unit, int Order);

public sealed record ProductIdAliasSyncDto(string AliasId, string ProductId, DateTime CreatedAt);

public sealed record ProductCodeAliasSyncDto(string Code, string ProductId, DateTime CreatedAt);
