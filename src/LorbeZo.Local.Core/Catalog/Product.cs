/*
 * Mutable catalogue entry holding identity, pricing, optional packaging, AI hints, ordered
 * parameters, archive state and a version counter. ProductRules checks it before it is stored, and
 * ToPackaging turns the stored packaging into the pricing type.
 */
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Core.Catalog;

using LorbeZo.Contracts;

public sealed class Product
{
    public string Id { get; set; } = "";
    public ProductKind Kind { get; set; }
    public ItemKind ItemKind { get; set; }
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string? Ean { get; set; }
    public string? Manufacturer { get; set; }
    public string? SupplierCode { get; set; }
    public string? Category { get; set; }
    public string? Variant { get; set; }
    public string Unit { get; set; } = "szt";
    public string? ClientDescription { get; set; }
    public string? Tags { get; set; }

    public PriceType PriceType { get; set; }
    /// <summary>
    /// May be null only when PriceType is Individual, and must not be negative; ProductRules
    /// rejects either case.
    /// </summary>
    public decimal? SalePriceNet { get; set; }
    public decimal? PurchasePriceNet { get; set; }
    public string Currency { get; set; } = "PLN";
    /// <summary>
    /// A null tax code skips the TaxRates check in ProductRules; a non-null one must be listed
    /// there.
    /// </summary>
    public string? TaxCode { get; set; } = "23";
    public DateOnly? PriceDate { get; set; }
    public string? PriceSource { get; set; }

    /// <summary>
    /// Null means no package conversion, and ToPackaging then returns null; when set, ProductRules
    /// requires positive content and a package unit of Package kind.
    /// </summary>
    public ProductPackaging? Packaging { get; set; }
    public ProductAiHints AiHints { get; set; } = new();
    public List<ProductParameter> Parameters { get; set; } = new();

    public bool Archived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Version { get; set; }

    public Pricing.Packaging? ToPackaging()
    {
        // Read once so that the null check and the copy use the same object.
        var packaging = Packaging;
        if (packaging is null)
            return null;

        // The arguments go package unit, content, content unit, round-up, which differs from the
        // field order in ProductPackaging.
        return new Pricing.Packaging(packaging.PackageUnit, packaging.ContentPerPackage, packaging.ContentUnit, packaging.RoundUpToPackages);
    }
}

public sealed class ProductPackaging
{
    public decimal ContentPerPackage { get; set; }
    public string PackageUnit { get; set; } = "opak";
    public string ContentUnit { get; set; } = "szt";
    public bool RoundUpToPackages { get; set; } = true;
}

public sealed class ProductAiHints
{
    public string? WhenToPropose { get; set; }
    public string? WhenNotToPropose { get; set; }
    public string? RequiredCustomerData { get; set; }
    public string? Excludes { get; set; }
    public string? RequiredWith { get; set; }
    public string? InternalNotes { get; set; }
}

public sealed class ProductParameter
{
    public long Id { get; set; }
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string? Unit { get; set; }
    public int Order { get; set; }
}
