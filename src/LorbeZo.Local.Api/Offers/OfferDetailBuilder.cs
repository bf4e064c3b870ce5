/*
 * Assembles the API detail view of a stored offer from its metadata, recomputed pricing totals,
 * stored per-line costs, profitability figures, revision history and brand settings. BuildAsync
 * calculates totals once and indexes totals and costs by line id with ordinal comparison, then
 * walks the items in their stored order to build line DTOs, groups them by kind and fills the
 * top-level DTO. With historical set, catalog price-change hints are skipped, the seller comes
 * straight from the offer metadata and brand settings come from the historical brand lookup. The
 * private helpers turn decimals into strings and pass null through as null.
 */
using System.Globalization;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Storage;
using ICatalogRepository = LorbeZo.Local.Core.Catalog.ICatalogRepository;
using IOfferRepository = LorbeZo.Local.Core.Offers.IOfferRepository;
using Product = LorbeZo.Local.Core.Catalog.Product;

namespace LorbeZo.Local.Api.Offers;

/// <summary>Buduje szczegół oferty dla API.</summary>
public sealed class OfferDetailBuilder
{
    private readonly IOfferRepository offers;
    private readonly IOfferCostRepository costs;
    private readonly ICatalogRepository catalog;
    private readonly OfferRenderService rendering;
    /// <summary>
    /// Used only to report the offer's folder path in the result.
    /// </summary>
    private readonly FileOfferRepository files;

    public OfferDetailBuilder(
        IOfferRepository offers,
        IOfferCostRepository costs,
        ICatalogRepository catalog,
        OfferRenderService rendering,
        FileOfferRepository files)
    {
        this.offers = offers;
        this.costs = costs;
        this.catalog = catalog;
        this.rendering = rendering;
        this.files = files;
    }

    /// <summary>
    /// The historical flag freezes the view to what the offer held. It skips catalog lookups and
    /// uses the seller and brand recorded for the offer instead of the current ones.
    /// </summary>
    public async Task<OfferDetailDto> BuildAsync(StoredOffer stored, CancellationToken cancellationToken, bool historical = false)
    {
        var doc = stored.Document;
        var meta = doc.Metadata;
        var totals = PricingCalculator.Calculate(meta.Items);
        // ToDictionary throws on a duplicate line id. Both the line loop and the group sums rely
        // on this map holding every item's line id.
        var lineTotals = totals.Lines.ToDictionary(l => l.LineId, StringComparer.Ordinal);
        // Costs are read for this exact offer id and revision. Items without a cost entry are
        // allowed and simply get no cost data.
        var costLines = await costs.GetAsync(meta.Id, meta.Revision, cancellationToken);
        var costByLine = costLines.ToDictionary(c => c.LineId, StringComparer.Ordinal);
        var profitability = OfferProfitability.Calculate(doc, costLines);
        var profitabilityByLine = profitability.Lines.ToDictionary(l => l.LineId, StringComparer.Ordinal);

        var lines = new List<OfferLineDto>();
        foreach (var item in meta.Items)
        {
            // The indexer throws KeyNotFoundException if an item has no totals line.
            var t = lineTotals[item.LineId];
            // costLine stays null when no cost is stored, so the unit cost and cost source in the
            // DTO become null.
            costByLine.TryGetValue(item.LineId, out var costLine);
            lines.Add(new OfferLineDto(
                item.LineId,
                item.ProductId,
                item.Kind,
                item.NameSnapshot,
                item.DescriptionSnapshot,
                DecimalInput.Quantity(item.Quantity),
                item.Unit,
                UnitCatalog.Symbol(item.Unit),
                DecimalInput.Price(item.UnitPriceNet),
                Percent(item.DiscountRate),
                item.TaxCode,
                item.PriceType,
                item.PriceDate,
                item.PriceSource,
                item.QuantityBasis is { } basis ? BasisDto(basis) : null,
                DecimalInput.Money(t.NetBeforeDiscount),
                DecimalInput.Money(t.Discount),
                DecimalInput.Money(t.Net),
                DecimalInput.Price(costLine?.UnitCost),
                costLine?.Source,
                historical ? null : await PriceChangeAsync(item, cancellationToken),
                item.ReviewNote));
        }

        // Groups are sorted by kind. Each group's net is the sum of its lines' discounted nets,
        // e.g. two items of one kind with nets 100 and 50 give a count of 2 and a total of 150.
        var groups = meta.Items
            .GroupBy(i => i.Kind)
            .OrderBy(g => g.Key)
            .Select(g => new OfferGroupDto(g.Key, g.Count(), DecimalInput.Money(g.Sum(i => lineTotals[i.LineId].Net))))
            .ToList();

        var revisions = await offers.GetRevisionsAsync(meta.Id, cancellationToken);
        var customer = meta.Customer;
        var brandSettings = historical
            ? (await rendering.HistoricalBrandAsync(meta, cancellationToken)).Brand
            : await rendering.BrandForAsync(meta, cancellationToken);
        // For a live offer the seller is derived from the metadata combined with the current brand
        // settings.
        var seller = historical ? meta.Seller : OfferRenderService.EffectiveSeller(meta, brandSettings);
        var template = OfferTemplates.Of(meta);
        // The reference list exposes only the file name of each reference's current file, not its
        // path. The to-confirm flag is set when any VAT group carries the ToConfirm tax code. The
        // revision number is the count of stored revisions plus one, e.g. 3 earlier revisions give
        // 4.
        return new OfferDetailDto(
            meta.Id,
            meta.Number,
            meta.Title,
            meta.OfferType,
            meta.Status,
            meta.Archived,
            meta.Currency,
            meta.ValidUntil,
            meta.CreatedAt,
            meta.UpdatedAt,
            new OfferVersionDto(stored.Version.Revision, stored.Version.ContentHash),
            meta.ClientId,
            meta.InvestmentId,
            new PartyDto(customer.Name, customer.ContactPerson, customer.TaxId, customer.Address, customer.Email, customer.Phone),
            meta.Investment is { } inv ? new InvestmentSnapshotDto(inv.Name, inv.Address) : null,
            new SellerDto(seller.CompanyName, seller.CompanyAddress, seller.CompanyTaxId, seller.PersonName, seller.PersonRole, seller.Email, seller.Phone),
            meta.Brief is { } brief ? new BriefDto(brief.Needs, brief.Deadline, brief.Constraints, brief.Budget, brief.Agreements) : null,
            meta.References
                .Select(r => new OfferReferenceDto(
                    r.Id, r.Name, r.Kind, r.Format, Path.GetFileName(r.Current.File), r.Current.SizeBytes, r.Versions.Count, r.Excluded))
                .ToList(),
            meta.PaymentTerms,
            meta.Availability is { } av ? new AvailabilityDto(av.Confirmed, av.ConfirmedOn) : null,
            lines,
            groups,
            new TotalsDto(
                DecimalInput.Money(totals.Net),
                totals.VatGroups
                    .Select(g => new VatLineDto(g.TaxCode, g.Label, DecimalInput.Money(g.Net), DecimalInput.Money(g.Vat)))
                    .ToList(),
                DecimalInput.Money(totals.Vat),
                DecimalInput.Money(totals.Gross),
                totals.VatGroups.Any(g => g.TaxCode == TaxRates.ToConfirm),
                meta.Items.Count(i => i.ReviewNote is not null)),
            new ProfitabilityDto(
                Money(profitability.Total?.Cost),
                Money(profitability.Total?.Profit),
                Percent(profitability.Total?.MarkupRate),
                Percent(profitability.Total?.MarginRate),
                profitability.LinesWithoutCost,
                profitability.Lines
                    .Select(l => new LineMarginDto(l.LineId, Money(l.Cost), Percent(l.Margin?.MarkupRate), Percent(l.Margin?.MarginRate)))
                    .ToList()),
            doc.Blocks
                .Select(b => new OfferBlockDto(b.Id, b.Type, OfferBlockText.Title(b.Markdown), b.Markdown, b.Hidden, b.PageBreakBefore))
                .ToList(),
            revisions.Count + 1,
            new OfferTemplateInfoDto(template.Id, template.Name, brandSettings.Version, OfferStatusRules.IsIssued(meta.Status)),
            meta.SentAt,
            files.OfferFolder(meta.Id));
    }

