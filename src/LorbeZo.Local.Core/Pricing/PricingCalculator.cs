/*
 * Prices offer items. Each line is validated, and its net comes from quantity, unit net price and
 * discount, rounded to cents. Lines are grouped by tax code, and VAT is computed once per group on
 * the group's summed net, then rounded. Offer net and VAT are sums over the groups, so VAT
 * rounding happens per group, not per line.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Pricing;

public static class PricingCalculator
{
    public static OfferTotals Calculate(IEnumerable<OfferItem> items)
    {
        var lines = items.Select(CalculateLine).ToList();
        // OfferItem.TaxCode == TaxRate.Code, więc grupujemy po nim bez tablicy mapującej.
        var vat = lines
            .GroupBy(l => l.TaxCode, StringComparer.Ordinal)
            .Select(g =>
            {
                // Every code here already passed TryGet in CalculateLine, so Get receives only
                // known codes.
                TaxRate rate = TaxRates.Get(g.Key);
                decimal net = g.Sum(l => l.Net);
                return new VatGroup(rate.Code, rate.Label, rate.Rate, net, RoundMoney(net * rate.Rate));
            })
            // Najwyższa stawka pierwsza; przy równej stawce kolejność według kodu.
            .OrderByDescending(g => g.VatRate)
            .ThenBy(g => g.TaxCode, StringComparer.Ordinal)
            .ToList();
        // Every line falls in exactly one group, so this equals the sum of line nets.
        decimal net = vat.Sum(g => g.Net);
        decimal vatAmount = vat.Sum(g => g.Vat);
        return new OfferTotals(lines, vat, net, vatAmount, net + vatAmount);
    }

    public static LineTotal CalculateLine(OfferItem item)
    {
        // Zero quantity is allowed, and a discount of 1 gives a zero net.
        if (item.Quantity < 0) throw new PricingException($"Pozycja {item.LineId}: ilość nie może być ujemna.");
        if (item.DiscountRate < 0 || item.DiscountRate > 1) throw new PricingException($"Pozycja {item.LineId}: rabat musi mieścić się w przedziale 0–100%.");
        if (!TaxRates.TryGet(item.TaxCode, out _)) throw new PricingException($"Pozycja {item.LineId}: nieznane oznaczenie VAT „{item.TaxCode}”.");

        decimal undiscounted = item.Quantity * item.UnitPriceNet;
        decimal netBeforeDiscount = RoundMoney(undiscounted);
        // The discount applies to the unrounded product, and Discount is the difference of the two
        // rounded values, so NetBeforeDiscount minus Discount equals Net exactly. For example, 3 ×
        // 3.335 = 10.005 gives 10.01; 10% off gives 9.0045, which is 9.00, so Discount is 1.01.
        decimal net = RoundMoney(undiscounted * (1m - item.DiscountRate));
        return new LineTotal(item.LineId, netBeforeDiscount, netBeforeDiscount - net, net, item.TaxCode);
    }

    /// <summary>
    /// Midpoints go away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

/// <summary>Wynik wyceny jednej pozycji — czysta arytmetyka.</summary>
public sealed record LineTotal(string LineId, decimal NetBeforeDiscount, decimal Discount, decimal Net, string TaxCode);

/// <summary>Podatek jednej grupy stawek.</summary>
public sealed record VatGroup(string TaxCode, string Label, decimal VatRate, decimal Net, decimal Vat);
