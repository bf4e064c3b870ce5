/*
 * Checks offer-number patterns built from literal text and brace tokens, renders a number from a
 * pattern for a date, and finds the highest counter already used in the current reset period.
 * Validate accepts only the known date, symbol and counter tokens, with exactly one counter.
 * Format and Highest share the token regex, TokenValue and EffectiveSymbol, so a number that
 * Format renders for a date and symbol fits the regex that Highest builds for that date, symbol
 * and reset. Each validation failure names the input field it concerns.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Infrastructure.Data;

public sealed record OfferNumberingDto(string Pattern, OfferNumberReset Reset, int NextNumber,
    string Preview, string? Symbol = null);

/// <summary>
/// Field holds the input name ("pattern", "symbol", "reset" or "nextNumber") so a caller can attach
/// the message to that field.
/// </summary>
public sealed class OfferNumberingException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}

internal static partial class OfferNumberPattern
{
    /// <summary>
    /// Matches a non-empty brace group with no braces inside, so an empty or nested group such as
    /// "{}" is not treated as a token.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Tokens();

    public static void Validate(OfferNumberingInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Pattern) || input.Pattern.Length > 200
                                                     || input.Pattern.Any(char.IsControl))
        {
            throw new OfferNumberingException("pattern",
                "Podaj wzór o długości do 200 znaków, bez znaków sterujących.");
        }
        var tokens = Tokens().Matches(input.Pattern).Select(m => m.Groups[1].Value).ToList();
        // Removing every matched token leaves only literal text, so any brace still present there
        // is malformed and gets rejected.
        var plain = Tokens().Replace(input.Pattern, "");
        if (plain.Contains('{') || plain.Contains('}')
                                || tokens.Any(t => t is not ("RRRR" or "RR" or "MM" or "SYMBOL")
                                                   && !IsCounter(t)))
        {
            throw new OfferNumberingException("pattern",
                "Dozwolone znaczniki: {RRRR}, {RR}, {MM}, {SYMBOL} i licznik, np. {NNN} (do 10 cyfr).");
        }
        if (tokens.Count(IsCounter) != 1)
        {
            throw new OfferNumberingException("pattern",
                "Wzór musi zawierać dokładnie jeden licznik, np. {NNN}.");
        }
        // A null symbol passes; otherwise it must have at most 16 characters and no control
        // characters or braces.
        if (input.Symbol is { Length: > 16 } || input.Symbol is not null
                                             && input.Symbol.Any(c => char.IsControl(c)
                                                                      || c is '{' or '}'))
        {
            throw new OfferNumberingException("symbol", "Symbol stanowiska może mieć do 16 znaków.");
        }
        if (!Enum.IsDefined(input.Reset))
            throw new OfferNumberingException("reset", "Wybierz sposób resetowania licznika.");
        // Without a year token, nothing in a number separates one period from the next, so Highest
        // could not limit its search to the current period.
        if (input.Reset != OfferNumberReset.Never && tokens.All(t => t is not ("RRRR" or "RR")))
        {
            throw new OfferNumberingException("pattern",
                "Reset licznika wymaga roku we wzorze ({RRRR} lub {RR}).");
        }
        if (input.Reset is OfferNumberReset.Monthly && !tokens.Contains("MM"))
        {
            throw new OfferNumberingException("pattern",
                "Reset miesięczny wymaga także miesiąca ({MM}) we wzorze.");
        }
        // Accepted range is 1 to int.MaxValue - 1.
        if (input.NextNumber is <= 0 or >= int.MaxValue)
        {
            throw new OfferNumberingException("nextNumber",
                $"Podaj liczbę od 1 do {int.MaxValue - 1}.");
        }
    }

    /// <summary>
    /// A blank or null symbol becomes "ST1"; otherwise " ab " becomes "AB".
    /// </summary>
    public static string EffectiveSymbol(string? symbol)
        => string.IsNullOrWhiteSpace(symbol) ? "ST1" : symbol.Trim().ToUpperInvariant();

    /// <summary>
    /// A counter is one to ten N's, and its length is the zero-padding width.
    /// </summary>
    private static bool IsCounter(string token)
        => token.Length is >= 1 and <= 10 && token.All(c => c == 'N');

    private static string TokenValue(string token, DateTime date, string symbol) => token switch
    {
        "RRRR" => date.ToString("yyyy", CultureInfo.InvariantCulture),
        "RR" => date.ToString("yy", CultureInfo.InvariantCulture),
        "MM" => date.ToString("MM", CultureInfo.InvariantCulture),
        "SYMBOL" => EffectiveSymbol(symbol),
        _ => throw new InvalidOperationException()
    };

    /// <summary>
    /// For number 7, {NNN} renders as 007; a wider number is not cut, so 1234 stays 1234.
    /// </summary>
    public static string Format(string pattern, DateTime date, int number, string? symbol = null)
        => Tokens().Replace(pattern, m => IsCounter(m.Groups[1].Value)
            ? number.ToString(new string('0', m.Groups[1].Value.Length), CultureInfo.InvariantCulture)
            : TokenValue(m.Groups[1].Value, date, symbol!));

    // Najwyższa liczba licznika wśród istniejących numerów o dopasowującym się okresie.
    public static int Highest(string pattern, DateTime date, OfferNumberReset reset,
        IEnumerable<string> numbers, string? symbol = null)
    {
        // Builds an anchored regex that mirrors the pattern token by token.
        var regex = "^";
        var pos = 0;
        foreach (Match token in Tokens().Matches(pattern))
        {
            regex += Regex.Escape(pattern[pos..token.Index]);
            var name = token.Groups[1].Value;
            // The counter is captured and SYMBOL is pinned to the effective symbol. Monthly pins
            // year and month to the given date, Yearly pins the year and lets MM be any two
            // digits, and Never lets every date token match any digits.
            regex += IsCounter(name) ? "(?<counter>[0-9]+)"
                     : name == "SYMBOL" ? Regex.Escape(EffectiveSymbol(symbol))
                     : reset != OfferNumberReset.Never
                       && (reset != OfferNumberReset.Yearly || name is not "MM")
                         ? Regex.Escape(TokenValue(name, date, symbol!))
                         : name == "RRRR" ? "[0-9]{4}" : "[0-9]{2}";
            pos = token.Index + token.Length;
        }
        regex += Regex.Escape(pattern[pos..]) + "$";
        // The one-second timeout bounds each match; exceeding it throws
        // RegexMatchTimeoutException.
        var matcher = new Regex(regex, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // A counter too large for int counts as 0, and no match yields 0. For Yearly
        // "{NNN}/{RRRR}" with this year's 005 and 012, the result is 12.
        return numbers.Select(n => matcher.Match(n)).Where(m => m.Success)
            .Select(m => int.TryParse(m.Groups["counter"].Value, CultureInfo.InvariantCulture, out var x) ? x : 0)
            .DefaultIfEmpty(0).Max();
    }
}
