/*
 * Converts decimals to long integers at a fixed number of decimal places so EF Core can store
 * them, with four places for prices and rates and three for quantities. ToScaled rejects extra
 * decimal places instead of rounding them, and FromScaled reverses it exactly.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace LorbeZo.Local.Infrastructure.Data;

public static class ScaledDecimal
{
    public const int PriceScale = 4;
    public const int QuantityScale = 3;
    public const int RateScale = 4;

    /// <summary>
    /// At scale 3, 12.345 becomes 12345, but 12.3456 gives 12345.6 and throws. A result outside the
    /// long range makes the cast throw OverflowException.
    /// </summary>
    public static long ToScaled(decimal value, int scale)
    {
        var multiplier = Pow10(scale);
        var scaled = value * multiplier;
        if (scaled != decimal.Truncate(scaled))
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Wartość ma więcej niż {scale} miejsc po przecinku.");
        return (long)scaled;
    }

    public static decimal FromScaled(long value, int scale) => (decimal)value / Pow10(scale);

    /// <summary>
    /// RateScale equals PriceScale, so it takes the first arm; scales without an arm go through
    /// double Math.Pow.
    /// </summary>
    private static decimal Pow10(int scale) => scale switch
    {
        PriceScale => 10_000m,
        QuantityScale => 1_000m,
        _ => (decimal)Math.Pow(10, scale)
    };

    public static ValueConverter<decimal, long> Converter(int scale) => new(
        v => ToScaled(v, scale),
        v => FromScaled(v, scale));

    /// <summary>
    /// Null passes through unchanged in both directions.
    /// </summary>
    public static ValueConverter<decimal?, long?> NullableConverter(int scale) => new(
        v => v == null ? null : ToScaled(v.Value, scale),
        v => v == null ? null : FromScaled(v.Value, scale));
}