    /// <summary>Cena w katalogu nowsza niż na pozycji — z podpowiedzią do zastosowania.</summary>
    private async Task<CatalogPriceChangeDto?> PriceChangeAsync(OfferItem item, CancellationToken cancellationToken)
    {
        // Free-text items have no catalog product, so there is nothing to compare.
        if (item.ProductId is null)
        {
            return null;
        }
        var product = await catalog.FindAsync(item.ProductId, cancellationToken);
        // No hint if the product is missing, has no sale price, or its price equals the item's
        // unit price, e.g. 12.50 against 12.50.
        if (product?.SalePriceNet is not { } current || current == item.UnitPriceNet)
        {
            return null;
        }
        // A catalog price without a date cannot be shown to be newer, so it is ignored.
        if (product.PriceDate is not { } catalogDate)
        {
            return null;
        }
        // A hint appears only when the catalog date is strictly later than the item's price date.
        // An item with no price date treats any dated catalog price as newer.
        if (item.PriceDate is { } snapshotDate && catalogDate <= snapshotDate)
        {
            return null;
        }
        return new CatalogPriceChangeDto(DecimalInput.Price(current), catalogDate, product.PriceSource);
    }

    /// <summary>
    /// Recomputes packaging from the stored inputs. The package count is reported only when
    /// packaging is defined, while the billed sales quantity is always taken from the calculator.
    /// </summary>
    private static QuantityBasisDto BasisDto(QuantityBasis basis)
    {
        var calc = PackagingCalculator.Calculate(
            basis.RequestedQuantity, basis.WasteRate, basis.Packaging, basis.BillingBasis, basis.RequestedUnit);
        var pack = basis.Packaging;
        return new QuantityBasisDto(
            DecimalInput.Quantity(basis.RequestedQuantity),
            basis.RequestedUnit,
            Percent(basis.WasteRate),
            basis.BillingBasis,
            pack is null
                ? null
                : new PackagingDto(pack.PackageUnit, DecimalInput.Quantity(pack.ContentPerPackage), pack.ContentUnit, pack.RoundUpToPackages),
            pack is null ? null : DecimalInput.Quantity(calc.Packages),
            DecimalInput.Quantity(calc.SalesQuantity));
    }

    /// <summary>
    /// Keeps a missing value as null instead of formatting it as zero.
    /// </summary>
    private static string? Money(decimal? value) => value is { } v ? DecimalInput.Money(v) : null;

    /// <summary>Stawka 0..1 → procent ("23", "7.5").</summary>
    public static string Percent(decimal rate) => (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Nullable overload of Percent. Rates are stored as fractions and printed with up to two
    /// decimals and a dot separator, e.g. 0.23 gives "23" and 0.075 gives "7.5".
    /// </summary>
    private static string? Percent(decimal? rate) => rate is { } r ? Percent(r) : null;
}
