/*
 * Compares decimal amounts at cent precision and parses Polish-style decimal strings under strict
 * rules. Either a comma or a dot may mark the decimal part, but a dot is accepted only when one or
 * two digits follow it, so dotted thousands groups are refused. Every rounding here sends
 * midpoints away from zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Numbers;

public static partial class PrecisionMath
{
    private static readonly Regex PlDecimalPattern = PlDecimalPatternFactory();
    private static readonly Regex IntegerCommaDecimalPattern = IntegerCommaDecimalPatternFactory();
    private static readonly Regex IntegerDotDecimalPattern = IntegerDotDecimalPatternFactory();

    /// <summary>
    /// Equal when both sides round to the same cent: 1.005 and 1.01 both become 1.01, while 1.004
    /// becomes 1.00 and differs.
    /// </summary>
    public static bool AreEqual(decimal left, decimal right)
    {
        return Math.Round(left, 2, MidpointRounding.AwayFromZero) == Math.Round(right, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The golden-total check must pass in both directions, so a one-sided match does not count as
    /// equality.
    /// </summary>
    public static bool AreEqual(CalcResult left, CalcResult right)
    {
        return left.MatchesGoldenTotal(right.TotalAmount) && right.MatchesGoldenTotal(left.TotalAmount);
    }

    public static bool TryParseStrictPlDecimal(string? raw, out decimal value, out string? normalized, out string? errorCode)
    {
        value = 0m;
        normalized = null;
        errorCode = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            errorCode = "VALUE_MISSING";
            return false;
        }

        var trimmed = raw.Trim();
        if (!PlDecimalPattern.IsMatch(trimmed))
        {
            errorCode = "VALUE_UNPARSEABLE_NUMBER";
            return false;
        }

        // A dot is allowed only as the single decimal mark with one or two digits after it:
        // "12.50" passes, while "1.234" and "1,234.5" are refused as thousands-style input.
        if (trimmed.Contains('.') && !IntegerDotDecimalPattern.IsMatch(trimmed))
        {
            errorCode = "FORMAT_BRITISH_THOUSANDS";
            return false;
        }

        // Commas become dots, so "12,5" parses as 12.5 and "1,234" as 1.234. Input with several
        // marks, such as "1,2,3", fails the parse below, and normalized keeps the dotted string on
        // that failure.
        normalized = trimmed.Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            errorCode = "VALUE_UNPARSEABLE_NUMBER";
            return false;
        }

        return true;
    }

    public static string NormalizeNumericString(string? raw, int scale)
    {
        // decimal.Round throws when scale is negative or above 28. With scale 2, a value of 2.345
        // gives "2.35".
        return decimal.Round(DecimalHelper.ParseInvariant(raw), scale, MidpointRounding.AwayFromZero)
            .ToString($"F{scale}", CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"^[0-9.,]+$")]
    private static partial Regex PlDecimalPatternFactory();

    [GeneratedRegex(@"^\d+,\d{1,2}$")]
    private static partial Regex IntegerCommaDecimalPatternFactory();

    [GeneratedRegex(@"^\d+\.\d{1,2}$")]
    private static partial Regex IntegerDotDecimalPatternFactory();
}
