using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Ai;

public sealed record CleanText(string Text, IReadOnlyList<TextProblem> Problems, IReadOnlyList<string> Removed)
{
    /// <summary>
    /// Removed entries never affect this; only problems do.
    /// </summary>
    public bool Usable => Problems.Count == 0;
}

/// <summary>
/// Czysta transformacja wyjścia modelu do wklejenia w Wordzie. BEZ sidecarów i I/O — testowalne
/// bezpośrednio. [Clean] usuwa powitania, literały typu "[Twoje imię]", zwroty pożegnalne i emoji
/// oraz ocenia, czy tekst nadaje się do wstawienia; [StripLineMarkers] zdejmuje numerację i punktory
/// z linii; [ShapeSingleLineRewrite] nadaje kształt odpowiedzi na przepisanie fragmentu.
/// </summary>
public static partial class AiTextCleaner
{
    // "[1] odpowiedź": model czasem powtarza na początku linii numer wiersza z wejścia.
    // Zdejmowany bezwarunkowo.
    [GeneratedRegex(@"^\s*\[\d+\]\s*")]
    private static partial Regex EchoedNumber();

    // Ponumerowanie ("1.", "2)") lub punktor ("-", "*", "•") na początku linii.
    [GeneratedRegex(@"^\s*([-*•]|\d+[.)])\s+")]
    private static partial Regex LineMarker();

    /// <summary>Czy znak należy do alfabetu łacińskiego.</summary>
    private static bool IsLatin(char ch) =>
        ch < 0x0250 || (ch >= 0x1E00 && ch <= 0x1EFF);   // Basic Latin … Latin Extended-B + Latin Extended Additional

