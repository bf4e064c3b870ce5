using System.Globalization;
using LorbeZo.Local.Core;

namespace LorbeZo.Local.Api.Contracts;

// Parsowanie i formatowanie liczb z pól formularzy.
public static class DecimalInput
{
    // AllowLeadingSign dopuszcza ujemny znak („-0,05"), kultura INVARIANT.
    private const NumberStyles Style = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

    // Inwariantne wersje (kropka jako rozdzielnik dziesiętny) — do wartości pól `value=...`.
    public static string? Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    public static string? Quantity(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    // Brak wartości => null.
    public static string? Price(decimal? value) => value?.ToString("0.00##", CultureInfo.InvariantCulture);

    // Pusty tekst => null; nieznana wartość => błąd walidacji dla pola.
    public static T? ParseEnum<T>(string? text, string field) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // TryParse also accepts numeric text such as "7"; IsDefined rejects values without a named
        // member.
        if (Enum.TryParse<T>(text, true, out var value) && Enum.IsDefined(value))
            return value;
        var errors = new Dictionary<string, string[]>
        {
            [field] = [$"Nieznana wartość: {text}."],
        };
        throw new DomainValidationException(errors);
    }

    // Pusty / niepoprawny tekst => null. Spacje (także niełamliwe, 0xA0 i wąskie 0x202F — często z
    // kopiowania "2 000,00") WEWNĄTRZ liczby są wyrzucane, a przecinek działa jak kropka.
    public static decimal? Parse(string? text, string field, ValidationErrors errors, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            if (required)
                errors.Add(field, "To pole jest wymagane.");
            return null;
        }
        // Removing every space turns "2 000,00" into "2000.00". A comma is always read as the
        // decimal mark, so "1.234,5" becomes "1.234.5" and fails.
        var normalized = new string(text!.Where(c => !char.IsWhiteSpace(c) && c is not ('\u00A0' or '\u202F')).ToArray())
            .Replace(',', '.');
        // Style has no thousands or surrounding-whitespace flags, so only one sign and one decimal
        // point get through.
        if (decimal.TryParse(normalized, Style, CultureInfo.InvariantCulture, out var value))
            return value;
        errors.Add(field, "Podaj liczbę, np. 25,50.");
        return null;
    }

    // Stawka procentowa `27` / `27,5` => 0,27 / 0,275. Pusty => null.
    public static decimal? ParsePercent(string? text, string field, ValidationErrors errors)
    {
        var v = Parse(text, field, errors);
        // "27,5" gives 27.5 / 100 = 0.275. A parse failure is already recorded by Parse.
        return v is null ? null : v.Value / 100m;
    }
}
