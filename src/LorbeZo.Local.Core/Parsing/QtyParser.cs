/*
 * Turns free-text quantities such as "12,5 m2" into a decimal rounded to two places. A regex
 * splits the leading number from an optional unit and a trailing dot, and the number then goes
 * through the strict Polish parse in PrecisionMath.
 */
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Numbers;

namespace LorbeZo.Local.Core.Parsing;

public static partial class QtyParser
{
    private static readonly string[] Keywords = ["mb", "m2", "sztuk", "szt", "kpl", "kg", "godz", "m", "l"];
    private static readonly Regex KeywordRegex = BuildKeywordRegex();

    public static ValueTask<OperationResult<decimal>> ParseAsync(string? rawQty)
    {
        return new ValueTask<OperationResult<decimal>>(Parse(rawQty));
    }

    public static OperationResult<decimal> Parse(string? rawQty)
    {
        if (string.IsNullOrWhiteSpace(rawQty))
        {
            return OperationResult<decimal>.Failure("QTY_MISSING", "Missing quantity.");
        }

        // The number group is greedy and can keep a trailing dot, so "12." is rejected while "12
        // m." parses as 12.
        var match = KeywordRegex.Match(rawQty.Trim());
        // The specific error code from the strict parse is dropped, so every failure reaches
        // callers as QTY_UNPARSEABLE.
        if (!match.Success || !PrecisionMath.TryParseStrictPlDecimal(match.Groups["number"].Value, out var qty, out _, out var errorCode))
        {
            return OperationResult<decimal>.Failure("QTY_UNPARSEABLE", "Unable to parse quantity.");
        }

        // For example, "1,005 kg" parses to 1.005 and is returned as 1.01.
        return OperationResult<decimal>.Success(decimal.Round(qty, 2, MidpointRounding.AwayFromZero));
    }

    // A number, optionally followed by one of Keywords (longest first) and a dot.
    private static Regex BuildKeywordRegex() => new(
        $@"^(?<number>[0-9][0-9.,]*)\s*(?:{string.Join('|', Keywords.Select(Regex.Escape))})?\.?$", RegexOptions.IgnoreCase);
}