    /// <summary>Powitanie ("Szanowni Państwo,", "Dzień dobry") jako osobna krótka linia.</summary>
    [GeneratedRegex(@"^(szanown\w*|drodz\w*|drog\w*|dzień dobry|witam|witaj\w*)\b[^.!?]{0,60}[,!]?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Greeting();

    // Powitanie na początku tekstu sklejone ze zdaniem ("Szanowni Państwo, oferujemy…").
    [GeneratedRegex(@"^((szanown\w*|drodz\w*|drog\w*)\s+(pan\w*|państw\w*|klien\w*)|dzień dobry|witam\w*)\b[^,.!?\n]{0,30},\s*",
        RegexOptions.IgnoreCase)]
    private static partial Regex InlineGreeting();

    // Zwrot pożegnalny lub podpis zespołu jako osobna linia.
    [GeneratedRegex(@"^(z poważaniem|pozdrawiam\w*|pozdrawiamy|z wyrazami szacunku|z góry dziękuj\w*|życzymy\b.*|–?\s*zespół\b[^.!?]{0,60}(?=,?$))[,.!]?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex SignOff();

    // Linia złożona wyłącznie z nawiasów typu "[nazwa firmy]".
    [GeneratedRegex(@"^\[[^\]]{2,60}\](\s*\[[^\]]{2,60}\])*$")]
    private static partial Regex PlaceholderLine();

    // "[Twoje imię]", "[nazwa firmy]" itp. w treści.
    [GeneratedRegex(@"\[(twoje|imię|imie|nazwa|dane|podpis|numer|adres|telefon|e-?mail)[^\]]{0,50}\]",
        RegexOptions.IgnoreCase)]
    private static partial Regex Placeholder();

    // Emoji: surogaty, symbole z zakresu U+2600–U+27BF i selektor wariantu.
    [GeneratedRegex(@"\p{Cs}|[\u2600-\u27BF]|\uFE0F")]
    private static partial Regex Emoji();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultipleBlankLines();

    // Echo promptu: nagłówki "POLECENIE (", "KONTEKST:", "DANE (" itp. na początku linii.
    [GeneratedRegex(@"(^|\n)\s*(POLECENIE|ZAZNACZONY FRAGMENT|KONTEKST|DANE|KOŃCÓWKA)\s*(\(|:)",
        RegexOptions.IgnoreCase)]
    private static partial Regex PromptEcho();

    public static CleanText Clean(string text, bool keepGreeting = false)
    {
        List<string> removed = [];
        List<string> lines = [.. text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')];
        List<string> keep = [];
        foreach (var rawLine in lines)
        {
            // TrimEnd makes whitespace-only lines empty, so the blank-line collapse below treats
            // them as blank.
            string line = rawLine.TrimEnd();
            // t is used only for matching and for the removed list. The kept line keeps its
            // Markdown.
            string t = line.Trim().Trim('*', '_', ' ');   // model owija "[Twoje imię]" w oznaczenie Markdown
            // keepGreeting: powitanie zostaje; pożegnania i linie z samych placeholderów są nadal usuwane.
            if ((!keepGreeting && Greeting().IsMatch(t))
                || SignOff().IsMatch(t)
                || PlaceholderLine().IsMatch(t))
            {
                removed.Add(t);
                continue;
            }
            keep.Add(line);
        }
        // powitanie sklejone ze zdaniem w pierwszym wierszu ("Drodzy Klienci, oferujemy");
        // reszta zaczyna się wtedy wielką literą.
        string result = string.Join('\n', keep).TrimStart();
        if (!keepGreeting)
        {
            var m = InlineGreeting().Match(result);
            if (m.Success)
            {
                removed.Add(m.Value.Trim());
                // The match already took the comma and the following spaces, so rest starts at the
                // first word: "Drodzy Klienci, oferujemy" → "Oferujemy".
                string rest = result[m.Length..];
                result = rest.Length == 0
                    ? rest
                    : char.ToUpper(rest[0], CultureInfo.GetCultureInfo("pl-PL")) + rest[1..];
            }
        }
        // Placeholders are removed after the greeting step and leave their surrounding spaces.
        // Each removed one is recorded.
        result = Placeholder().Replace(result, m => { removed.Add(m.Value); return ""; });
        result = Emoji().Replace(result, "");
        // najwyżej jedna pusta linia między akapitami
        result = MultipleBlankLines().Replace(result, "\n\n").Trim();

        // The checks are independent, so several problems can be reported together, and any one
        // makes the text unusable.
        List<TextProblem> problems = [];
        if (result.Length == 0)
            problems.Add(TextProblem.Empty);
        if (PromptEcho().IsMatch(result))
            problems.Add(TextProblem.PromptEcho);
        // litera spoza alfabetu łacińskiego (np. chińska, arabska, cyrylica) oznacza,
        // że model przeszedł na inny język.
        if (result.Any(ch => char.IsLetter(ch) && !IsLatin(ch)))
            problems.Add(TextProblem.ForeignScript);

        return new CleanText(result, problems, removed);
    }

    /// <summary>Zdejmuje z każdej linii echo numeru wiersza, a gdy oryginał nie miał punktorów
    /// ani numeracji — także punktory i numerację.</summary>
    public static string StripLineMarkers(string text, string original)
    {
        // One marked line anywhere in the original keeps markers in every line of the text.
        bool originalHasMarkers = original.ReplaceLineEndings("\n").Split('\n').Any(l => LineMarker().IsMatch(l));
        return string.Join('\n', text.ReplaceLineEndings("\n").Split('\n').Select(line =>
        {
            // The echoed number goes first, so "[2] - tekst" also loses the bullet when markers
            // are stripped.
            line = EchoedNumber().Replace(line, "");
            return originalHasMarkers ? line : LineMarker().Replace(line, "");
        }));
    }

    /// <summary>Czy pierwsza niepusta linia zaczyna się od powitania (samodzielnego lub
    /// sklejonego ze zdaniem).</summary>
    public static bool HasGreeting(string text)
    {
        // Empty or all-blank text gives "", which matches neither pattern.
        string first = text.ReplaceLineEndings("\n").Split('\n')
            .Select(l => l.Trim().Trim('*', '_', ' ')).FirstOrDefault(l => l.Length > 0) ?? "";
        return Greeting().IsMatch(first) || InlineGreeting().IsMatch(first);
    }

    /// <summary>Kształt odpowiedzi na przepisanie fragmentu: jedna niepusta linia — zwracana
    /// bez markerów (jak w <see cref="StripLineMarkers"/>); kilka linii, wszystkie z punktorem lub
    /// numerem — ujednolicone do "- "; w pozostałych przypadkach tekst bez echa numerów.</summary>
    public static string ShapeSingleLineRewrite(string text, string original)
    {
        // Echoed numbers are removed before counting, so a line holding only "[3]" counts as
        // blank.
        var lines = text.ReplaceLineEndings("\n").Split('\n')
            .Select(l => EchoedNumber().Replace(l, "").TrimEnd()).ToList();
        var nonBlank = lines.Where(l => l.Trim().Length > 0).ToList();
        if (nonBlank.Count == 1)
            return StripLineMarkers(nonBlank[0], original);
        // Blank lines between items are dropped and every marker becomes "- ", even when the
        // original had none: "1. a\n2) b" → "- a\n- b".
        if (nonBlank.Count > 1 && nonBlank.All(l => LineMarker().IsMatch(l)))
            return string.Join('\n', nonBlank.Select(l => "- " + LineMarker().Replace(l, "")));
        // Inner blank lines and any markers stay here. Text with no non-blank line yields "".
        return string.Join('\n', lines).Trim();
    }
}
