/*
 * Defines a fixed table of allowed VAT rates and looks rates up by exact code, using a dictionary
 * built once from All when the type initializes.
 */
namespace LorbeZo.Local.Core.Pricing;

public sealed record TaxRate(string Code, decimal Rate, string Label, string Description);

/// <summary>Dozwolone stawki VAT od v1. Brak stawki w tabeli = <see cref="ToConfirm"/>, nie zgadywanie.</summary>
public static class TaxRates
{
    public const string ToConfirm = "?";

    public static readonly IReadOnlyList<TaxRate> All =
    [
        new("23", 0.23m, "23%", "Stawka podstawowa"),
        new("8", 0.08m, "8%", "Stawka obniżona"),
        new("5", 0.05m, "5%", "Stawka obniżona"),
        new("0", 0m, "0%", "Stawka 0%"),
        new("zw", 0m, "zw.", "Zwolnione z VAT"),
        new("np", 0m, "np.", "Nie podlega VAT"),
        new("oo", 0m, "o.o.", "Odwrotne obciążenie"),
        new(ToConfirm, 0m, "do potwierdzenia", "Stawka do potwierdzenia przez handlowca — oferta nie może być gotowa"),
    ];

    /// <summary>
    /// Ordinal keys make lookup case-sensitive, so "ZW" is not found while "zw" is; ToDictionary
    /// throws during type initialization if two entries share a code.
    /// </summary>
    private static readonly Dictionary<string, TaxRate> ByCode = All.ToDictionary(t => t.Code, StringComparer.Ordinal);

    public static bool TryGet(string code, out TaxRate rate) => ByCode.TryGetValue(code, out rate!);

    /// <summary>
    /// Throws ArgumentException for an unknown code, where TryGet returns false instead.
    /// </summary>
    public static TaxRate Get(string code) => TryGet(code, out var rate)
        ? rate
        : throw new ArgumentException($"Nieznane oznaczenie VAT: {code}", nameof(code));
}
