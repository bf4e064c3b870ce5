using System.Text.Json.Serialization;
using LorbeZo.Local.Api.Catalog;
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>Ręczne mapowanie encji ↔ DTO (spójny casing w rekordach).</summary>
public static class CatalogDtoMapper
{
    public static ProductDto ToDto(ProductItem p) => new()
    {
        ProductUid = p.Id,
        Kind = p.Kind,
        ItemKind = p.ItemKind,
        Name = p.Name,
        Sku = p.Sku,
        Ean = p.Ean,
        Manufacturer = p.Manufacturer,
        SupplierCode = p.SupplierCode,
        Category = p.Category,
        Variant = p.Variant,
        Unit = p.Unit,
        ClientDescription = p.ClientDescription,
        Tags = p.Tags,
        Price = new PriceDto
        {
            Type = p.PriceType,
            SalePriceNet = p.SalePrice,
            PurchasePriceNet = p.PurchasePrice,
            Currency = p.Currency,
            TaxCode = p.TaxCode,
            PriceDate = p.PriceDate,
            Source = p.PriceSource,
        },
        Packaging = new PackagingDto
        {
            BoxWidthMm = p.BoxWidthMm,
            BoxHeightMm = p.BoxHeightMm,
            BoxDepthMm = p.BoxDepthMm,
            WeightGrossKg = p.WeightGrossKg,
        },
        EffectivePrice = new EffectivePriceDto
        {
            Amount = p.EffectivePrice,
            Source = p.EffectivePriceSource,
            Confidence = p.EffectiveConfidence,
        },
        AiHints = new AiHintsDto
        {
            Normalized = p.AiNormalizedName,
            Summary = p.AiSummary,
            SynonymsRaw = p.AiSynonymsRaw,
        },
        Parameters = p.Parameters.Select(x => new ProductParameterDto
        {
            Group = x.ParamGroup,
            Key = x.ParamKey,
            Value = x.ParamValue,
            Unit = x.Unit,
            Position = x.Position,
        }).ToArray(),
        Version = p.Version,
        UpdatedAt = p.UpdatedAt,
    };

    public static InvestmentDto ToDto(Investment i) => new(i.Uid, i.Name, i.Address, i.Notes);

    public static void Apply(ProductItem p, ProductInput i)
    {
        p.Kind = i.Kind;
        p.ItemKind = i.ItemKind;
        p.Name = i.Name?.Trim() ?? "";
        p.Sku = i.Sku;
        p.Ean = i.Ean;
        p.Manufacturer = i.Manufacturer;
        p.SupplierCode = i.SupplierCode;
        p.Category = i.Category;
        p.Variant = i.Variant;
        p.Unit = i.Unit;
        p.ClientDescription = i.ClientDescription;
        p.Tags = i.Tags;
        p.PriceType = i.PriceType;
        p.SalePrice = i.SalePriceNet;
        p.PurchasePrice = i.PurchasePriceNet;
        p.Currency = i.Currency;
        p.TaxCode = i.TaxCode;
        p.PriceDate = i.PriceDate;
        p.PriceSource = i.PriceSource;

        if (i.Packaging is not null)
        {
            p.BoxWidthMm = i.Packaging.BoxWidthMm;
            p.BoxHeightMm = i.Packaging.BoxHeightMm;
            p.BoxDepthMm = i.Packaging.BoxDepthMm;
            p.WeightGrossKg = i.Packaging.WeightGrossKg;
        }

        p.AiNormalizedName = i.AiHints?.Normalized;
        p.AiSummary = i.AiHints?.Summary;
        p.AiSynonymsRaw = i.AiHints?.SynonymsRaw;

        p.Parameters.Clear();
        var idx = 0;
        foreach (var line in i.Parameters)
        {
            p.Parameters.Add(new ProductParameter
            {
                ProductId = p.Id,
                ParamGroup = line.Group,
                ParamKey = line.Key,
                ParamValue = line.Value,
                Unit = line.Unit,
                Position = line.Position ?? idx,
            });
            idx++;
        }
    }
}

