/*
 * Converts between domain entities (offer summaries, products, clients) and the API's DTOs in both
 * directions. Outbound mappings format decimals through the DecimalInput helpers, sort product
 * parameters by Order and investments by CreatedAt, and attach a completeness report to products.
 * Inbound mappings trim text and turn blank strings into null through Clean. Product input is also
 * parsed and rounded, and its errors are gathered into one collection that is thrown only after
 * the domain rules have added theirs.
 */
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Api.Contracts;

internal static class Mapping
{
    /// <summary>
    /// Totals go through DecimalInput.Money while the remaining fields are copied unchanged.
    /// </summary>
    public static OfferListItemDto ToDto(this OfferSummary s) => new(
        s.Id, s.Number, s.Title, s.OfferType, s.Status, s.Archived, s.ClientId, s.CustomerName, s.InvestmentName,
        s.InvestmentAddress, s.Currency, DecimalInput.Money(s.NetTotal), DecimalInput.Money(s.GrossTotal), s.ValidUntil,
        s.Revision, s.UpdatedAt);

    /// <summary>
    /// Completeness is recomputed on every mapping rather than stored, and a missing packaging
    /// stays null instead of becoming an empty PackagingDto.
    /// </summary>
    public static ProductDto ToDto(this Product p) => new(
        p.Id, p.Kind, p.ItemKind, p.Name, p.Sku, p.Ean, p.Manufacturer, p.SupplierCode, p.Category, p.Variant, p.Unit,
        p.ClientDescription, p.Tags, p.PriceType, DecimalInput.Price(p.SalePriceNet), DecimalInput.Price(p.PurchasePriceNet),
        p.Currency, p.TaxCode, p.PriceDate, p.PriceSource,
        p.Packaging is null ? null : new PackagingDto(
            p.Packaging.PackageUnit, DecimalInput.Quantity(p.Packaging.ContentPerPackage), p.Packaging.ContentUnit, p.Packaging.RoundUpToPackages),
        new AiHintsDto(p.AiHints.WhenToPropose, p.AiHints.WhenNotToPropose, p.AiHints.RequiredCustomerData, p.AiHints.Excludes,
            p.AiHints.RequiredWith, p.AiHints.InternalNotes),
        p.Parameters.OrderBy(x => x.Order).Select(x => new ProductParameterDto(x.Name, x.Value, x.Unit)).ToList(),
        p.Archived, Completeness(p), p.Version, p.UpdatedAt);

    /// <summary>
    /// Each parameter is flattened to one string by joining its non-blank name, value and unit with
    /// spaces, so Name "Moc", Value "5" and a null Unit give "Moc 5". Only the Complete flag of the
    /// completeness report is exposed here.
    /// </summary>
    public static ProductListItemDto ToListItem(this Product p) => new(
        p.Id, p.Kind, p.ItemKind, p.Name, p.Sku, p.Category, p.Unit, UnitCatalog.Symbol(p.Unit), PackagingLabel(p),
        p.PriceType, DecimalInput.Price(p.SalePriceNet), p.Currency, p.TaxCode,
        p.Parameters.OrderBy(x => x.Order).Select(x => string.Join(' ', new[] { x.Name, x.Value, x.Unit }
            .Where(s => !string.IsNullOrWhiteSpace(s)))).ToList(),
        Completeness(p).Complete, p.Archived, p.Version);

    public static string? PackagingLabel(Product p)
    {
        var packaging = p.Packaging;
        if (packaging is null)
        {
            return null;
        }

        // With the pl-PL culture and the "0.###" format, a content of 2.5 prints as "2,5" and
        // 1.000 prints as "1", with at most three decimals shown.
        return $"1 {UnitCatalog.Symbol(packaging.PackageUnit)} = {packaging.ContentPerPackage.ToString("0.###", Pl)} {UnitCatalog.Symbol(packaging.ContentUnit)}";
    }

    /// <summary>
    /// Missing fields are collected as Polish labels, and the product counts as complete only when
    /// the list is empty.
    /// </summary>
    public static CompletenessDto Completeness(Product p)
    {
        var items = new List<string>();
        if (string.IsNullOrWhiteSpace(p.ClientDescription))
        {
            items.Add("opis w ofercie");
        }

        if (string.IsNullOrWhiteSpace(p.AiHints.WhenToPropose))
        {
            items.Add("kiedy proponować");
        }

        // A missing sale price counts against completeness only when the price type is not
        // Individual, because individually priced products never store one.
        if (p.PriceType != PriceType.Individual && !p.SalePriceNet.HasValue)
        {
            items.Add("cena");
        }

        return new CompletenessDto(items.Count == 0, items);
    }

