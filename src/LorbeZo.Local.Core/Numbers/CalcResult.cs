using System.Globalization;

namespace LorbeZo.Local.Core.Numbers;

/// <summary>A calculated total, compared with a reference total to the grosz.</summary>
public sealed record CalcResult(decimal TotalAmount)
{
    /// <summary>
    /// The comparison rule belongs to PrecisionMath.AreEqual, not to this record.
    /// </summary>
    public bool MatchesGoldenTotal(decimal golden) => PrecisionMath.AreEqual(TotalAmount, golden);
}

/// <summary>
/// Null is parsed as an empty string and so throws FormatException. NumberStyles.Number also
/// accepts "1,234.5" as 1234.5.
/// </summary>
public static class DecimalHelper
{
    /// <summary>Parses a number written with a dot as the decimal separator.</summary>
    public static decimal ParseInvariant(string? raw) =>
        decimal.Parse(raw ?? "", NumberStyles.Number, CultureInfo.InvariantCulture);
}
