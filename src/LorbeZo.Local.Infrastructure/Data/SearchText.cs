using System.Text;

namespace LorbeZo.Local.Infrastructure.Data;

public static class SearchText
{
    public static string Normalize(string? text)
    {
        // Null, empty or whitespace-only input gives an empty string, so both query builders then
        // return null.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // 'ł' has no FormD decomposition, so it is replaced by hand. FormD splits other accented
        // letters into a base letter and a non-spacing mark, and the loop drops the mark.
        var folded = text.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(folded.Length);
        var lastWasSpace = false;
        foreach (var c in folded)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            // Any run of other characters collapses into one space.
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(c);
                lastWasSpace = false;
            }
            else if (!lastWasSpace)
            {
                builder.Append(' ');
                lastWasSpace = true;
            }
        }
        // Removes the single space left by leading or trailing punctuation.
        return builder.ToString().Trim();
    }

    // Każde słowo jako prefiks ścisły („wyciek*" nie pasuje do „nawyciek*") —
    // AND, żeby wszystko wpisane musiało wystąpić.
    public static string? ToFtsQuery(string? text)
    {
        var tokens = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length == 0
            ? null
            : string.Join(' ', tokens.Select(t => $"\"{t}\"*"));
    }

    // Pytanie operatora („co jeszcze proponowałem klientowi od tylu tygodni") nie ma
    // konkretnych słów z ofert — szukamy OR po słowach kluczowych: dłuższych niż
    // trzy litery i nie będących spójnikiem/czasownikiem mówienia, ucinanych do
    // sześciu znaków, żeby „balustradzie" łapało dowolny przypadek.
    public static string? ToAnyWordQuery(string? text)
    {
        var tokens = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4 && !StopWords.Contains(w) && !w.All(char.IsDigit))
            .Select(w => w.Length <= 6 ? w : w[..6])
            .Distinct(StringComparer.Ordinal)
            .Take(24)
            .ToList();
        return tokens.Count == 0
            ? null
            : string.Join(" OR ", tokens.Select(t => $"\"{t}\"*"));
    }

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "oraz", "lub", "albo", "czy", "jest", "sa", "ktory", "ktora", "ktore", "przez", "przy",
        "dla", "pod", "nad", "bez", "jego", "jej", "ich", "sam", "sama", "sami", "klient",
        "klientka", "klienta", "potrzebuje", "chce", "prosi", "okolo", "ok", "takze", "tylko",
        "jako", "tego", "tej", "tym", "ten", "ta", "to", "sie", "nie", "tak", "ale", "juz",
        "ma", "maja", "bedzie", "wykona", "wykonuje", "wykonamy", "material", "materialy",
        "materialow", "prace", "pracy"
    };
}
