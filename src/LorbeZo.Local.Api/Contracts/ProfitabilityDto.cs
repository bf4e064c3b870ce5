namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wire shape for one line's profitability — cost and the markup/margin
/// percentages, as decimal strings (no money/percentage ever crosses the
/// wire as a float).
/// </summary>
/// <param name="LineId">The line this entry profiles.</param>
/// <param name="Cost">The line's cost, as a %.2f decimal string, or null when the line has no cost.</param>
/// <param name="MarkupPercent">
/// Markup percentage as a decimal string, or null when the line has no cost or it is zero.
/// </param>
/// <param name="MarginPercent">
/// Margin percentage — (net - cost) over net, times one hundred — as a
/// decimal string, or null when the line has no cost or its net is zero.
/// </param>
public sealed record LineMarginDto(string LineId, string Cost, string MarkupPercent, string MarginPercent);

/// <summary>
/// Wire shape for <see cref="Core.Pricing.OfferProfitabilityResult"/> — the
/// derived profitability section of the offer payload: a per-line breakdown
/// plus an offer-level summary.
/// </summary>
/// <param name="Cost">The offer-wide cost summary, as a %.2f decimal string, or null when no line has a cost.</param>
/// <param name="Profit">The offer-wide profit summary, as a %.2f decimal string, or null when no line has a cost.</param>
/// <param name="MarkupPercent">
/// The offer-wide markup percentage (profit over cost, times one hundred),
/// as a decimal string, or null when there is no cost.
/// </param>
/// <param name="MarginPercent">
/// The offer-wide margin percentage (profit over net, times one hundred),
/// as a decimal string, or null when there is no cost or no net.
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
