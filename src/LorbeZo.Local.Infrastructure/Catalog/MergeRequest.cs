using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Infrastructure.Catalog;

/// <summary>
/// Scalenie A i B. <c>TargetId</c> przeżywa, <c>SourceId</c> idzie do archiwum.
/// </summary>
public sealed record MergeRequest(
    string TargetId,
    string SourceId,
    int TargetVersion,
    int SourceVersion,
    IReadOnlyDictionary<string, MergeSide> Fields);

public enum MergeSide { Target, Source }

/// <summary>Pola katalogu, które można scalać osobno. Identyfikator nigdy tu nie występuje.</summary>
public static class MergeFields
{
    public const string Name = "name";
    public const string Sku = "sku";
    public const string Ean = "ean";
    public const string Manufacturer = "manufacturer";
    public const string Category = "category";
    public const string Parameters = "parameters";
    public const string Packaging = "packaging";
    public const string SalePrice = "salePrice";
    public const string PurchasePrice = "purchasePrice";
    public const string Description = "description";
    public const string TaxCode = "taxCode";

    /// <summary>
    /// Listed in declaration order. A new field constant is missing here unless it is added by
    /// hand.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Name, Sku, Ean, Manufacturer, Category, Parameters, Packaging, SalePrice, PurchasePrice, Description, TaxCode];
}