public sealed record ProductDto
{
    [JsonPropertyName("productUid")]
    public string ProductUid { get; init; } = default!;

    [JsonPropertyName("kind")]
    public ProductKind Kind { get; init; }

    [JsonPropertyName("itemKind")]
    public ItemKind ItemKind { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = default!;

    [JsonPropertyName("sku")]
    public string? Sku { get; init; }

    [JsonPropertyName("ean")]
    public string? Ean { get; init; }

    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; init; }

    [JsonPropertyName("supplierCode")]
    public string? SupplierCode { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("variant")]
    public string? Variant { get; init; }

    [JsonPropertyName("unit")]
    public string? Unit { get; init; }

    [JsonPropertyName("clientDescription")]
    public string? ClientDescription { get; init; }

    [JsonPropertyName("tags")]
    public string? Tags { get; init; }

    [JsonPropertyName("price")]
    public PriceDto Price { get; init; } = default!;

    [JsonPropertyName("packaging")]
    public PackagingDto Packaging { get; init; } = default!;

    /// <summary>Server-side fallback when sale price or client description missing.</summary>
    [JsonPropertyName("effectivePrice")]
    public EffectivePriceDto EffectivePrice { get; init; } = default!;

    [JsonPropertyName("aiHints")]
    public AiHintsDto AiHints { get; init; } = default!;

    [JsonPropertyName("parameters")]
    public IReadOnlyList<ProductParameterDto> Parameters { get; init; } = Array.Empty<ProductParameterDto>();

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("updatedAt")]
    [JsonConverter(typeof(FixedSecondsUtcJsonConverter))]
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record PriceDto
{
    [JsonPropertyName("type")]
    public PriceType Type { get; init; }

    [JsonPropertyName("salePriceNet")]
    public string? SalePriceNet { get; init; }

    [JsonPropertyName("purchasePriceNet")]
    public string? PurchasePriceNet { get; init; }

    [JsonPropertyName("currency")]
    public string Currency { get; init; } = default!;

    [JsonPropertyName("taxCode")]
    public string? TaxCode { get; init; }

    [JsonPropertyName("priceDate")]
    public DateOnly? PriceDate { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }
}

public sealed record PackagingDto
{
    [JsonPropertyName("boxWidthMm")]
    public int? BoxWidthMm { get; init; }

    [JsonPropertyName("boxHeightMm")]
    public int? BoxHeightMm { get; init; }

    [JsonPropertyName("boxDepthMm")]
    public int? BoxDepthMm { get; init; }

    [JsonPropertyName("weightGrossKg")]
    public decimal? WeightGrossKg { get; init; }
}

public sealed record EffectivePriceDto
{
    [JsonPropertyName("amount")]
    public string Amount { get; init; } = default!;

    [JsonPropertyName("source")]
    public string Source { get; init; } = default!;

    [JsonPropertyName("confidence")]
    public decimal? Confidence { get; init; }
}

public sealed record AiHintsDto
{
    [JsonPropertyName("normalized")]
    public string? Normalized { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    /// <summary>Synonim / notatki od operatora (surowy tekst do AI).</summary>
    [JsonPropertyName("synonymsRaw")]
    public string? SynonymsRaw { get; init; }
}

public sealed record ProductParameterDto
{
    [JsonPropertyName("group")]
    public string Group { get; init; } = default!;

    [JsonPropertyName("key")]
    public string Key { get; init; } = default!;

    [JsonPropertyName("value")]
    public string Value { get; init; } = default!;

    [JsonPropertyName("unit")]
    public string? Unit { get; init; }

    [JsonPropertyName("position")]
    public int? Position { get; init; }
}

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

public sealed record InvestmentDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string? Address,
    [property: JsonPropertyName("notes")] string? Notes);

public sealed record InvestmentInput(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string? Address,
    [property: JsonPropertyName("notes")] string? Notes);
