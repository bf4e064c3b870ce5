/*
 * Projects an offer document into the read-only model the public viewer uses. Pricing is
 * calculated once from the metadata items. Each item is then matched to its calculated line total
 * by line id, giving numbered public lines. The offer-level totals, the seller snapshot and the
 * visible blocks are copied across beside them.
 */
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Per-VAT-group totals. The public view carries every group, not just the offer-level total.
/// </summary>
public sealed record PublicVatLine(string Label, decimal Net, decimal Vat);

/// <summary>
/// Net, VatTotal and Gross come straight from the calculator's offer totals, and Vat holds one
/// entry per calculator VAT group.
/// </summary>
public sealed record PublicTotals(
    decimal Net,
    IReadOnlyList<PublicVatLine> Vat,
    decimal VatTotal,
    decimal Gross);

/// <summary>
/// Only blocks whose Hidden flag is false reach this shape.
/// </summary>
public sealed record PublicBlock(string Id, bool IsPricingTable, string Markdown, bool PageBreakBefore);

/// <summary>
/// Shapes an <see cref="OfferDocument"/> into the model the public viewer consumes, resolving
/// pricing, units and tax labels from <see cref="OfferDocument.Metadata"/>.
/// </summary>
public static class PublicOfferProjection
{
    public static PublicOffer From(OfferDocument document)
    {
        var metadata = document.Metadata;
        var totals = PricingCalculator.Calculate(metadata.Items);
        // Ordinal keys make line ids case-sensitive, and ToDictionary throws if the calculator
        // returns two lines with the same id.
        var lineTotals = totals.Lines.ToDictionary(l => l.LineId, StringComparer.Ordinal);

        // Position follows item order starting at 1, so the third item gets Position 3.
        var lines = metadata.Items.Select((item, index) =>
        {
            // The indexer throws KeyNotFoundException if an item's LineId has no calculated line.
            LineTotal total = lineTotals[item.LineId];

            return new PublicOfferLine(
                Position: index + 1,
                Kind: item.Kind,
                Name: item.NameSnapshot,
                Description: item.DescriptionSnapshot,
                Quantity: item.Quantity,
                Unit: UnitCatalog.Symbol(item.Unit),
                UnitPriceNet: item.UnitPriceNet,
                PriceType: item.PriceType,
                DiscountRate: item.DiscountRate,
                Discount: total.Discount,
                TaxLabel: TaxRates.Get(item.TaxCode).Label,
                Net: total.Net);
        }).ToList();

        SellerSnapshot seller = metadata.Seller;
        DateTime? sent = metadata.SentAt;
        // The issue date is the sent day if the offer was sent; otherwise it is UpdatedAt, or
        // CreatedAt when UpdatedAt is default. The time of day is dropped.
        DateOnly issued = sent.HasValue
            ? DateOnly.FromDateTime(sent.Value)
            : DateOnly.FromDateTime(metadata.UpdatedAt == default ? metadata.CreatedAt : metadata.UpdatedAt);

        return new PublicOffer(
            Number: metadata.Number,
            Title: metadata.Title,
            OfferType: metadata.OfferType,
            Currency: metadata.Currency,
            IssueDate: issued,
            ValidUntil: metadata.ValidUntil,
            Customer: metadata.Customer,
            Investment: metadata.Investment,
            Seller: new PublicSeller(seller.CompanyName, seller.CompanyAddress, seller.CompanyTaxId,
                seller.PersonName, seller.PersonRole, seller.Email, seller.Phone),
            PaymentTerms: metadata.PaymentTerms,
            Lines: lines,
            Totals: new PublicTotals(
                totals.Net,
                totals.VatGroups.Select(g => new PublicVatLine(g.Label, g.Net, g.Vat)).ToList(),
                totals.Vat,
                totals.Gross),
            Blocks: document.Blocks
                .Where(b => !b.Hidden)
                .Select(b => new PublicBlock(b.Id, b.IsPricingTable, b.Markdown, b.PageBreakBefore))
                .ToList());
    }
}
