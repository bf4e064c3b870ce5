/*
 * Bundles line totals and VAT groups with net, VAT and gross amounts.
 */
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Pricing;

public sealed record OfferTotals(IReadOnlyList<LineTotal> Lines, IReadOnlyList<VatGroup> VatGroups, decimal Net, decimal Vat, decimal Gross);