    /// <summary>
    /// Cached culture used only for the packaging label, so the decimal separator there is a comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl =
        System.Globalization.CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Parse failures are recorded in errors instead of throwing at once, so one call can report
    /// every bad field together. A null id becomes an empty string.
    /// </summary>
    public static Product ToProduct(this ProductInput input, string? id = null)
    {
        var errors = new ValidationErrors();
        // Ceny katalogu zapisujemy z 4 miejscami po przecinku, a zawartość opakowania z 3 (ScaledDecimal), jak koszt pozycji oferty.
        var salePrice = DecimalInput.Parse(input.SalePriceNet, "salePriceNet", errors) is { } sale ? Math.Round(sale, ScaledDecimal.PriceScale, MidpointRounding.AwayFromZero) : (decimal?)null;
        var purchasePrice = DecimalInput.Parse(input.PurchasePriceNet, "purchasePriceNet", errors) is { } purchase ? Math.Round(purchase, ScaledDecimal.PriceScale, MidpointRounding.AwayFromZero) : (decimal?)null;
        ProductPackaging? packaging = null;
        if (input.Packaging is { } packagingInput)
        {
            // required: true records an error when the content is missing. The 0m fallback still
            // lets the packaging object be built so that later checks can run, and the recorded
            // error is thrown further down.
            var content = Math.Round(DecimalInput.Parse(packagingInput.ContentPerPackage, "packaging.contentPerPackage", errors, required: true)
                          ?? 0m, ScaledDecimal.QuantityScale, MidpointRounding.AwayFromZero);
            packaging = new ProductPackaging
            {
                PackageUnit = packagingInput.PackageUnit,
                ContentPerPackage = content,
                ContentUnit = packagingInput.ContentUnit,
                RoundUpToPackages = packagingInput.RoundUpToPackages
            };
        }

        var hints = input.AiHints;
        // SalePriceNet is dropped for Individual pricing even if one was sent, though a malformed
        // value has already been recorded as an error. Currency defaults to "PLN" and is otherwise
        // trimmed and uppercased. Parameters whose name and value are both blank are discarded.
        var product = new Product
        {
            Id = id ?? string.Empty,
            Kind = input.Kind,
            ItemKind = input.ItemKind,
            Name = input.Name.Trim(),
            Sku = Clean(input.Sku),
            Ean = Clean(input.Ean),
            Manufacturer = Clean(input.Manufacturer),
            SupplierCode = Clean(input.SupplierCode),
            Category = Clean(input.Category),
            Variant = Clean(input.Variant),
            Unit = input.Unit,
            ClientDescription = Clean(input.ClientDescription),
            Tags = Clean(input.Tags),
            PriceType = input.PriceType,
            SalePriceNet = input.PriceType == PriceType.Individual ? null : salePrice,
            PurchasePriceNet = purchasePrice,
            Currency = string.IsNullOrWhiteSpace(input.Currency) ? "PLN" : input.Currency.Trim().ToUpperInvariant(),
            TaxCode = Clean(input.TaxCode),
            PriceDate = input.PriceDate,
            PriceSource = Clean(input.PriceSource),
            Packaging = packaging,
            AiHints = new ProductAiHints
            {
                WhenToPropose = Clean(hints?.WhenToPropose),
                WhenNotToPropose = Clean(hints?.WhenNotToPropose),
                RequiredCustomerData = Clean(hints?.RequiredCustomerData),
                Excludes = Clean(hints?.Excludes),
                RequiredWith = Clean(hints?.RequiredWith),
                InternalNotes = Clean(hints?.InternalNotes)
            },
            Parameters = (input.Parameters ?? Array.Empty<ProductParameterDto>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Name) || !string.IsNullOrWhiteSpace(x.Value))
                .Select(x => new ProductParameter { Name = x.Name.Trim(), Value = x.Value.Trim(), Unit = Clean(x.Unit) })
                .ToList()
        };
        // Domain rules add to the same collection as the parse errors, so they must run before
        // ThrowIfAny for both kinds to appear in one failure.
        ProductRules.Collect(product, errors);
        errors.ThrowIfAny();
        return product;
    }

    /// <summary>
    /// The list item carries only the number of investments, not the investments themselves.
    /// </summary>
    public static ClientListItemDto ToListItem(this Client c) => new(
        c.Id, c.Kind, c.Name, c.Address, c.Investments.Count, c.Archived);

    /// <summary>
    /// Investments are sorted by creation time, and each supplied offer summary is mapped with the
    /// offer ToDto above.
    /// </summary>
    public static ClientDto ToDto(this Client c, IReadOnlyList<OfferSummary> offers) => new(
        c.Id, c.Kind, c.Name, c.ContactPerson, c.TaxId, c.Email, c.Phone, c.Address, c.Notes, c.Archived, c.Version,
        c.Investments.OrderBy(i => i.CreatedAt).Select(i => new InvestmentDto(i.Id, i.Name, i.Address, i.Notes)).ToList(),
        offers.Select(o => o.ToDto()).ToList());

    /// <summary>
    /// Unlike ToProduct, no validation runs here, and a missing investment list becomes an empty
    /// one.
    /// </summary>
    public static Client ToClient(this ClientInput input, string? id = null) => new()
    {
        Id = id ?? string.Empty,
        Kind = input.Kind,
        Name = input.Name.Trim(),
        ContactPerson = Clean(input.ContactPerson),
        TaxId = Clean(input.TaxId),
        Email = Clean(input.Email),
        Phone = Clean(input.Phone),
        Address = Clean(input.Address),
        Notes = Clean(input.Notes),
        Investments = (input.Investments ?? Array.Empty<InvestmentInput>()).Select(i => new Investment
        {
            Name = i.Name.Trim(),
            Address = Clean(i.Address),
            Notes = Clean(i.Notes)
        }).ToList()
    };

    /// <summary>
    /// Whitespace-only input becomes null, so optional text is either trimmed content or absent,
    /// never blank.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Positional records, so equality compares every field by value.
/// </summary>
public sealed record OfferVersionDto(int Revision, string ContentHash);
public sealed record PartyDto(string Name, string? ContactPerson, string? TaxId, string? Address, string? Email, string? Phone);
public sealed record InvestmentSnapshotDto(string Name, string? Address);
public sealed record SellerDto(string? CompanyName, string? CompanyAddress, string? CompanyTaxId, string? PersonName, string? PersonRole, string? Email, string? Phone);
