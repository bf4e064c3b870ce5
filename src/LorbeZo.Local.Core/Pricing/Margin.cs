namespace LorbeZo.Local.Core.Pricing;

/// <summary>Koszt jednej pozycji oferty (cena zakupu netto za jednostkę) i skąd pochodzi.</summary>
public sealed record OfferCostLine(string LineId, decimal UnitCost, string? Source);

/// <summary>Rentowność całej oferty: pozycje, marża pozycji z kosztem i liczba pozycji bez kosztu.</summary>
public sealed record OfferProfitabilityResult(IReadOnlyList<LineProfitability> Lines, Margin? Total, int LinesWithoutCost);

/// <summary>Netto pozycji, jej koszt (null = nieznany) i marża.</summary>
public sealed record LineProfitability(string LineId, decimal Net, decimal? Cost, Margin? Margin);

/// <summary>
/// Zysk z przychodu netto względem kosztu. Narzut = zysk / koszt, marża = zysk / przychód,
/// jako ułamki (0.25 = 25%); null, gdy dzielnik jest zerem.
/// </summary>
public sealed record Margin(decimal Revenue, decimal Cost, decimal Profit, decimal? MarkupRate, decimal? MarginRate);

/// <summary>
/// For example, revenue 125 and cost 100 give profit 25, markup 0.25 and margin 0.2. Nothing is
/// rounded.
/// </summary>
public static class MarginCalculator
{
    /// <summary>
    /// A zero cost gives a null markup and zero revenue gives a null margin. A loss gives negative
    /// rates.
    /// </summary>
    public static Margin Calculate(decimal revenue, decimal cost)
    {
        var profit = revenue - cost;
        return new Margin(
            revenue,
            cost,
            profit,
            cost == 0m ? null : profit / cost,
            revenue == 0m ? null : profit / revenue);
    }
}
