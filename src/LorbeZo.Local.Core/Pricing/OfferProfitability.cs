/*
 * Works out how profitable an offer is, per line and overall. Each item's net comes from
 * PricingCalculator.Calculate. Its cost is the quantity times the unit cost of the cost line with
 * the same LineId, rounded to cents. Only items that have a cost line add to the revenue and cost
 * behind the overall margin. Items without one keep their net, get a null cost and margin, and are
 * counted as missing.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Pricing;

/// <summary>
/// Rentowność oferty — netto z wyceny pozycji (PricingCalculator) względem
/// kosztów pozycji. Pozycje bez kosztu nie wchodzą do marży całkowitej.
/// </summary>
public static class OfferProfitability
{
    public static OfferProfitabilityResult Calculate(OfferDocument document, IReadOnlyList<OfferCostLine> costs)
    {
        var totals = PricingCalculator.Calculate(document.Metadata.Items);
        // ToDictionary throws if two cost lines share a LineId, and matching is ordinal, so it is
        // case-sensitive.
        var costByLine = costs.ToDictionary(c => c.LineId, StringComparer.Ordinal);

        var lines = new List<LineProfitability>();
        decimal revenue = 0m;
        decimal knownCost = 0m;
        int missing = 0;

        foreach (var item in document.Metadata.Items)
        {
            // Priced lines come from the same items, so a match always exists; if items share a
            // LineId, each gets the first matching net.
            var net = totals.Lines.First(l => l.LineId == item.LineId).Net;
            if (costByLine.TryGetValue(item.LineId, out var cost))
            {
                // For example, quantity 2.5 at unit cost 3.333 gives 8.3325, which rounds to 8.33.
                var lineCost = PricingCalculator.RoundMoney(item.Quantity * cost.UnitCost);
                lines.Add(new LineProfitability(item.LineId, net, lineCost, MarginCalculator.Calculate(net, lineCost)));
                revenue += net;
                knownCost += lineCost;
            }
            else
            {
                lines.Add(new LineProfitability(item.LineId, net, null, null));
                missing += 1;
            }
        }

        // With no costed item the overall margin is null rather than computed from zero revenue
        // and zero cost.
        var overall = lines.Any(l => l.Cost is not null)
            ? MarginCalculator.Calculate(revenue, knownCost)
            : null;

        return new OfferProfitabilityResult(lines, overall, missing);
    }
}
