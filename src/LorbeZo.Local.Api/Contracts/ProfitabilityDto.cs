namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wire shape for one line's profitability — cost and the markup/margin
/// percentages, as %.2f decimal strings (no money/percentage ever crosses the
/// wire as a float).
/// </summary>
/// <param name="LineId">The line this entry profiles.</param>
/// <param name="Cost">The line's cost cents, as a %.2f decimal string.</param>
/// <param name="MarkupPercent">
/// Markup percentage as a %.2f decimal string, or <c>"0.00"</c> when the cost is zero.
/// </param>
/// <param name="MarginPercent">
/// Margin percentage — (net - cost) over net, times one hundred — as a %.2f
/// decimal string, or <c>"0.00"</c> when the line net is zero.
/// </param>
public sealed record LineMarginDto(string LineId, string Cost, string MarkupPercent, string MarginPercent);

/// <summary>
/// Wire shape for <see cref="OfferDocumentProfitability"/> — the Text model's
/// derived profitability section of the offer payload: a per-line breakdown
/// plus an offer-level summary.
/// </summary>
/// <param name="Cost">The offer-wide cost summary, as a %.2f decimal string.</param>
/// <param name="Profit">The offer-wide profit summary, as a %.2f decimal string.</param>
/// <param name="MarkupPercent">
/// The offer-wide markup percentage (profit over cost, times one hundred),
/// as a %.2f decimal string, or <c>"0.00"</c> when there is no cost.
/// </param>
/// <param name="MarginPercent">
/// The offer-wide margin percentage (profit over net, times one hundred),
/// as a %.2f decimal string, or <c>"0.00"</c> when there is no net.
/// </param>
/// <param name="LinesWithoutCost">
/// How many of the offer's lines carry no cost yet — excluded from the sums
/// and so from these percentages; a genuine <c>"0"</c> cost is counted in the
/// sums, never here.
/// </param>
/// <param name="Lines">One per line, in line order.</param>
public sealed record ProfitabilityDto(
    string Cost,
    string Profit,
    string MarkupPercent,
    string MarginPercent,
    int LinesWithoutCost,
    IReadOnlyList<LineMarginDto> Lines);
