using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Core.Imports;

/// <summary>
/// Wynik normalizacji liczby. <paramref name="Value"/> jest
/// zaokrąglony do <see cref="ImportValues.PriceDecimals"/> miejsc; <c>null</c> przy <paramref name="Problem"/>.
/// </summary>
public readonly record struct ParsedNumber(decimal? Value, NumberProblem Problem);

/// <summary>
/// Normalizacja wartości przywożonych z plików — bez I/O, deterministycznie:
/// liczby (<see cref="ParseNumber"/>, <see cref="DetectSeparator"/>) i stawki VAT (<see cref="ParseTaxCode"/>).
/// </summary>
public static partial class ImportValues
{
    /// <summary>Dokładność cen przywiezionych z pliku — 4 miejsca, bez zaokrąglania do grosza.</summary>
    public const int PriceDecimals = 4;

    /// <summary>
    /// Zamienia komórkę na liczbę: natywną liczbę używa wprost (arkusz zapisał wartość końcową);
    /// tekst czyści (zł/PLN, spacje), rozpoznaje znak minus, odróżnia "-"/"—" (= brak liczby) od liczby
    /// (wg <paramref name="separator"/>), dopuszcza separator tysięcy w grupach po trzy cyfry
    /// (np. "1.234,56" → 1234,56), a zapis z samym separatorem tysięcy (np. "1.234") oznacza jako niejednoznaczny.
    /// Wynik zawsze zaokrąglony do <see cref="PriceDecimals"/>.
    /// Pusta komórka/sam łącznik = brak liczby (<c>null</c>, <c>None</c>), arkusz nic nie zapisał — nie błąd.
    /// </summary>
    public static ParsedNumber ParseNumber(SheetCell cell, DecimalSeparator separator)
    {
        // A native number was stored by the sheet as a final value, so the separator setting is
        // ignored and only rounding applies.
        if (cell.Number is decimal d)
            return new ParsedNumber(Math.Round(d, PriceDecimals, MidpointRounding.AwayFromZero), NumberProblem.None);

        // The currency suffix is cut before the spaces go, then ordinary, no-break and narrow
        // no-break spaces are dropped: "1 234,56 zł" becomes "1234,56".
        string t = Currency().Replace(cell.Text.Trim(), "");
        t = new string(t.Where(ch => ch is not (' ' or '\u00A0' or '\u202F')).ToArray());
        // A blank cell or a lone dash means the sheet wrote nothing: null with None, not an error.
        if (t.Length == 0 || t is "-" or "—")
            return new ParsedNumber(null, NumberProblem.None);
        // Only one leading minus is taken. The rest must then be digits and separators only, so
        // "--5" and "5-" end as Invalid.
        bool neg = t.StartsWith('-');
        if (neg) t = t[1..];
        if (!Digits().IsMatch(t)) return new ParsedNumber(null, NumberProblem.Invalid);
        char dec = separator == DecimalSeparator.Comma ? ',' : '.',
             other = separator == DecimalSeparator.Comma ? '.' : ',';
        int decCount = t.Count(ch => ch == dec), otherCount = t.Count(ch => ch == other);
        // Two decimal separators, e.g. "1,2,3" read with Comma, can never be a number.
        if (decCount > 1) return new ParsedNumber(null, NumberProblem.Invalid);
        if (otherCount > 0)
        {
            // Separator tysięcy dopuszczalny tylko w części całkowitej, w grupach po trzy cyfry.
            string check = decCount == 1 ? t[..t.IndexOf(dec)] : t;
            // The integer part must be 1–3 digits followed by whole groups of three. With Comma,
            // "1.234.567,89" passes and "12.34,5" fails.
            if (!Regex.IsMatch(check, $@"^\d{{1,3}}(\{other}\d{{3}})+$"))
                return new ParsedNumber(null, NumberProblem.Invalid);
            // A single thousands group with no decimal part reads either way, so "1.234" is
            // Ambiguous. "1.234.567" has two groups and is taken as 1234567.
            if (decCount == 0 && otherCount == 1)
                return new ParsedNumber(null, NumberProblem.Ambiguous);                          // tylko tysiące: 1.234 — nie zgaduję
            t = t.Replace(other.ToString(), "", StringComparison.Ordinal);
        }
        // The sign was removed earlier, so only a decimal point is allowed here. Parsing is
        // culture-independent once the decimal separator is mapped to '.'.
        if (!decimal.TryParse(t.Replace(dec, '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var magnitude))
            return new ParsedNumber(null, NumberProblem.Invalid);
        // For example "-1,23456" with Comma gives -1.2346, rounded away from zero to four places.
        return new ParsedNumber(Math.Round(neg ? -magnitude : magnitude, PriceDecimals, MidpointRounding.AwayFromZero), NumberProblem.None);
    }

    /// <summary>Heurystyka separatora dziesiętnego: głosują liczby z jednym lub dwoma miejscami po
    /// przecinku albo kropce; przy remisie lub braku głosów <see cref="DecimalSeparator.Comma"/>.</summary>
    public static DecimalSeparator DetectSeparator(IEnumerable<string> texts)
    {
        // Only one or two decimal places vote: "12,5" votes comma and "3.75" votes dot. "1,234"
        // does not vote because it could be thousands.
        int votesComma = 0, votesDot = 0;
        foreach (string t in texts.Select(t => t.Trim()))
        {
            if (CommaDecimal().IsMatch(t)) votesComma++;
            else if (DotDecimal().IsMatch(t)) votesDot++;
        }
        return votesDot > votesComma ? DecimalSeparator.Dot : DecimalSeparator.Comma;
    }

    /// <summary>
    /// Stawka VAT z pliku: procent (ze znakiem % lub bez), zapis ułamkowy (0,23)
    /// i etykiety (zw = zwolnione, o.o = odwrotne obciążenie, np = nie podlega).
    /// <c>null</c> oznacza stawkę nieznaną w <see cref="TaxRates"/>.
    /// </summary>
    public static string? ParseTaxCode(string text)
    {
        // "23 %" becomes "23" and "Zw." becomes "zw". The trailing dot is trimmed, so "o.o."
        // matches the "o.o" label.
        string t = text.Trim().ToLowerInvariant().Replace("%", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal).TrimEnd('.');
        t = t switch
        {
            "o.o" or "oo" or "odwrotneobciążenie" => "oo",
            "zw" or "zwolniony" or "zwolnione" => "zw",
            "np" or "niepodlega" => "np",
            "0,23" or "0.23" => "23",
            "0,08" or "0.08" => "8",
            "0,05" or "0.05" => "5",
            _ => t,
        };
        // TaxRates.ToConfirm is never returned for a file value; it gives null, the same as an
        // unknown rate.
        return t != TaxRates.ToConfirm && TaxRates.TryGet(t, out _) ? t : null;
    }

    /// <summary>
    /// The suffix is only stripped at the end and in any case, with an optional dot. A leading "PLN
    /// 12" is not stripped and fails the digit check.
    /// </summary>
    [GeneratedRegex(@"\s*(zł|zl|pln)\.?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Currency();
    /// <summary>
    /// This admits any mix of digits, dots and commas; grouping and separator counts are checked
    /// afterwards.
    /// </summary>
    [GeneratedRegex(@"^[0-9.,]+$")]                       // pre-walidacja wzorca
    private static partial Regex Digits();
    [GeneratedRegex(@"^\d+,\d{1,2}$")]
    private static partial Regex CommaDecimal();
    [GeneratedRegex(@"^\d+\.\d{1,2}$")]
    private static partial Regex DotDecimal();
}
